/*
 * A search condition on one field in a container, in data or metadata scope; ScopeStr gives
 * "metadata" for Metadata and "data" otherwise.
 */
namespace ARC.Solr.Lib.DTO
{
	public class SearchFieldConstraint
	{
		public enum SearchScope
		{
			Data,
			Metadata
		}

		public SearchScope Scope { get; set; }
		public Guid ContainerId { get; set; }
		public Guid FieldId { get; set; }
		public string SearchText { get; set; }

		public static string ScopeStr(SearchScope scope)
		{
			return scope == SearchScope.Metadata ? "metadata" : "data";
		}
	}
}
