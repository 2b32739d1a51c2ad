using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы замещения
	/// </summary>
	public enum SubstitutionTypes
	{
		/// <summary>
		/// Никакие
		/// </summary>
		[Description("Никакие")]
		None = 0,

		/// <summary>
		/// Согласования
		/// </summary>
		[Description("Согласования")]
		Ratifications = 1,

		/// <summary>
		/// Документооборот
		/// </summary>
		[Description("Документооборот")]
		Documents = 2,

		/// <summary>
		/// Задачи
		/// </summary>
		[Description("Задачи")]
		Tasks = 4,

		/// <summary>
		/// Все
		/// </summary>
		[Description("Все")]
		All = Ratifications | Documents | Tasks
	}
}
