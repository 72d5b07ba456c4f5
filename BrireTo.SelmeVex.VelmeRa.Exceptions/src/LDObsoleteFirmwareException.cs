/*
 * An exception type that adds no data or behavior of its own; each constructor passes its
 * arguments unchanged to System.Exception.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Exceptions
{
    [Serializable]
    public class LDObsoleteFirmwareException : Exception
    {
        public LDObsoleteFirmwareException()
        { }

        public LDObsoleteFirmwareException(string message)
            : base(message)
        { }

        public LDObsoleteFirmwareException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Deserialization constructor, needed with the Serializable attribute so a serialized
        /// instance can be rebuilt from its stored data.
        /// </summary>
        protected LDObsoleteFirmwareException(System.Runtime.Serialization.SerializationInfo info,
 System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

}
