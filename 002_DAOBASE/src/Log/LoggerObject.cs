namespace Elvetia.Log
{
    /// <summary>
    /// Log entry passed to log4net as an object; it is written to the file with ToString.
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
