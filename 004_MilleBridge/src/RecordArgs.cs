/*
 * Carries a progress report to event handlers: a text message, an error text, how many records
 * were affected out of a total, and whether the message should be logged. The four-argument
 * constructor leaves LogMessage false, and the five-argument one sets it. Every property is
 * writable, so a handler can change the values after construction.
 */
using System;

namespace MilleBridge
{
    /// <summary>
    /// Classe per passare i parametri tra i thread
    /// </summary>
    public class RecordArgs : EventArgs
    {
        private string _message;
        private string _error;
        private int _recordAffected;
        private int _recordsTotal;

        private bool _logMessage;

        public RecordArgs(string message, string error, int recordAffected, int recordsTotal)
        {
          _message = message;
          _error = error;
          _recordAffected = recordAffected;
          _recordsTotal = recordsTotal;
        }

        public RecordArgs(string message, string error, int recordAffected, int recordsTotal, bool logMessage)
        {
            _message = message;
            _error = error;
            _recordAffected = recordAffected;
            _recordsTotal = recordsTotal;
            _logMessage = logMessage;
        }

        /// <summary>
        /// Nothing ties RecordAffected to RecordsTotal; each holds whatever int it was given,
        /// including zero or a count larger than the total.
        /// </summary>
        public int RecordsTotal
        {
            get { return _recordsTotal; }
            set { _recordsTotal = value; }
        }

        public int RecordAffected
        {
            get { return _recordAffected; }
            set { _recordAffected = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }


        public string Error
        {
            get { return _error; }
            set { _error = value; }
        }

        public bool LogMessage
        {
            get { return _logMessage; }
            set { _logMessage = value; }
        }

    }
   
}
