namespace Beans.Interface
{
    /// <summary>Dati essenziali di un farmaco: codice ministeriale, nome, prezzo, ATC e principio attivo.</summary>
    public interface IFarmacoBase
    {
        string CodiceMinsan { get; set; }
        string Nome { get; set; }
        /// <summary>Prezzo al pubblico come testo.</summary>
        string Prezzo { get; set; }
        ATCcode ATC { get; set; }
        PrincipioAttivo Principio_Attivo { get; set; }
    }
}
