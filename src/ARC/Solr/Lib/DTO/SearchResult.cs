/*
 * Fills a page of search results from Solr's XML or JSON answer: the hit count, the start offset
 * and, for each returned document, its fields and its highlight snippets as string lists keyed by
 * field name. Both readers match a document to its snippets through the value of its id field.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace ARC.Solr.Lib.DTO
{
	public class SearchResult
	{
		public int TotalMatches { get; set; }
		public int Offset { get; set; }
		public int ItemsPerPage { get; set; }
		public List<SearchResultEntry> ResultEntries { get; set; } = new List<SearchResultEntry>();

		// Reads Solr's XML answer (wt=xml)
		public void InitFromXml(string xml)
		{
			var response = XElement.Parse(xml);
			var result = response.Element("result");
			// The explicit casts throw if numFound or start is missing.
			TotalMatches = (int)result.Attribute("numFound");
			Offset = (int)result.Attribute("start");
			// The snippets sit under a top-level <lst name="highlighting"> holding one <lst> per
			// document id; when it is absent this stays null.
			var highlighting = response.Elements("lst").FirstOrDefault(e => (string)e.Attribute("name") == "highlighting");

			foreach (var doc in result.Elements("doc"))
			{
				var entry = new SearchResultEntry { Fields = ReadFields(doc.Elements()) };
				entry.Id = entry.Fields.GetValueOrDefault("id")?.FirstOrDefault();
				var snippets = highlighting?.Elements().FirstOrDefault(e => (string)e.Attribute("name") == entry.Id);
				// With no snippets, Highlights is an empty dictionary, not null.
				entry.Highlights = ReadFields(snippets?.Elements() ?? Enumerable.Empty<XElement>());
				ResultEntries.Add(entry);
			}
		}

		// Reads Solr's JSON answer (wt=json)
		public void InitFromJson(string json)
		{
			var root = JsonDocument.Parse(json).RootElement;
			var result = root.GetProperty("response");
			TotalMatches = result.GetProperty("numFound").GetInt32();
			Offset = result.GetProperty("start").GetInt32();
			// When highlighting is absent, the out value is default, whose ValueKind is Undefined,
			// so the check below skips it.
			root.TryGetProperty("highlighting", out var highlighting);

			foreach (var doc in result.GetProperty("docs").EnumerateArray())
			{
				var entry = new SearchResultEntry { Fields = ReadFields(doc) };
				entry.Id = entry.Fields.GetValueOrDefault("id")?.FirstOrDefault();
				if (highlighting.ValueKind == JsonValueKind.Object && entry.Id != null && highlighting.TryGetProperty(entry.Id, out var snippets))
				{
					entry.Highlights = ReadFields(snippets);
				}
				ResultEntries.Add(entry);
			}
		}

		// A field is a single value (<str>, <int>, ...) or a list of them (<arr>)
		private static Dictionary<string, List<string>> ReadFields(IEnumerable<XElement> fields)
		{
			// Example: <arr name="tags"><str>a</str><str>b</str></arr> gives tags → [a, b], and
			// <int name="n">3</int> gives n → [3]; a repeated name makes ToDictionary throw.
			return fields.ToDictionary(f => (string)f.Attribute("name"), f => f.Name == "arr" ? f.Elements().Select(v => v.Value).ToList() : new List<string> { f.Value });
		}

		private static Dictionary<string, List<string>> ReadFields(JsonElement fields)
		{
			// Numbers and other non-strings become their JSON text, so [1,"x"] gives ["1", "x"].
			return fields.EnumerateObject().ToDictionary(f => f.Name, f => f.Value.ValueKind == JsonValueKind.Array ? f.Value.EnumerateArray().Select(v => v.ToString()).ToList() : new List<string> { f.Value.ToString() });
		}
	}

	public class SearchResultEntry
	{
		public string Id { get; set; }
		public Dictionary<string, List<string>> Fields { get; set; } = new Dictionary<string, List<string>>();
		public Dictionary<string, List<string>> Highlights { get; set; } = new Dictionary<string, List<string>>();
	}
}
