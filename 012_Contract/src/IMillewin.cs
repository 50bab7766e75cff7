using System.Collections.Generic;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Il programma ospite (Millewin) visto dal back end: utente corrente, opzioni, professionisti,
    /// paziente selezionato e accesso diretto al database. L'istanza è consegnata dall'ospite.
    /// </summary>
    public interface IMillewin
    {
        /// <summary>
        /// Utente collegato.
        /// </summary>
        Beans.IUser User { get; }

        string GetOpzione(Beans.TipoOpzione tipo, string nome);

        void SetOpzione(Beans.TipoOpzione tipo, string nome, string valore);

        /// <summary>
        /// Opzione dell'associante indicato per codice fiscale.
        /// </summary>
        string GetOpzionePerAssociante(string codiceFiscale, string nome);

        Beans.User GetProfessionista(Beans.IdMwUser idMw);

        /// <summary>
        /// Attributo del paziente selezionato.
        /// </summary>
        string LeggiAttributo(string nomeAttributo);

        /// <summary>
        /// Seleziona il paziente (caricamento ridotto).
        /// </summary>
        void SelectSingleLight(Beans.IdMwPatient idMw);

        /// <summary>
        /// Esegue una select e restituisce una stringa per riga.
        /// </summary>
        List<string> ExecuteSelect(string sql);

        List<Beans.User> GetListaUtenti();

        void Disconnetti();

        void AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente);

        /// <summary>
        /// Documento publ_impegnativa (XML) della prescrizione del paziente.
        /// </summary>
        string GeneraPublImpegnativaString(string idAssistitoMw, string idImpegnativaMw);
    }
}
