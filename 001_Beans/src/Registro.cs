using Beans.Abstract;

namespace Beans
{
    /// <summary>Iscrizione del paziente a un registro (codice "REG" + NumeroRegistro).</summary>
    public class Registro : AbstractAutorizzazione
    {
        public string NumeroRegistro { get; set; }
    }
}
