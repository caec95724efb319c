using Studio.Gateway.Identity;

namespace Studio.Gateway.Authorization
{
	public interface IAuthorization
	{
		bool IsAuthorized(GuestIdentity identity);
	}
}
