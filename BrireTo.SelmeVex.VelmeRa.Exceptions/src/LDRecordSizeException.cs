/*
 * A second exception type with no fields of its own; its constructors only forward to
 * System.Exception.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Exceptions
{
    [Serializable]
    public class LDRecordSizeException : Exception
    {
        public LDRecordSizeException()
        { }

        public LDRecordSizeException(string message)
            : base(message)
        { }

        /// <summary>
        /// Stores the causing exception as InnerException, so the first failure stays visible when
        /// this one is thrown.
        /// </summary>
        public LDRecordSizeException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected LDRecordSizeException(System.Runtime.Serialization.SerializationInfo info,
 System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
