/*
 * Exposes the identity of the remote user behind a connection.
 */
namespace Studio.Gateway.Identity
{
    public interface IRemoteUserIdentity
    {
	    GuestIdentity RemoteUserIdentity {get;}
    }
}
