/*
 * Describes a form template: its id and its fields, each an id with a name.
 */
namespace ARC.Foundation.Lib.DTO.Forms
{
	public class FormTemplateDto
	{
		public Guid Id { get; set; }
		public List<FormFieldDto> Fields { get; set; } = new List<FormFieldDto>();
	}

	public class FormFieldDto
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
	}
}
