namespace Studio.Gateway.Identity
{
    public interface IRemoteUserIdentity
    {
	    GuestIdentity RemoteUserIdentity {get;}
    }
}
