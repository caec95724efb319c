using System;
using System.IO;
using System.Collections.Generic;

using Studio.ADOServer;
using Studio.Gateway.Identity;

namespace Studio.ADOServer
{
	[Serializable()]
	public class AuthenticationFailedException : Exception
	{
		public AuthenticationFailedException ()
			: base ()
		{

		}
		/// <summary>
		/// The message is prefixed, so "bad cert" becomes "Authentication failed: bad cert".
		/// </summary>
		public AuthenticationFailedException (string message)
			: base ("Authentication failed: " + message)
		{

		}
	}

    /// <summary>
    /// Holds one client's stream and identity; the identity stays Unidentified until Authenticate
    /// succeeds.
    /// </summary>
    public class Authenticator : IAuthenticator
	{

        private Stream m_stream;
		
		private readonly Func<Stream, KeyValuePair<Stream,GuestIdentity>> m_authenticate;

        private GuestIdentity m_guestID;

        private readonly long m_ID;

		public GuestIdentity RemoteUserIdentity { get { return m_guestID; } }

		/// <summary>
		/// Constructs a new authenticator instance
		/// </summary>
		/// <param name="stream">Associated stream with the client, can be turned into SSLStream</param>
		/// <param name="ID">Authenticator ID</param>
		/// <param name="authenticate">Authentication delegate (must not be null)</param>
		public Authenticator( Stream stream, long ID, Func<Stream, KeyValuePair<Stream, GuestIdentity>> authenticate)
		{
			if (stream == null)
			{
				throw new ArgumentNullException ();
			}
			m_stream = stream;

			m_guestID = new Unidentified ();

			if (authenticate == null)
			{
				throw new ArgumentNullException ();
			}
			m_authenticate = authenticate;

			this.m_ID = ID;
		}

		/// <summary>
		/// Get the stream object associated
		/// </summary>
		/// <returns></returns>
		public Stream GetStream()
		{
			return m_stream;
		}

		/// <summary>
		/// Launch the authentication process
		/// </summary>
		public void Authenticate()
		{
			try
			{
				// Both fields are replaced only after the delegate returns, so a throwing delegate
				// leaves the original stream and identity in place.
				KeyValuePair<Stream, GuestIdentity> result = m_authenticate( m_stream);
				m_stream = result.Key;
				m_guestID = result.Value;
			}
			catch (Exception e)
			{
				// Any failure surfaces as AuthenticationFailedException; only the message is kept,
				// not the inner exception.
				throw new AuthenticationFailedException(e.Message);
			}
		}
	}
}
