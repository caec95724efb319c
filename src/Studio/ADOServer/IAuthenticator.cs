/*
 * Authenticator contract: authenticate first, then obtain the stream and remote identity to use.
 */
using System.IO;
using Studio.Gateway.Identity;

namespace Studio.ADOServer
{ 
    public interface IAuthenticator : IRemoteUserIdentity
    {
      void Authenticate();
      Stream GetStream();
    }
}
