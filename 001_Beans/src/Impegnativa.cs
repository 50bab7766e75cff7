/*
 * Holds a referral header and its rows as a change-tracked bean. Every setter passes the new value
 * to Modificabile.Imposta, which stores it and, once tracking is on, sets Modified when
 * EqualityComparer<T>.Default finds it different from the old value. Tracking starts at
 * construction when registra is true; otherwise it starts only after EnableRegister, so a loader
 * can fill the fields first without the values it reads counting as edits. Reassigning an equal
 * value leaves Modified untouched, and Modificabile offers no way to clear Modified once it is
 * set.
 */
using System;
using System.Collections.Generic;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>
    /// Patient's prescription (referral), header of cart_impegnative with its rows in ListaIdDettagli.
    /// Tracks changes: only a Modified referral is written back. NRE, NRBE, PIN,
    /// protocol, project and dematerialization type travel encoded inside Commento.
    /// </summary>
    public class Impegnativa : Modificabile
    {
        /// <summary>
        /// Pass true for a referral built from scratch, so every assignment counts. Pass false when
        /// loading from storage and call EnableRegister after the last assignment, otherwise the
        /// loaded values themselves would mark the referral Modified.
        /// </summary>
        public Impegnativa(bool registra) : base(registra)
        {
        }

        private string id;
        public string Id
        {
            get { return id; }
            set { Imposta(ref id, value); }
        }

        /// <summary>
        /// Compared through EqualityComparer&lt;IIdMw&gt;.Default, so whether a new identifier
        /// counts as a change depends on the Equals of the class that implements it.
        /// </summary>
        private IIdMw idPazienteMw;
        public IIdMw IdPazienteMw
        {
            get { return idPazienteMw; }
            set { Imposta(ref idPazienteMw, value); }
        }

        private IIdMw idMedico;
        public IIdMw IdMedico
        {
            get { return idMedico; }
            set { Imposta(ref idMedico, value); }
        }

        private IIdMw idMedicoTitolare;
        public IIdMw IdMedicoTitolare
        {
            get { return idMedicoTitolare; }
            set { Imposta(ref idMedicoTitolare, value); }
        }

        private IIdMw idMedicoPrescrittore;
        public IIdMw IdMedicoPrescrittore
        {
            get { return idMedicoPrescrittore; }
            set { Imposta(ref idMedicoPrescrittore, value); }
        }

        /// <summary>
        /// Non-nullable, so an unset Data is DateTime.MinValue; assigning that same value while
        /// tracking does not mark a change.
        /// </summary>
        private DateTime data;
        public DateTime Data
        {
            get { return data; }
            set { Imposta(ref data, value); }
        }

        /// <summary>
        /// Null and a date differ, so clearing DataAggiornamento or setting it for the first time
        /// under tracking marks Modified; two equal DateTime values do not.
        /// </summary>
        private DateTime? dataAggiornamento;
        public DateTime? DataAggiornamento
        {
            get { return dataAggiornamento; }
            set { Imposta(ref dataAggiornamento, value); }
        }

        /// <summary>
        /// A nullable enum compared by value: going from null to a member, or from one member to
        /// another, counts as a change.
        /// </summary>
        private TipoImpegnativa? tipoRicetta;
        public TipoImpegnativa? TipoRicetta
        {
            get { return tipoRicetta; }
            set { Imposta(ref tipoRicetta, value); }
        }

        private string tipo;
        public string Tipo
        {
            get { return tipo; }
            set { Imposta(ref tipo, value); }
        }

        private string bAR1BAR2;
        public string BAR1BAR2
        {
            get { return bAR1BAR2; }
            set { Imposta(ref bAR1BAR2, value); }
        }

        private string motivo;
        public string Motivo
        {
            get { return motivo; }
            set { Imposta(ref motivo, value); }
        }

        private string urgenza;
        public string Urgenza
        {
            get { return urgenza; }
            set { Imposta(ref urgenza, value); }
        }

        private string prelievo;
        public string Prelievo
        {
            get { return prelievo; }
            set { Imposta(ref prelievo, value); }
        }

        private string quesitoDiagnostico;
        public string QuesitoDiagnostico
        {
            get { return quesitoDiagnostico; }
            set { Imposta(ref quesitoDiagnostico, value); }
        }

        /// <summary>
        /// Starts at 0; setting 0 again is not a change.
        /// </summary>
        private int confezioni;
        public int Confezioni
        {
            get { return confezioni; }
            set { Imposta(ref confezioni, value); }
        }

        /// <summary>
        /// Three states, null for unset, true and false; moving between any two of them marks
        /// Modified under tracking.
        /// </summary>
        private bool? isConcessoSSN;
        public bool? IsConcessoSSN
        {
            get { return isConcessoSSN; }
            set { Imposta(ref isConcessoSSN, value); }
        }

        /// <summary>
        /// Compared with EqualityComparer&lt;Asl&gt;.Default, which uses the Equals of Asl. Unless
        /// Asl overrides it, a new Asl with the same contents counts as a change, while editing the
        /// fields of the instance already held does not.
        /// </summary>
        private Asl asl;
        public Asl Asl
        {
            get { return asl; }
            set { Imposta(ref asl, value); }
        }

        private Esenzione esenzioneImpegnativa;
        public Esenzione EsenzioneImpegnativa
        {
            get { return esenzioneImpegnativa; }
            set { Imposta(ref esenzioneImpegnativa, value); }
        }

        private string esenzioneStampataSuRicetta;
        public string EsenzioneStampataSuRicetta
        {
            get { return esenzioneStampataSuRicetta; }
            set { Imposta(ref esenzioneStampataSuRicetta, value); }
        }

        private string eta;
        public string Eta
        {
            get { return eta; }
            set { Imposta(ref eta, value); }
        }

        private string ottoPerRegione;
        public string OttoPerRegione
        {
            get { return ottoPerRegione; }
            set { Imposta(ref ottoPerRegione, value); }
        }

        private string rossaNotaRiga1;
        public string RossaNotaRiga1
        {
            get { return rossaNotaRiga1; }
            set { Imposta(ref rossaNotaRiga1, value); }
        }

        private string rossaNotaRiga2;
        public string RossaNotaRiga2
        {
            get { return rossaNotaRiga2; }
            set { Imposta(ref rossaNotaRiga2, value); }
        }

        private string numeroTessera;
        public string NumeroTessera
        {
            get { return numeroTessera; }
            set { Imposta(ref numeroTessera, value); }
        }

        private string codiceIdentificativoPersonale;
        public string CodiceIdentificativoPersonale
        {
            get { return codiceIdentificativoPersonale; }
            set { Imposta(ref codiceIdentificativoPersonale, value); }
        }

        private string codiceIdentificativoIstituzionale;
        public string CodiceIdentificativoIstituzionale
        {
            get { return codiceIdentificativoIstituzionale; }
            set { Imposta(ref codiceIdentificativoIstituzionale, value); }
        }

        private string retroRicetta_StatoEstero;
        public string RetroRicetta_StatoEstero
        {
            get { return retroRicetta_StatoEstero; }
            set { Imposta(ref retroRicetta_StatoEstero, value); }
        }

        /// <summary>
        /// Strings compare by value, but null and "" differ, so setting "" over null marks
        /// Modified.
        /// </summary>
        private string commento;
        public string Commento
        {
            get { return commento; }
            set { Imposta(ref commento, value); }
        }

        private string nRE;
        public string NRE
        {
            get { return nRE; }
            set { Imposta(ref nRE, value); }
        }

        private string nRBE;
        public string NRBE
        {
            get { return nRBE; }
            set { Imposta(ref nRBE, value); }
        }

        private string pINNRBE;
        public string PINNRBE
        {
            get { return pINNRBE; }
            set { Imposta(ref pINNRBE, value); }
        }

        private string protocollo;
        public string Protocollo
        {
            get { return protocollo; }
            set { Imposta(ref protocollo, value); }
        }

        private string progetto;
        public string Progetto
        {
            get { return progetto; }
            set { Imposta(ref progetto, value); }
        }

        private string tipoDematerializzazione;
        public string TipoDematerializzazione
        {
            get { return tipoDematerializzazione; }
            set { Imposta(ref tipoDematerializzazione, value); }
        }

        private string xdImpegnativa;
        public string XdImpegnativa
        {
            get { return xdImpegnativa; }
            set { Imposta(ref xdImpegnativa, value); }
        }

        /// <summary>
        /// List&lt;T&gt; does not override Equals, so only assigning another instance counts as a
        /// change, even when it holds the same rows. Calling Add or Remove, or editing the held
        /// list, leaves Modified unchanged.
        /// </summary>
        private List<RigaImpegnativa> listaIdDettagli;
        public List<RigaImpegnativa> ListaIdDettagli
        {
            get { return listaIdDettagli; }
            set { Imposta(ref listaIdDettagli, value); }
        }

        /// <summary>
        /// Same rule as ListaIdDettagli: Dictionary compares by reference, so changing entries in
        /// place is not tracked, and the dictionary must be replaced to mark Modified.
        /// </summary>
        private Dictionary<string, string> marche;
        public Dictionary<string, string> Marche
        {
            get { return marche; }
            set { Imposta(ref marche, value); }
        }
    }
}
