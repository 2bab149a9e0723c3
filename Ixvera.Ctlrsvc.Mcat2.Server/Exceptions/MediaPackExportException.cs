/*
 * Defines an assembly-internal exception type that adds no members beyond Exception's standard
 * constructors.
 */
namespace Ixvera.Ctlrsvc.MCat2.Exceptions
{
    using System;

    internal class MediaPackExportException : Exception
    {
        public MediaPackExportException()
        {
        }

        public MediaPackExportException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Passing the inner exception preserves the underlying failure as InnerException.
        /// </summary>
        public MediaPackExportException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
