/*
 * Turns posted JSON documents into Solr XML docs: the id first, then one field element per value,
 * keeping each field's value order.
 */
using ARC.Solr.Lib.DTO;

namespace ARC.Solr.Lib.Helpers
{
	public static class SolrDocHelper
	{
		public static List<SolrDoc> JsonToSolrDoc(List<SolrDocJson> jsonDocs)
		{
			return jsonDocs.Select(jsonDoc =>
			{
				var doc = new SolrDoc(jsonDoc.Id);
				foreach (var field in jsonDoc.Fields)
				{
					foreach (var value in field.Value)
					{
						doc.AddField(field.Key, value);
					}
				}
				return doc;
			}).ToList();
		}
	}
}
