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
