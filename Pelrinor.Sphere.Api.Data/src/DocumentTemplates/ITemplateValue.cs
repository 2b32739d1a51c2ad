namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
	/// <summary>
	/// Значение шаблона
	/// </summary>
	public interface ITemplateValue
	{
		/// <summary>
		/// Имя
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Обязательно ли наличие непустого значения именно этого поля при формировании документа 
		/// </summary>
		bool IsRequired { get; }

		/// <summary>
		/// Формат
		/// </summary>
		string Format { get; }
	}
}
