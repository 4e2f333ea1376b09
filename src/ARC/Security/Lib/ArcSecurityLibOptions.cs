namespace ARC.Security.Lib
{
	public class ArcSecurityLibOptions
	{
		public ArcSecurityLibJwtOptions JwtOptions { get; set; } = new ArcSecurityLibJwtOptions();
		public GoogleIdentityOptions GoogleIdentityOptions { get; set; } = new GoogleIdentityOptions();
	}

	public class ArcSecurityLibJwtOptions
	{
		// PEM texts of the RSA keys; this API only validates, with the public one
		public string JwtPublicKey { get; set; }
		public string JwtPrivateKey { get; set; }
		public string JwtIssuer { get; set; }
		public string JwtAudience { get; set; }
	}

	public class GoogleIdentityOptions
	{
		public string PublicKey { get; set; }
		public string Issuer { get; set; }
		public string Audience { get; set; }
	}
}
