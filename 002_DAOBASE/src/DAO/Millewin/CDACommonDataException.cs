/*
 * Defines a serializable exception that adds no members of its own, so callers can catch this
 * failure apart from other exceptions.
 */
using System;

namespace DAO.Millewin
{
    [Serializable]
    /// <summary>
    /// Eccezione relativa alla lettura della clrv/vari all'interno dell'oggetto CDACommonData
    /// </summary>
    public class CDACommonDataException : Exception
    {
        public CDACommonDataException()
            : base()
        {
        }

        public CDACommonDataException(string message)
            : base(message)
        {
        }
        
        /// <summary>
        /// The inner exception becomes InnerException, which keeps the original cause of the
        /// failure.
        /// </summary>
        public CDACommonDataException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Runtime serialization calls this constructor to rebuild the exception from its
        /// serialized data.
        /// </summary>
        protected CDACommonDataException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }


    }
}
