using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Authentication
{
    public enum AuthenticationType { mTLS, mTLSAutoTrust, ByPass };

    public interface IAuthenticatorFactory
    {
	    ADOServer.IAuthenticator MakeGWAuthenticator(Stream stream);
    }
}
