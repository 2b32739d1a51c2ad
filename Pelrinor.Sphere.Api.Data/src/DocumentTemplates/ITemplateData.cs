namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
	/// <summary>
	/// Данные для шаблона: свойства с атрибутом TemplateValue
	/// </summary>
	public interface ITemplateData
	{
	}
}
