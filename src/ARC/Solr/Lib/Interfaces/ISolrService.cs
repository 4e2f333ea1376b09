/*
 * Declares indexing and deleting a tenant's Solr documents, plus a paged search with optional
 * filter, sort, field list and highlighting.
 */
using ARC.Solr.Lib.DTO;

namespace ARC.Solr.Lib.Interfaces
{
	public interface ISolrService
	{
		Task Index(Guid tenantId, List<SolrDocJson> jsonDocs);

		Task DeleteIndex(Guid tenantId, Guid itemId);

		Task<SearchResult> ExecuteSearch(string query, int start, int max, string filterQuery = null, string sortBy = null, string fieldList = null, int maxHiglightSnippets = 1, bool useSolrJson = false);
	}
}
