using System;
using System.Collections.Generic;

namespace Beans
{
    /// <summary>
    /// Riga di un'impegnativa (cart_righe_impegnative): rimanda alla prescrizione (terapia,
    /// accertamento o riabilitazione) con IdPrescrizione. Come l'impegnativa registra le modifiche.
    /// </summary>
    public class RigaImpegnativa
    {
        /// <summary>Quando è vero ogni modifica a un campo segna l'oggetto come Modified.</summary>
        private bool registra;

        public RigaImpegnativa(bool registra)
        {
            this.registra = registra;
        }

        /// <summary>
        /// Avvia la registrazione delle modifiche: chi carica i dati dal database la chiama dopo
        /// averli assegnati, così i valori letti non contano come modifiche.
        /// </summary>
        public void EnableRegister()
        {
            registra = true;
        }

        /// <summary>Vero se un campo è cambiato mentre la registrazione era attiva.</summary>
        public bool Modified { get; private set; }

        private void Imposta<T>(ref T campo, T valore)
        {
            if (registra && !EqualityComparer<T>.Default.Equals(campo, valore))
            {
                Modified = true;
            }
            campo = valore;
        }

        private string id;
        public string Id
        {
            get { return id; }
            set { Imposta(ref id, value); }
        }

        private string idPrescrizione;
        public string IdPrescrizione
        {
            get { return idPrescrizione; }
            set { Imposta(ref idPrescrizione, value); }
        }

        private int prescrizioneNumero;
        public int PrescrizioneNumero
        {
            get { return prescrizioneNumero; }
            set { Imposta(ref prescrizioneNumero, value); }
        }

        private int? numeroConfezioni;
        public int? NumeroConfezioni
        {
            get { return numeroConfezioni; }
            set { Imposta(ref numeroConfezioni, value); }
        }

        private DateTime? dataAggiornamento;
        public DateTime? DataAggiornamento
        {
            get { return dataAggiornamento; }
            set { Imposta(ref dataAggiornamento, value); }
        }
    }
}
