// Stand-in for Apache Solr, a Java server that can't be had on this machine: a small ASP.NET Core app on
// Lucene.Net with an in-memory index per core. It answers what the API sends, in Solr's formats:
// POST /solr/{core}/update (XML <add> and <delete><query>) and POST /solr/{core}/select (wt=xml).
using System.Collections.Concurrent;
using System.Xml.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Store;
using Lucene.Net.Util;

public static class SolrStandIn
{
	private const LuceneVersion Version = LuceneVersion.LUCENE_48;
	private static readonly ConcurrentDictionary<string, IndexWriter> _cores = new ConcurrentDictionary<string, IndexWriter>();

	// id, *_s and *_ss are exact strings; other fields are tokenized text
	private static readonly Analyzer _analyzer = Analyzer.NewAnonymous((field, reader) =>
	{
		Tokenizer source = IsExact(field) ? new KeywordTokenizer(reader) : new StandardTokenizer(Version, reader);
		return new TokenStreamComponents(source, IsExact(field) ? source : new LowerCaseFilter(Version, source));
	}, Analyzer.PER_FIELD_REUSE_STRATEGY);

	public static void Main(string[] args)
	{
		Build(args).Run();
	}

	public static WebApplication Build(string[] args)
	{
		var app = WebApplication.Create(args);
		app.MapPost("/solr/{core}/update", Update);
		app.MapPost("/solr/{core}/select", Select);
		return app;
	}

	private static bool IsExact(string field)
	{
		return field == "id" || field.EndsWith("_s") || field.EndsWith("_ss");
	}

	// As Solr's dynamic fields: *_ss, *_ts ... hold several values, *_s, *_t one
	private static bool IsMultiValued(string field)
	{
		var suffix = field[(field.LastIndexOf('_') + 1)..];
		return suffix.Length > 1 && suffix.EndsWith('s');
	}

	/// <summary>
	/// Any core name is created empty in memory on first use in this stub, whereas Solr answers 404
	/// for a core it doesn't have.
	/// </summary>
	private static IndexWriter Core(string name)
	{
		return _cores.GetOrAdd(name, _ =>
		{
			var writer = new IndexWriter(new RAMDirectory(), new IndexWriterConfig(Version, _analyzer));
			writer.Commit();
			return writer;
		});
	}

	private static async Task<IResult> Update(string core, HttpRequest request)
	{
		var writer = Core(core);
		try
		{
			// <add><doc>... or <delete><query>...
			var payload = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
			foreach (var doc in payload.Elements("doc"))
			{
				var document = new Document();
				foreach (var field in doc.Elements("field"))
				{
					var name = (string)field.Attribute("name");
					document.Add(IsExact(name) ? new StringField(name, field.Value, Field.Store.YES) : new TextField(name, field.Value, Field.Store.YES));
					document.Add(new TextField("_text_", field.Value, Field.Store.NO));
				}
				writer.UpdateDocument(new Term("id", document.Get("id")), document);
			}
			// Only <query> children are deleted here; a <delete><id> is ignored in this stub,
			// whereas Solr deletes the document with that id.
			foreach (var query in payload.Elements("query"))
			{
				writer.DeleteDocuments(Parse(query.Value));
			}
		}
		catch (Exception e)
		{
			return Error(e);
		}

		if (request.Query["commit"] == "true")
		{
			writer.Commit();
		}
		return Response(200);
	}

	private static async Task<IResult> Select(string core, HttpRequest request)
	{
		var parameters = new Dictionary<string, string>();
		foreach (var parameter in request.Query.Concat(request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty))
		{
			parameters[parameter.Key] = parameter.Value;
		}
		string Param(string name, string fallback = null) => parameters.GetValueOrDefault(name) ?? fallback;
		string[] FieldNames(string name) => Param(name, "*").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

		try
		{
			// wt is never read, so the answer is XML even for wt=json, unlike Solr, which then
			// answers JSON.
			var query = Parse(Param("q", "*:*"));
			var filter = Param("fq") == null ? null : new QueryWrapperFilter(Parse(Param("fq")));
			var sort = Param("sort") == null ? Sort.RELEVANCE : new Sort(Param("sort").Split(',').Select(SortBy).ToArray());
			var start = int.Parse(Param("start", "0"));
			var rows = int.Parse(Param("rows", "10"));
			var fieldList = FieldNames("fl");
			var highlightFields = FieldNames("hl.fl");
			var snippets = int.Parse(Param("hl.snippets", "1"));
			var highlight = Param("hl") is "on" or "true";

			using var reader = DirectoryReader.Open(Core(core).Directory);
			var searcher = new IndexSearcher(reader);
			var top = searcher.Search(query, filter, Math.Max(start + rows, 1), sort);
			var highlighter = new Highlighter(new SimpleHTMLFormatter("<em>", "</em>"), new QueryScorer(query));
			var result = new XElement("result", Name("response"), new XAttribute("numFound", top.TotalHits), new XAttribute("start", start));
			var highlighting = new XElement("lst", Name("highlighting"));

			foreach (var scoreDoc in top.ScoreDocs.Skip(start))
			{
				var fields = searcher.Doc(scoreDoc.Doc).Fields.GroupBy(f => f.Name).ToList();
				result.Add(new XElement("doc", fields.Where(f => fieldList.Contains("*") || fieldList.Contains(f.Key)).Select(f => IsMultiValued(f.Key)
					? new XElement("arr", Name(f.Key), f.Select(v => new XElement("str", v.GetStringValue())))
					: new XElement("str", Name(f.Key), f.First().GetStringValue()))));
				if (highlight)
				{
					highlighting.Add(new XElement("lst", Name(fields.First(f => f.Key == "id").First().GetStringValue()), fields
						.Where(f => !IsExact(f.Key) && (highlightFields.Contains("*") || highlightFields.Contains(f.Key)))
						.Select(f => new XElement("arr", Name(f.Key), f.SelectMany(v => highlighter.GetBestFragments(_analyzer, f.Key, v.GetStringValue(), snippets)).Take(snippets).Select(s => new XElement("str", s))))
						.Where(f => f.HasElements)));
				}
			}
			return Response(200, result, highlight ? highlighting : null);
		}
		catch (Exception e)
		{
			return Error(e);
		}
	}

	// "field asc|desc"
	private static SortField SortBy(string clause)
	{
		var parts = clause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var descending = parts[1] == "desc";
		return parts[0] == "score" ? new SortField(null, SortFieldType.SCORE, !descending) : new SortField(parts[0], SortFieldType.STRING, descending);
	}

	private static Query Parse(string text)
	{
		return new SolrQueryParser().Parse(text);
	}

	private static XAttribute Name(string name)
	{
		return new XAttribute("name", name);
	}

	private static IResult Response(int status, params object[] content)
	{
		var header = new XElement("lst", Name("responseHeader"), new XElement("int", Name("status"), status == 200 ? 0 : status));
		return Results.Content(new XElement("response", header, content).ToString(SaveOptions.DisableFormatting), "application/xml", null, status);
	}

	private static IResult Error(Exception e)
	{
		// Every failure answers 400 in this stub, while Solr answers 500 for errors that the
		// request didn't cause.
		return Response(400, new XElement("lst", Name("error"), new XElement("str", Name("msg"), e.Message), new XElement("int", Name("code"), 400)));
	}

	private class SolrQueryParser : QueryParser
	{
		// Bare terms search the catch-all field
		public SolrQueryParser() : base(Version, "_text_", _analyzer)
		{
		}

		// Solr's _query_:"..." runs the quoted text, unescaped, as a query of its own
		protected override Query GetFieldQuery(string field, string queryText, bool quoted)
		{
			return field == "_query_" ? SolrStandIn.Parse(queryText) : base.GetFieldQuery(field, queryText, quoted);
		}
	}
}
