using System;
using System.Collections.Generic;

namespace SyncMLContract
{
    /// <summary>
    /// Raised when some tables of a system-table import failed; FailedSection names the failed
    /// tables (or files) so the caller can keep the versions of the ones that went in.
    /// </summary>
    public class SystemTableException : Exception
    {
        public List<string> FailedSection { get; private set; }

        public SystemTableException(string message, Exception innerException, List<string> failedSection)
            : base(message, innerException)
        {
            FailedSection = failedSection ?? new List<string>();
        }
    }
}
