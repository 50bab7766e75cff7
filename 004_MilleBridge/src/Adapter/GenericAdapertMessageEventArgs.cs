/*
 * Carries one notification from an adapter to its listeners. It holds a text message, a flag
 * saying whether the message should be notified, and progress-bar settings: a minimum, a maximum
 * and a current value. All values are fixed in the constructor and exposed only through read-only
 * properties.
 */
using System;

namespace MilleBridge.Adapter
{
    public  class GenericAdapertMessageEventArgs : System.EventArgs
    {
        private string _sMessage;
        private bool _bShowProgressBar;
        private bool _bNotifyMessage;
        private int _iMax;
        private int _iMin;
        private int _iValue;


        public bool NotyfyMessage
        {
            get { return _bNotifyMessage; }

        }
        public  string Message
        {
            get { return _sMessage; }
            
        }

        public bool ShowProgressBar
        {
            get { return _bShowProgressBar; }
             
        }

        public int Max
        {
            get { return _iMax; }
            
        }

        public int Min
        {
            get { return _iMin; }
            
        }

        public int Value
        {
            get { return _iValue; }
        
        }

        /// <summary>
        /// The maximum comes before the minimum, so arguments (…, 100, 0, 40) give Max 100, Min 0
        /// and Value 40. Nothing checks that Value lies between them.
        /// </summary>
        public GenericAdapertMessageEventArgs(bool vbNotityMsg, string vsMessage, bool vbShowProgressBar, int viMax, int viMin, int viValue)
        {
            _bNotifyMessage = vbNotityMsg;
            _sMessage = vsMessage;
            _bShowProgressBar = vbShowProgressBar;

            _iMin = viMin;
            _iMax = viMax;
            _iValue = viValue;
            
        }

    }
}
