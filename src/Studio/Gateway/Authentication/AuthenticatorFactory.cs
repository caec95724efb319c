/*
 * Chooses how incoming gateway streams are authenticated. AuthenticatorFactory hands each call to
 * an inner factory picked by AuthenticationType. ByPass is the only type with a case, and any
 * other value makes the constructor throw. BypassAuthenticatorFactory builds an Authenticator
 * whose callback pairs the stream with a new Unidentified identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Studio.ADOServer;
using Studio.Gateway.Identity;

namespace Studio.Gateway.Authentication
{
    public enum AuthenticationType { mTLS, mTLSAutoTrust, ByPass };

    public interface IAuthenticatorFactory
    {
	    ADOServer.IAuthenticator MakeGWAuthenticator(Stream stream);
    }

	public class AuthenticatorFactory : IAuthenticatorFactory
	{
		public readonly IAuthenticatorFactory m_authenticatorFactory;

		public AuthenticatorFactory(long ID, AuthenticationType authenticationType)
		{
			switch (authenticationType)
			{
				case AuthenticationType.ByPass:
					this.m_authenticatorFactory = new BypassAuthenticatorFactory(ID);
					break;
  
				default:
					throw new Exception("Authentication type not supported.");
			}
		}

		public IAuthenticator MakeGWAuthenticator(Stream stream)
		{
			// Null streams are rejected here before the call reaches the inner factory.
			if (stream == null)
			{
				throw new ArgumentNullException();
			}
			return m_authenticatorFactory.MakeGWAuthenticator(stream);
		}

	}

    public class BypassAuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly long m_ID;

        public BypassAuthenticatorFactory(long ID)
        {
            this.m_ID = ID;
        }

        public IAuthenticator MakeGWAuthenticator(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }
            // The delegate returns the same stream, not a wrapper, together with a fresh
            // Unidentified identity for each call.
            return new Authenticator(stream, m_ID, delegate(Stream s) { return new KeyValuePair<Stream, GuestIdentity>(s, new Unidentified()); });
        }
    }
}
