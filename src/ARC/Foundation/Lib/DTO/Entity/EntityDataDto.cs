namespace ARC.Foundation.Lib.DTO.Entity
{
	public class EntityDataDto
	{
		public Guid Id { get; set; }
		public List<FormDataDto> Data { get; set; } = new List<FormDataDto>();
		public List<FormDataDto> MetaData { get; set; } = new List<FormDataDto>();
	}

	public class FormDataDto
	{
		public Guid FormId { get; set; }

		// The values of each field of the form, by the field's id
		public Dictionary<Guid, List<string>> Fields { get; set; } = new Dictionary<Guid, List<string>>();
	}
}
