/*
 * Decides whether a given guest identity may proceed.
 */
using Studio.Gateway.Identity;

namespace Studio.Gateway.Authorization
{
	public interface IAuthorization
	{
		bool IsAuthorized(GuestIdentity identity);
	}
}
