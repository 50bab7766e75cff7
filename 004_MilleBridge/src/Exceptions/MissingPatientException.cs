/*
 * An exception that carries, next to its message, an IIdMw value that is stored unchanged in the
 * settable PatientCode property.
 */
using Beans.Interface;
using System;

namespace MilleBridge.Exceptions
{
    public class MissingPatientException : Exception
    {
        public IIdMw PatientCode { get; set; }
        public MissingPatientException(string message, IIdMw id) : base(message)
        {
            PatientCode = id;
        }
    }
}
