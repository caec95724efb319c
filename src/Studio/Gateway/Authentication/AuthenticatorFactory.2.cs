using System;
using System.IO;

using Studio.ADOServer;
using Studio.Gateway.Identity;

namespace Studio.Gateway.Authentication
{
	public interface IAuthenticatorFactory 
	{
		IAuthenticator MakeGWAuthenticator ( Stream stream);
	}

	/// <summary>
	/// AuthenticatorFactory accepts only ByPass; the other values throw at construction.
	/// </summary>
	public enum AuthenticationType { mTLS, mTLSAutoTrust, ByPass };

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
  
				// mTLS and mTLSAutoTrust also land here.
				default:
					throw new Exception("Authentication type not supported.");
			}
		}

		public IAuthenticator MakeGWAuthenticator(Stream stream)
		{
			// Null is rejected here, before the call reaches the selected factory.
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
            return null;
        }
    }
}
