namespace Elvetia.Log
{
    /// <summary>
    /// Voce di log passata a log4net come oggetto; nel file è scritta con ToString.
    /// </summary>
    public class LoggerObject
    {
        public LoggerObject(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
