// STAND-IN for the smart-card reader device (PC/SC readers and the CNS card), which is not on
// these machines. It stands where the product's smart-card library (Elvetia.Security.SmartcardLibrary)
// would be and reports what this machine has: no reader and no card.
using System.Collections.Generic;

namespace Elvetia.Security.SmartcardLibrary
{
    /// <summary>
    /// Stand-in of the smart card reader manager: this machine has no readers.
    /// </summary>
    public class SmartcardManager
    {
        private static readonly SmartcardManager _manager = new SmartcardManager();

        private SmartcardManager()
        {
        }

        public static SmartcardManager GetManager()
        {
            return _manager;
        }

        /// <summary>
        /// Names of the connected readers: none.
        /// </summary>
        public List<string> ListReaders()
        {
            return new List<string>();
        }

        /// <summary>
        /// With no readers no card can be inserted.
        /// </summary>
        public bool isAnySmartCardInserted()
        {
            return ListReaders().Count > 0;
        }
    }
}
