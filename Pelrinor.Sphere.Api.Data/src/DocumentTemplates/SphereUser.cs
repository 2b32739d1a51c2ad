namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
	/// <summary>
	/// Пользователь Сферы в шаблоне (типы "sphereUser" и "sphereSignerUser")
	/// </summary>
	public class SphereUser : ITemplateData
	{
		[TemplateValue]
		public string Lastname { get; set; }

		[TemplateValue]
		public string Firstname { get; set; }

		[TemplateValue]
		public string Middlename { get; set; }

		[TemplateValue]
		public string JobRole { get; set; }

		[TemplateValue]
		public string Displaytxt { get; set; }
	}
}
