namespace Beans.Commons
{
    /// <summary>
    /// A parameter of a queued request: the text value, read with GetParameter and
    /// written to XML by EncodeParameters.
    /// </summary>
    public class QueueParameter
    {
        public string Value { get; set; }
    }
}
