/*
 * An exception for broken preconditions, with a check that throws it only in builds that define
 * DEBUG.
 */
using System;
using System.Diagnostics;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class PreconditionException : Exception
    {
        public PreconditionException(string message) : base(message)
        { }

        /// <summary>
        /// Conditional drops every call, and the evaluation of its arguments, when DEBUG is not
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void ThrowIfFalse(bool valid, string msg)
        {
            if (!valid)
                throw new PreconditionException(msg);
        }
    }
}
