/*
 * Guest identities are equal only when their UniqueID values match and are non-null; Unidentified
 * returns null, so it never equals any identity, not even another Unidentified.
 */
using System;
namespace Studio.Gateway.Identity
{
	public abstract class GuestIdentity : IEquatable<GuestIdentity>
	{
		public override abstract string ToString ();

		public abstract string UniqueID { get; }

		public bool Equals( GuestIdentity other)
		{
            // The null UniqueID check is what stops Unidentified from matching itself.
            if ( other == null || this.UniqueID == null)
			{
				return false;
			}
			return ( this.UniqueID == other.UniqueID);
		}
	}

	public class Unidentified : GuestIdentity
	{
		public override string ToString ()
		{
			return "Unidentified";
        }

		public override string UniqueID { get { return null; } }
	}
}
