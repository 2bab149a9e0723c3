/*
 * Defines an assembly-internal exception type whose constructors only forward an optional message
 * and inner exception to Exception.
 */
namespace Ixvera.Ctlrsvc.MCat2.Exceptions
{
    using System;

    internal class FailedToCreateCmSetException : Exception
    {
        /// <summary>
        /// Constructors are internal, so only this assembly can create instances.
        /// </summary>
        internal FailedToCreateCmSetException()
        {
        }

        internal FailedToCreateCmSetException(string message)
            : base(message)
        {
        }

        internal FailedToCreateCmSetException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
