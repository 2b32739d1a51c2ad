using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Приоритеты
	/// </summary>
	public enum PriorityEnum
	{
		/// <summary>
		/// Низкий
		/// </summary>
		[Description("Низкий")]
		Low = 1,

		/// <summary>
		/// Ниже среднего
		/// </summary>
		[Description("Ниже среднего")]
		LowerThenMedium = 2,

		/// <summary>
		/// Средний
		/// </summary>
		[Description("Средний")]
		Medium = 4,

		/// <summary>
		/// Выше среднего
		/// </summary>
		[Description("Выше среднего")]
		HigherThenMedium = 8,

		/// <summary>
		/// Высокий
		/// </summary>
		[Description("Высокий")]
		High = 16,

		/// <summary>
		/// Критический
		/// </summary>
		[Description("Критический")]
		Critical = 32
	}
}
