/*
 * Talks to one Solr core over HTTP: it posts XML add and delete payloads, runs searches, and
 * parses the results into SearchResult. Every Index overload ends in the List<SolrDoc> overload,
 * which stamps tenant_id_s on each document. The search endpoint and DeleteIndex both filter on
 * that field. All requests share one static HttpClient, so settings changed on it affect every
 * instance.
 */
using System.Net.Http.Headers;
using System.Xml.Linq;
using ARC.Foundation.Lib.DTO.Entity;
using ARC.Foundation.Lib.DTO.Forms;
using ARC.Foundation.Lib.Exceptions;
using ARC.Solr.Lib.DTO;
using ARC.Solr.Lib.Helpers;
using ARC.Solr.Lib.Interfaces;

namespace ARC.Solr.Api.Services
{
	public class SolrService : ISolrService
	{
		/// <summary>
		/// Static, so it is shared by every scoped instance and its timeout is global.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient();

		protected readonly IConfiguration _config;
		private readonly string _solrCoreUrl;
		private readonly string _solrDocUploadApi;
		private readonly bool _indexFieldNames;
		private readonly ILogger<SolrService> _logger;

		public SolrService(IConfiguration config, ILogger<SolrService> logger)
		{
			_config = config;
			// The solrCore setting must exist, because its value is trimmed without a null check.
			// The trailing slash is removed so that appended paths such as /update do not get a
			// double slash.
			_solrCoreUrl = _config.GetSection("SolarConfiguration:solrCore").Value.TrimEnd('/');

			_solrDocUploadApi = "";
			if (!string.IsNullOrEmpty(_config.GetSection("SolarConfiguration:SolrDocUploadApi")?.Value))
			{
				_solrDocUploadApi = _config.GetSection("SolarConfiguration:SolrDocUploadApi").Value.TrimEnd('/');
			}

			_indexFieldNames = false;
			if (!string.IsNullOrEmpty(_config.GetSection("SolarConfiguration:IndexFieldNames")?.Value))
			{
				// If the value does not parse, TryParse leaves the flag false.
				bool.TryParse(_config.GetSection("SolarConfiguration:IndexFieldNames").Value, out _indexFieldNames);
			}

			_logger = logger;
		}

		public async Task AddUpdateAsync(SolrDoc doc)
		{
			XElement addElement = new XElement("add");
			addElement.Add(doc.Root);
			await AddUpdateAsync(addElement);
		}

		public async Task AddUpdateAsync(XElement payload)
		{
			await AddUpdateAsync(payload.ToString(SaveOptions.DisableFormatting));
		}

		public async Task AddUpdateAsync(string payloadXmlString)
		{
			// Adding commit=true makes each posted batch visible to searches as soon as the
			// request succeeds.
			var uri = new Uri(_solrCoreUrl + "/update?commit=true");
			using var content = new StringContent(payloadXmlString, System.Text.Encoding.UTF8, "text/xml");
			using var res = await _httpClient.PostAsync(uri, content);
			res.EnsureSuccessStatusCode();
		}

		public async Task CommitAsync()
		{
			var uri = new Uri(_solrCoreUrl + "/update?commit=true");

			using var res = await _httpClient.GetAsync(uri).ConfigureAwait(false);
			res.EnsureSuccessStatusCode();
		}

		public async Task<string> ExecuteSolrSearch(string solrCoreUrl, string query, int start, int max, string filterQuery = null, string sortBy = null, string fieldList = null, int maxHiglightSnippets = 1, string outputFormat = "csv")
		{
			// Unlike ExecuteSearch, this method takes the core URL as an argument, does not add
			// hl=on, and returns the raw response text in the chosen format (CSV by default).
			var searchUrl = solrCoreUrl + "/select?";

			var qsParams = new Dictionary<string, string>();
			qsParams["q"] = query;
			qsParams["start"] = start.ToString();
			qsParams["rows"] = max.ToString();
			if (!string.IsNullOrEmpty(filterQuery)) qsParams["fq"] = filterQuery;
			if (!string.IsNullOrEmpty(sortBy)) qsParams["sort"] = sortBy;
			if (!string.IsNullOrEmpty(fieldList)) qsParams["fl"] = fieldList;
			qsParams["hl.fl"] = "*";
			qsParams["hl.snippets"] = maxHiglightSnippets.ToString();
			qsParams["wt"] = outputFormat;

			var uri = new Uri(searchUrl);

			// Parameters are posted as a form body, so long queries do not lengthen the URL.
			using (var res = await _httpClient.PostAsync(uri, new FormUrlEncodedContent(qsParams)))
			{
				res.EnsureSuccessStatusCode();
				return await res.Content.ReadAsStringAsync();
			}
		}

		public async Task<int> GetMatchCount(string query, string solrCoreUrl = "")
		{
			// Solr QB should not have to make a transaction back to here, or create a call like ExecuteSolrSearch, just for stats
			var res = await ExecuteSearch(query, 0, 1);

			return res.TotalMatches;
		}

		public string GetPayloadString(List<SolrDoc> docs)
		{
			var sb = new System.Text.StringBuilder();
			// Document roots are written unformatted between add tags; an empty list gives
			// <add></add>.
			sb.Append("<add>");

			foreach (var doc in docs)
			{
				sb.Append(doc.Root.ToString(SaveOptions.DisableFormatting));
			}

			sb.Append("</add>");

			return sb.ToString();
		}

		public async Task Index(Guid tenantId, List<SolrDoc> docs)
		{
			XElement addElement = new XElement("add");

			foreach (var doc in docs)
			{
				// This mutates the caller's documents. The tenant field it adds is what
				// tenant-restricted searches and DeleteIndex match on.
				doc.AddField("tenant_id_s", tenantId);
				addElement.Add(doc.Root);
			}

			await AddUpdateAsync(addElement);
		}

		public async Task Index(Guid tenantId, EntityDataDto entity, List<FormTemplateDto> forms)
		{
			var solrDoc = new SolrDoc(tenantId, entity, forms, _indexFieldNames);
			await AddUpdateAsync(solrDoc);
		}

		public async Task Index(Guid tenantId, IList<EntityDataDto> entities, List<FormTemplateDto> forms)
		{
			// Entities are converted here and then routed through the overload above, so they also
			// receive the tenant field.
			var docs = entities.Select((entity) => { return new SolrDoc(tenantId, entity, forms, _indexFieldNames); }).ToList();
			await Index(tenantId, docs);
		}

		public async Task<SearchResult> Search(string searchText, int start, int maxRows, int maxHighlightsPerEntry = 1)
		{
			var query = "doc_type_ss:item";
			if (!string.IsNullOrEmpty(searchText))
			{
				// The escape order is the same as in the search controller: backslashes first,
				// then quotes.
				var escapedText = searchText.Replace("\\", "\\\\").Replace("\"", "\\\"");
				var fieldNames = GetFieldNames();
				var orTokens = new List<string>();
				foreach (var fieldName in fieldNames)
				{
					// Every accepted field gets a quoted phrase clause. For example, the text hi
					// yields data_1_2_ts:"hi" OR metadata_x:"hi", which is then ANDed with
					// doc_type_ss:item.
					orTokens.Add(string.Format("{0}:\"{1}\"", fieldName, escapedText));
				}

				query = string.Join(" OR ", orTokens);
				query = string.Format("({0}) AND doc_type_ss:item", query);
			}

			return await ExecuteSearch(query, start, maxRows, null, null, null, maxHighlightsPerEntry, false);
		}

		protected string[] GetFieldNames(string[] acceptedFieldPrefixes = null)
		{
			// With wt=csv and rows=0, Solr returns only the CSV header line, which lists the field
			// names.
			var solrStatsUrl = _solrCoreUrl + "/select?q=*:*&wt=csv&rows=0&facet";

			if (acceptedFieldPrefixes == null)
			{
				acceptedFieldPrefixes = new string[] { "data", "metadata" };
			}

			string[] fields = null;

			using (var res = _httpClient.GetAsync(new Uri(solrStatsUrl)))
			{
				// Each blocking wait is capped at 60 seconds.
				res.Wait(60000);
				var resText = res.Result.Content.ReadAsStringAsync();
				resText.Wait(60000);
				// A field is kept when its text before the first underscore is an accepted prefix:
				// data_3_7_ts is kept, while tenant_id_s is dropped.
				fields = resText.Result.Split(",", StringSplitOptions.None).Where(f => acceptedFieldPrefixes.Contains(f.Split("_", StringSplitOptions.None)[0])).ToArray();
			}

			return fields;
		}

		public void SetHttpClientTimeoutSeconds(int seconds)
		{
			// HttpClient accepts a Timeout change only before its first request, so call this
			// before any request on the shared client.
			_httpClient.Timeout = TimeSpan.FromSeconds(seconds);
		}

		public async Task UploadIndexingSolrDocs(Guid tenantId, List<SolrDoc> docs, string basicAuthenticationCredentials)
		{
			// Requires SolrDocUploadApi to be configured, because an empty value cannot form the
			// request URI.
			string payloadString = GetPayloadString(docs);

			HttpResponseMessage? response;

			if (!string.IsNullOrEmpty(basicAuthenticationCredentials))
			{
				// Basic authentication sends the Base64 of the UTF-8 credential string in the
				// Authorization header.
				var header = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(basicAuthenticationCredentials)));

				// With credentials, the XML payload is sent as a JSON string literal.
				var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payloadString), System.Text.Encoding.UTF8, "application/json");
				using var request = new HttpRequestMessage(HttpMethod.Post, _solrDocUploadApi) { Content = content };
				request.Headers.Authorization = header;
				response = await _httpClient.SendAsync(request);
			}
			else
			{
				var uri = new Uri(_solrDocUploadApi);
				// Without credentials, the payload is sent as plain text with its double quotes
				// backslash-escaped.
				using var content = new StringContent(payloadString.Replace("\"", "\\\""), System.Text.Encoding.UTF8, "text/plain");
				response = await _httpClient.PostAsync(uri, content);
			}

			using (response)
			{
				response.EnsureSuccessStatusCode();
			}
		}

		// These searches are combined and AND-ed
		public async Task<SearchResult> Search(SearchFieldConstraint[] constraints, int start, int maxRows, int maxHighlightsPerEntry = 1)
		{
			List<string> constraintSegments = new List<string>();
			foreach (var constraint in constraints)
			{
				var fieldSuffix = "ts";

				// A constraint with container 3 and field 7 targets <scope>_3_7_ts.
				var fieldName = string.Format("{0}_{1}_{2}_{3}", SearchFieldConstraint.ScopeStr(constraint.Scope), constraint.ContainerId, constraint.FieldId, fieldSuffix);
                // A null SearchText leaves the argument null, and string.Format renders that as an
                // empty phrase "".
                constraintSegments.Add(string.Format("{0}:\"{1}\"", fieldName, constraint.SearchText?.Replace("\\", "\\\\").Replace("\"", "\\\"")));
			}

			// Each solr entry representing a row in an item's forum has a doc_type_ss:form entry
			// Each solr entry representing an item contains doc_type_ss:item entry
			// This distinction is important as the form entries might result in duplicate entries in a search, each having different hightlights
			// based on which form entry matched the search criteria.
			// Use of doc_type_ss:items in the query filter is a kludge that allows us to prevent such duplicate search results.
			constraintSegments.Add("doc_type_ss:item");
			var query = string.Join(" AND ", constraintSegments);

			return await ExecuteSearch(query, start, maxRows, null, null, null, maxHighlightsPerEntry, false);
		}

		public async Task<SearchResult> ExecuteSearch(string query, int start, int max, string filterQuery = null, string sortBy = null, string fieldList = null, int maxHiglightSnippets = 1, bool useSolrJson = false)
		{
			// hl=on travels in the URL while all other parameters go in the form body.
			var searchUrl = _solrCoreUrl + "/select?hl=on";

			var qsParams = new Dictionary<string, string>();
			qsParams["q"] = query;
			qsParams["start"] = start.ToString();
			qsParams["rows"] = max.ToString();
			if (!string.IsNullOrEmpty(filterQuery)) qsParams["fq"] = filterQuery;
			if (!string.IsNullOrEmpty(sortBy)) qsParams["sort"] = sortBy;
			if (!string.IsNullOrEmpty(fieldList)) qsParams["fl"] = fieldList;
			qsParams["hl.fl"] = "*";
			qsParams["hl.snippets"] = maxHiglightSnippets.ToString();
			qsParams["wt"] = useSolrJson ? "json" : "xml";

			var uri = new Uri(searchUrl);

			using (var res = await _httpClient.PostAsync(uri, new FormUrlEncodedContent(qsParams)))
			{
				res.EnsureSuccessStatusCode();
				string responseText = await res.Content.ReadAsStringAsync();
				var searchResult = new SearchResult();
				// The wt value sent above and the parser chosen here must agree.
				if (useSolrJson)
				{
					searchResult.InitFromJson(responseText);
				}
				else
				{
					searchResult.InitFromXml(responseText);
				}
				// Records the page size that was requested, not the number of entries actually
				// returned.
				searchResult.ItemsPerPage = max;

				return searchResult;
			}
		}

		public async Task Index(Guid tenantId, List<SolrDocJson> jsonDocs)
		{
			// Routing through the List<SolrDoc> overload means JSON documents get the tenant field
			// too.
			var docs = SolrDocHelper.JsonToSolrDoc(jsonDocs);
			await Index(tenantId, docs);
		}

		public async Task DeleteIndex(Guid tenantId, Guid itemId)
		{
			// First find out if the item is in the tenant's index
			var itemQuery = $"id:{itemId} AND tenant_id_s:{tenantId}";
			// The search uses the same id-and-tenant query as the delete, so a document belonging
			// to another tenant counts as not found.
			var searchResult = await ExecuteSearch(itemQuery, 0, 1);
			if (searchResult.ResultEntries.Count == 0)
            {
				// The indexing controller returns this status code, 204, for an item that is not
				// found.
				throw new ArcException($"Delete failed. Solr item {itemId} not found")
				{
					HttpStatusCode = System.Net.HttpStatusCode.NoContent
				};
			}

			var uri = new Uri(_solrCoreUrl + "/update?commit=true");
			// Deleting by the combined query removes only that tenant's copy of the id.
			var payloadXmlString = $"<delete><query>{itemQuery}</query></delete>";

			using (var content = new StringContent(payloadXmlString, System.Text.Encoding.UTF8, "text/xml"))
			using (var res = await _httpClient.PostAsync(uri, content))
			{
				res.EnsureSuccessStatusCode();
			}
		}
	}
}
