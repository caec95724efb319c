/*
 * Internal exception for private-key errors, offering the standard empty, message, and
 * message-plus-inner constructors.
 */
using System;

namespace Studio.Gateway.Authentication
{
    [Serializable]
    internal class PrivateKeyException : Exception
    {
        public PrivateKeyException()
        {
        }

        public PrivateKeyException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying cause reachable through InnerException.
        /// </summary>
        public PrivateKeyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
