using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы документов
	/// </summary>
	public enum DocumentTypeEnum
	{
		/// <summary>
		/// Прочий
		/// </summary>
		[Description("Прочий")]
		Other = 1,

		/// <summary>
		/// Письмо
		/// </summary>
		[Description("Письмо")]
		Letter = 2,

		/// <summary>
		/// Договор
		/// </summary>
		[Description("Договор")]
		Contract = 3,

		/// <summary>
		/// Орг.-распор. документ
		/// </summary>
		[Description("Орг.-распор. документ")]
		Order = 4,

		/// <summary>
		/// Внутренние
		/// </summary>
		[Description("Внутренние")]
		Internal = 5,
	}
}
