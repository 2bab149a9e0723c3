/*
 * Defines an assembly-internal exception type mirroring Exception's three constructors without any
 * extra state or behavior.
 */
namespace Ixvera.Ctlrsvc.MCat2.Exceptions
{
    using System;

    internal class MediaPackExtractionException : Exception
    {
        /// <summary>
        /// Without a message, Exception supplies its default message text.
        /// </summary>
        public MediaPackExtractionException()
        {
        }

        public MediaPackExtractionException(string message)
            : base(message)
        {
        }

        public MediaPackExtractionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
