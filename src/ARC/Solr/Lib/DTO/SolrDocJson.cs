namespace ARC.Solr.Lib.DTO
{
	public class SolrDocJson
	{
		public Guid Id { get; set; }

		// The values of each field, by the Solr field's name
		public Dictionary<string, List<string>> Fields { get; set; } = new Dictionary<string, List<string>>();
	}
}
