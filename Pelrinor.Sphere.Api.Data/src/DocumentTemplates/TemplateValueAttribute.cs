namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
	/// <summary>
	/// Свойство модели, которое подставляется в шаблон
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class TemplateValueAttribute : Attribute
	{
		/// <summary>
		/// Обязательно ли непустое значение при формировании документа
		/// </summary>
		public bool IsRequired { get; set; }

		/// <summary>
		/// Формат
		/// </summary>
		public string Format { get; set; }
	}
}
