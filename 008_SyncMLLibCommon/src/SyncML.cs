/*
 * Holds one SyncML message as a header and a body. Both constructors fill the header with protocol
 * version 1.1 and source localhost. The parameterless one also targets localhost with DTD 13.02
 * and a credential of type none. The other takes the target and DTD version and builds an
 * md5-typed credential. A CreateBody overload must be called afterwards to supply the body, which
 * starts as null.
 */
using System;
using System.Xml.Serialization;
using System.Xml.XPath;

using SyncMLContract;
using Newtonsoft.Json;

namespace SyncMLLibCommon
{
    public class SyncML
    {
        public const string VER_PROTOCOL_10 = "1.1";
        public const string VER_DTD_1302 = "13.02";
        private SyncMLHdr _header = null;
        public SyncMLHdr Header
        {
            get
            {
                return _header;
            }
            set
            {
                _header = value;
            }
        }
        private SyncMLBody _body = null;
        public SyncMLBody Body
        {
            get
            {
                return _body;
            }
            set
            {
                _body = value;
            }
        }

        public SyncML()
        {
            _header = new SyncMLHdr();
            _header.Source = "localhost";
            _header.Target = "localhost";
            _header.VerProt = VER_PROTOCOL_10;
            _header.VerDTD = VER_DTD_1302;
            // The credential type is none here, so no credential data is set.
            SyncMLHCred cr = new SyncMLHCred();
            cr.Type = SyncMLHCredType.none;
            _header.Credential = cr;
        }
        public SyncML(string target, string verDTD, string millenetUsr, string millenetPwd)
        {
            _header = new SyncMLHdr();
            _header.Source = "localhost";
            _header.Target = target;
            _header.VerProt = VER_PROTOCOL_10;
            _header.VerDTD = verDTD;
            SyncMLHCred cr = new SyncMLHCred();
            // The credential data is the user and password joined by a colon, e.g. "u" and "p"
            // give "u:p", and the text is stored here as given.
            cr.Type = SyncMLHCredType.md5;
            cr.Data = millenetUsr + ":" + millenetPwd;
            _header.Credential = cr;
        }


        /// <summary>
        /// The create body.
        /// </summary>
        /// <param name="methodClass">
        /// The method class.
        /// </param>
        /// <param name="methodCommand">
        /// The method command.
        /// </param>
        public void CreateBody(MethodClass methodClass, MethodCommand methodCommand)
        {
            // Each call builds a fresh body and replaces any earlier one; Data and
            // JsonConnectionParameters stay unset in this overload.
            SyncMLBody body = new SyncMLBody();
            body.MClass = methodClass;
            body.MCommand = methodCommand;
            _body = body;
        }

        /// <summary>
        /// The create body.
        /// </summary>
        /// <param name="methodClass">
        /// The method class.
        /// </param>
        /// <param name="methodCommand">
        /// The method command.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="jsonConnectionParameters">
        /// The json connection parameters.
        /// </param>
        public void CreateBody(
            MethodClass methodClass,
            MethodCommand methodCommand,
            string data,
            string jsonConnectionParameters)
        {
            // Same as the two-argument overload, plus the payload and the connection parameters as
            // JSON text, both stored unchanged.
            SyncMLBody body = new SyncMLBody();
            body.MClass = methodClass;
            body.MCommand = methodCommand;
            body.Data = data;
            body.JsonConnectionParameters = jsonConnectionParameters;
            _body = body;
        }
    }


}
