/*
 * Hosts the API under test through WebApplicationFactory, pointing its Solr core setting at an
 * in-process SolrStandIn server and its JWT public key at a fresh RSA key. Client then builds HTTP
 * clients carrying RS256 tokens signed with that key, with the configured issuer and audience, a
 * tenant_id claim and the given roles.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace ARC.Solr.Api.Tests
{
	// The API as Program.cs joins it, on the Solr stand-in, taking tokens signed by the tests' own key
	public class ApiFixture : IDisposable
	{
		private readonly RSA _key = RSA.Create(2048);
		/// <summary>
		/// Port 0 lets the OS pick a free port, and the real address is read from Urls only after
		/// Start.
		/// </summary>
		private readonly WebApplication _solr = SolrStandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
		private readonly WebApplicationFactory<Program> _factory;

		public string SolrCoreUrl { get; }

		public IConfiguration Configuration => _factory.Services.GetRequiredService<IConfiguration>();

		public ApiFixture()
		{
			_solr.Start();
			SolrCoreUrl = _solr.Urls.First() + "/solr/tests";
			_factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
			{
				builder.UseEnvironment("Production");
				builder.UseSetting("SolarConfiguration:solrCore", SolrCoreUrl);
				// Only the public half is handed over, as SPKI PEM, so the API can check the
				// tests' tokens but not sign its own.
				builder.UseSetting("JwtConfig:RsaPublicKey", _key.ExportSubjectPublicKeyInfoPem());
			});
		}

		public HttpClient CreateClient()
		{
			return _factory.CreateClient();
		}

		public HttpClient Client(Guid tenantId, params string[] roles)
		{
			var client = CreateClient();
			var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
			{
				Issuer = Configuration["JwtConfig:Issuer"],
				Audience = Configuration["JwtConfig:Audience"],
				Claims = new Dictionary<string, object> { ["tenant_id"] = tenantId.ToString(), ["role"] = roles },
				SigningCredentials = new SigningCredentials(new RsaSecurityKey(_key), SecurityAlgorithms.RsaSha256)
			});
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
			return client;
		}

		public void Dispose()
		{
			_factory.Dispose();
			((IDisposable)_solr).Dispose();
		}
	}
}
