using System.Collections.Generic;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// The host program (Millewin) as the back end sees it: current user, options, practitioners,
    /// selected patient and direct database access. The host hands over the instance.
    /// </summary>
    public interface IMillewin
    {
        /// <summary>
        /// Logged-in user.
        /// </summary>
        Beans.IUser User { get; }

        string GetOpzione(Beans.TipoOpzione tipo, string nome);

        void SetOpzione(Beans.TipoOpzione tipo, string nome, string valore);

        /// <summary>
        /// Option of the associating doctor with the given tax code.
        /// </summary>
        string GetOpzionePerAssociante(string codiceFiscale, string nome);

        Beans.User GetProfessionista(Beans.IdMwUser idMw);

        /// <summary>
        /// Attribute of the selected patient.
        /// </summary>
        string LeggiAttributo(string nomeAttributo);

        /// <summary>
        /// Selects the patient (light loading).
        /// </summary>
        void SelectSingleLight(Beans.IdMwPatient idMw);

        /// <summary>
        /// Runs a select and returns one string per row.
        /// </summary>
        List<string> ExecuteSelect(string sql);

        List<Beans.User> GetListaUtenti();

        void Disconnetti();

        void AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente);

        /// <summary>
        /// publ_impegnativa (XML) document of the patient's prescription.
        /// </summary>
        string GeneraPublImpegnativaString(string idAssistitoMw, string idImpegnativaMw);
    }
}
