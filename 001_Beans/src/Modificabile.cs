using System.Collections.Generic;

namespace Beans
{
    /// <summary>
    /// Bean che tiene traccia delle modifiche (Impegnativa, RigaImpegnativa): solo un oggetto
    /// Modified viene riscritto. Le proprietà assegnano il loro campo con Imposta.
    /// </summary>
    public abstract class Modificabile
    {
        /// <summary>Quando è vero ogni modifica a un campo segna l'oggetto come Modified.</summary>
        private bool registra;

        protected Modificabile(bool registra)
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

        protected void Imposta<T>(ref T campo, T valore)
        {
            if (registra && !EqualityComparer<T>.Default.Equals(campo, valore))
            {
                Modified = true;
            }
            campo = valore;
        }
    }
}
