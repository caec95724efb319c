/*
 * Internal exception signalling an authorization failure; unlike AuthenticationFailedException, it
 * passes the message through without adding a prefix.
 */
using System;
using Studio.ADOServer;
using Studio.Gateway.Authentication;
using Studio.Gateway.Identity;

namespace Studio.Gateway
{
    [Serializable]
    internal class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException()
        {
        }

        public AuthorizationFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Wraps a lower-level cause as InnerException.
        /// </summary>
        public AuthorizationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
