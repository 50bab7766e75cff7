namespace Beans.Commons
{
    /// <summary>
    /// Un parametro di una richiesta in coda: il valore testuale, letto con GetParameter e
    /// scritto in XML da EncodeParameters.
    /// </summary>
    public class QueueParameter
    {
        public string Value { get; set; }
    }
}
