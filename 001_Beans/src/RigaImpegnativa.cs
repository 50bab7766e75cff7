/*
 * Holds one row of a referral whose setters all assign through the base class's Imposta, passing
 * the backing field by ref, instead of writing the field directly.
 */
using System;

namespace Beans
{
    /// <summary>
    /// Row of a referral (cart_righe_impegnative): points to the prescription (therapy,
    /// test or rehabilitation) through IdPrescrizione. Tracks changes like the referral.
    /// </summary>
    public class RigaImpegnativa : Modificabile
    {
        /// <summary>
        /// registra is handed to Modificabile unchanged; nothing else is set here, so every field
        /// keeps its default (null or 0) until a setter runs.
        /// </summary>
        public RigaImpegnativa(bool registra) : base(registra)
        {
        }

        private string id;
        public string Id
        {
            get { return id; }
            // New properties should follow this same pattern, otherwise their writes bypass
            // Imposta.
            set { Imposta(ref id, value); }
        }

        private string idPrescrizione;
        public string IdPrescrizione
        {
            get { return idPrescrizione; }
            set { Imposta(ref idPrescrizione, value); }
        }

        /// <summary>
        /// A non-nullable int, so an unset row reads 0, unlike NumeroConfezioni, which reads null.
        /// </summary>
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
