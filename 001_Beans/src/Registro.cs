using Beans.Abstract;

namespace Beans
{
    /// <summary>Patient's enrolment in a register (code "REG" + NumeroRegistro).</summary>
    public class Registro : AbstractAutorizzazione
    {
        public string NumeroRegistro { get; set; }
    }
}
