/*
 * Wraps an X.509 certificate as a guest identity whose UniqueID is the certificate's hash string,
 * so identical certificates compare equal.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Studio.Gateway.Identity
{
	internal class X509Identity : GuestIdentity
	{
		private readonly X509Certificate m_certificate;

		public X509Identity (X509Certificate certificate)
		{
            if (certificate == null)
            {
                throw new ArgumentNullException ();
            }
			this.m_certificate = certificate;
        }

		/// <summary>
		/// The constructor rejects null, so a certificate is always present here.
		/// </summary>
		public override string UniqueID { get { return m_certificate.GetCertHashString (); } }

		public override string ToString ()
		{
			return "";
		}
	}
}
