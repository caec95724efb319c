using System;
using System.Security.Cryptography.X509Certificates;

using Studio.ADOServer;
using Studio.Gateway.Identity;

namespace Studio.Gateway.Authorization
{
	/// <summary>
	/// Refuses an identity that is already connected from a different address; the same address may
	/// connect again.
	/// </summary>
	public class SingleConnectionAuthorization : IAuthorization
	{
		private readonly InfoTcpClient[] m_clients;

		private readonly string m_remoteEndpoint;

		public SingleConnectionAuthorization ( InfoTcpClient[] clients, string remoteEndpoint)
        {
            if ( clients == null || remoteEndpoint == null)
            {
                throw new ArgumentNullException ();
            }
			this.m_clients = clients;
			this.m_remoteEndpoint = remoteEndpoint;
		}

		public bool IsAuthorized (GuestIdentity identity)
		{
			// If an authentication was requested by the server, this is not null
			if ( identity == null)
			{
				return false;
			}

			// Look for the authenticated identity in the clients list.
			// If in another (i.e. not current) client (based on the endpoint), identity already authenticated.
			foreach ( InfoTcpClient infoClient in this.m_clients )
			{
				// An Unidentified identity never matches here, so this loop never refuses it.
				if ( infoClient.guestID.Equals( identity ) )
				{
					// identity exists, check if endpoint different
					if ( infoClient.RemoteEndPoint.Split (':')[0] != this.m_remoteEndpoint)
					{
						return false;
					}
				}
			}

			return true;
		}
    }
}
