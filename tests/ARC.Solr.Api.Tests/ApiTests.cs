/*
 * Integration tests that drive the API over HTTP through the shared ApiFixture, acting as tokens
 * of chosen tenants and roles, and that read the Solr core directly to check what was stored. Each
 * test uses fresh tenant and item GUIDs, so tests sharing one index don't count each other's
 * documents.
 */
using System.Net;
using System.Net.Http.Json;
using ARC.Solr.Lib.DTO;
using Xunit;

namespace ARC.Solr.Api.Tests
{
	public class ApiTests : IClassFixture<ApiFixture>
	{
		private readonly ApiFixture _api;

		public ApiTests(ApiFixture api)
		{
			_api = api;
		}

		/// <summary>
		/// Posts one document with a title_t text and doc_type_ss item, and requires 200.
		/// </summary>
		private static async Task Index(HttpClient client, Guid tenantId, Guid id, string title)
		{
			var docs = new[] { new { id, fields = new Dictionary<string, string[]> { ["title_t"] = new[] { title }, ["doc_type_ss"] = new[] { "item" } } } };
			Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"api/SolrIndexing/{tenantId}", docs)).StatusCode);
		}

		/// <summary>
		/// Sends the search as a form with query, offset, max and fieldList; other options such as
		/// sortBy go in queryString, which must start with "?".
		/// </summary>
		private static Task<HttpResponseMessage> Search(HttpClient client, Guid tenantId, string query, string queryString = "", int offset = 0, int max = 10, string fieldList = null)
		{
			var form = new Dictionary<string, string> { ["query"] = query, ["offset"] = $"{offset}", ["max"] = $"{max}", ["fieldList"] = fieldList ?? "" };
			return client.PostAsync($"api/SolrSearch/{tenantId}{queryString}", new FormUrlEncodedContent(form));
		}

		[Fact]
		public async Task ApiStartsAndServesSwaggerWithBothControllers()
		{
			var swagger = await _api.CreateClient().GetStringAsync("swagger/v1/swagger.json");

			// The "bearer" entry shows that the security scheme from ConfigureArcSwagger reached
			// the document.
			foreach (var route in new[] { "/api/SolrIndexing/{tenantId}", "/api/SolrIndexing/id", "/api/SolrSearch/{tenantId}", "/api/SolrSearch/get-file", "\"bearer\"" })
			{
				Assert.Contains(route, swagger);
			}
		}

		[Fact]
		public async Task GetFileReturnsCsvFromAppDataWithOrWithoutExtension()
		{
			Directory.CreateDirectory("App_Data");
			File.WriteAllText("App_Data/tests-report.csv", "a,b\n1,2\n");
			var client = _api.CreateClient();

			Assert.Equal("a,b\n1,2\n", await client.GetStringAsync("api/SolrSearch/get-file?fileName=tests-report"));
			Assert.Equal("a,b\n1,2\n", await client.GetStringAsync("api/SolrSearch/get-file?fileName=tests-report.csv"));
			// A missing report is expected to surface as an exception from the client call itself,
			// not as a status code.
			await Assert.ThrowsAsync<FileNotFoundException>(() => client.GetAsync("api/SolrSearch/get-file?fileName=no-such-report"));
		}

		[Fact]
		public async Task IndexPutsDocumentsIntoSolrUnderTheTenant()
		{
			var tenantId = Guid.NewGuid();
			var id = Guid.NewGuid();

			await Index(_api.Client(tenantId, "Editor"), tenantId, id, "Indexed title");

			// Queries the core directly, without the API, to see the stored tenant_id_s field.
			var solr = await new HttpClient().PostAsync(_api.SolrCoreUrl + "/select", new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = $"id:{id}" }));
			Assert.Contains($"<str name=\"tenant_id_s\">{tenantId}</str>", await solr.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task SearchFindsOnlyTheTenantsMatchesSortedPagedAndHighlighted()
		{
			var tenantId = Guid.NewGuid();
			// Ordering the ids by ordinal string order tells the test which one "id desc" puts
			// second.
			var ids = new[] { Guid.NewGuid(), Guid.NewGuid() }.OrderBy(id => id.ToString(), StringComparer.Ordinal).ToArray();
			var client = _api.Client(tenantId, "SysAdmin");
			await Index(client, tenantId, ids[0], "The red fox");
			await Index(client, tenantId, ids[1], "The grey fox");
			await Index(client, tenantId, Guid.NewGuid(), "The red hen");
			var otherTenantId = Guid.NewGuid();
			await Index(_api.Client(otherTenantId, "SysAdmin"), otherTenantId, Guid.NewGuid(), "The arctic fox");

			// Trace: of this tenant's titles only the two foxes match, so TotalMatches is 2 (3 if
			// the other tenant's fox leaked in); id desc orders ids[1] then ids[0], and offset 1
			// with max 1 leaves ids[0].
			var response = await Search(client, tenantId, "fox", "?sortBy=id%20desc", offset: 1, max: 1, fieldList: "id,title_t");
			var result = await response.Content.ReadFromJsonAsync<SearchResult>();

			Assert.Equal((2, 1, 1), (result.TotalMatches, result.Offset, result.ItemsPerPage));
			var entry = Assert.Single(result.ResultEntries);
			Assert.Equal(ids[0].ToString(), entry.Id);
			// Only the fields named in fieldList come back.
			Assert.Equal(new[] { "id", "title_t" }, entry.Fields.Keys);
			// The matched term is wrapped in <em> tags.
			Assert.Equal(new[] { "The red <em>fox</em>" }, entry.Highlights["title_t"]);
		}

		[Fact]
		public async Task SearchAnswers500WhenSolrRefusesTheQuery()
		{
			var tenantId = Guid.NewGuid();

			// The unbalanced parenthesis makes Solr reject the query, and the API must answer 500.
			var response = await Search(_api.Client(tenantId, "SysAdmin"), tenantId, "title_t:(");

			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
		}

		[Fact]
		public async Task DeleteRemovesTheTenantsItemAndAnswersNoContentWhenTheTenantHasNoSuchItem()
		{
			var tenantId = Guid.NewGuid();
			var id = Guid.NewGuid();
			var client = _api.Client(tenantId, "Editor");
			await Index(client, tenantId, id, "To be deleted");

			// A delete by another tenant answers 204 and must leave the item; then the owner's
			// first delete gives 200 and a repeat gives 204.
			Assert.Equal(HttpStatusCode.NoContent, (await _api.Client(Guid.NewGuid(), "Editor").DeleteAsync($"api/SolrIndexing/id?id={id}")).StatusCode);
			Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"api/SolrIndexing/id?id={id}")).StatusCode);
			Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/SolrIndexing/id?id={id}")).StatusCode);
		}

		[Fact]
		public async Task TenantAttributeChecksTheTokenItsTenantAndItsRoles()
		{
			var tenantId = Guid.NewGuid();

			// In order: no token gives 401, a token for another tenant 403, Editor on search 403,
			// Viewer on delete 403, and SysAdmin on its own tenant 200.
			Assert.Equal(HttpStatusCode.Unauthorized, (await Search(_api.CreateClient(), tenantId, "*:*")).StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, (await Search(_api.Client(Guid.NewGuid(), "SysAdmin"), tenantId, "*:*")).StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, (await Search(_api.Client(tenantId, "Editor"), tenantId, "*:*")).StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, (await _api.Client(tenantId, "Viewer").DeleteAsync($"api/SolrIndexing/id?id={Guid.NewGuid()}")).StatusCode);
			Assert.Equal(HttpStatusCode.OK, (await Search(_api.Client(tenantId, "SysAdmin"), tenantId, "*:*")).StatusCode);
		}

		[Fact]
		public async Task CorsPreflightAllowsOnlyTheGeneralOrigins()
		{
			// The first configured General origin must be echoed in Access-Control-Allow-Origin;
			// an unlisted origin must not be.
			foreach (var origin in new[] { _api.Configuration["CorsAllowedHosts:General"].Split(',')[0], "http://elsewhere.test" })
			{
				var request = new HttpRequestMessage(HttpMethod.Options, $"api/SolrSearch/{Guid.NewGuid()}");
				request.Headers.Add("Origin", origin);
				request.Headers.Add("Access-Control-Request-Method", "POST");
				var response = await _api.CreateClient().SendAsync(request);

				Assert.Equal(origin != "http://elsewhere.test", response.Headers.TryGetValues("Access-Control-Allow-Origin", out var allowed) && allowed.Single() == origin);
			}
		}
	}
}
