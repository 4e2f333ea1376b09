/*
 * Registers three things on a service collection: the Swagger generator with a bearer JWT scheme,
 * two named CORS policies, and JWT bearer authentication. Configure defers reading
 * ArcSecurityLibOptions until JwtBearerOptions are first resolved, so the key, issuer and audience
 * are taken as those options stand at that moment.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;

namespace ARC.Security.Lib.Extensions
{
	public static class ServiceCollectionExtensions
	{
		public static void ConfigureArcSwagger(this IServiceCollection services)
		{
			services.AddSwaggerGen(options =>
			{
				var scheme = new OpenApiSecurityScheme
				{
					Type = SecuritySchemeType.Http,
					Scheme = "bearer",
					BearerFormat = "JWT",
					Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" }
				};
				options.AddSecurityDefinition("Bearer", scheme);
				// The requirement's key is the same scheme object that references the "Bearer"
				// definition, so every operation in the document lists bearer auth.
				options.AddSecurityRequirement(new OpenApiSecurityRequirement { { scheme, new List<string>() } });
			});
		}

		// Each setting is a comma-separated list of the origins that its policy allows
		public static void ConfigureArcCorsPolicies(this IServiceCollection services, string generalHosts, string restrictedHosts)
		{
			services.AddCors(options =>
			{
				foreach (var (name, hosts) in new[] { ("General", generalHosts), ("Restricted", restrictedHosts) })
				{
					// Items are trimmed and empty ones dropped, so "a.test, ,b.test" gives two
					// origins, and an empty setting allows no origin.
					options.AddPolicy(name, policy => policy.WithOrigins(hosts.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).AllowAnyHeader().AllowAnyMethod());
				}
			});
		}

		// JWT bearer authentication, validated by ArcSecurityLibOptions.JwtOptions as they stand once configured
		public static void ConfigureArcSecurityServices(this IServiceCollection services, IConfiguration configuration)
		{
			services.AddOptions<ArcSecurityLibOptions>();
			services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
			services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IOptions<ArcSecurityLibOptions>>((bearer, arcOptions) =>
			{
				var jwtOptions = arcOptions.Value.JwtOptions;
				var rsa = RSA.Create();
				// ImportFromPem throws if the text holds no PEM key, and that error surfaces when
				// the bearer options are first built.
				rsa.ImportFromPem(jwtOptions.JwtPublicKey);
				bearer.TokenValidationParameters = new TokenValidationParameters
				{
					IssuerSigningKey = new RsaSecurityKey(rsa),
					ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 },
					ValidIssuer = jwtOptions.JwtIssuer,
					ValidAudience = jwtOptions.JwtAudience
				};
			});
		}
	}
}
