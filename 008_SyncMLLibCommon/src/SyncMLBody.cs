/*
 * Bundles one SyncML call: the method class and command, a data string, connection parameters as a
 * JSON string, an async flag and a slot for the response.
 */
using SyncMLContract;

namespace SyncMLLibCommon
{
    public class SyncMLBody
    {
        /// <summary>
        /// Async stays false unless a caller sets it.
        /// </summary>
        private bool _async = false;
        public SyncMLContract.MethodClass MClass { get; set; }
        public SyncMLContract.MethodCommand MCommand { get; set; }
        public bool Async
        {
            get
            {
                return _async;
            }
            set
            {
                _async = value;
            }
        }
        public string Data { get; set; }

        public SyncMLResponse Result { get; set; }

        public string JsonConnectionParameters { get; set; }

    }
}
