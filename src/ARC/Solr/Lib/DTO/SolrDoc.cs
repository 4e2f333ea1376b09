/*
 * Builds a Solr <doc> XML element field by field. The item constructor adds the id, the type and
 * the tenant, then one element per value of each form field in data and metadata, and optionally
 * the form field's name.
 */
using System.Xml.Linq;
using ARC.Foundation.Lib.DTO.Entity;
using ARC.Foundation.Lib.DTO.Forms;

namespace ARC.Solr.Lib.DTO
{
	public class SolrDoc
	{
		public XElement Root { get; } = new XElement("doc");

		public SolrDoc(Guid id)
		{
			AddField("id", id);
		}

		// The document of an item: its data and metadata field values under {scope}_{formId}_{fieldId}_ts
		public SolrDoc(Guid tenantId, EntityDataDto entity, List<FormTemplateDto> forms, bool indexFieldNames) : this(entity.Id)
		{
			AddField("doc_type_ss", "item");
			AddField("tenant_id_s", tenantId);
			AddFormFields("data", entity.Data, forms, indexFieldNames);
			AddFormFields("metadata", entity.MetaData, forms, indexFieldNames);
		}

		public void AddField(string name, object value)
		{
			Root.Add(new XElement("field", new XAttribute("name", name), value));
		}

		private void AddFormFields(string scope, List<FormDataDto> formsData, List<FormTemplateDto> forms, bool indexFieldNames)
		{
			foreach (var formData in formsData)
			{
				// When forms is null or holds no template for this form, only the name is left
				// out.
				var form = forms?.FirstOrDefault(f => f.Id == formData.FormId);
				foreach (var field in formData.Fields)
				{
					// Example: scope data, form f and field x give data_f_x_ts once per value,
					// plus data_f_x_name_ts for the name.
					var fieldName = $"{scope}_{formData.FormId}_{field.Key}";
					foreach (var value in field.Value)
					{
						AddField($"{fieldName}_ts", value);
					}

					var name = form?.Fields.FirstOrDefault(f => f.Id == field.Key)?.Name;
					if (indexFieldNames && name != null)
					{
						AddField($"{fieldName}_name_ts", name);
					}
				}
			}
		}
	}
}
