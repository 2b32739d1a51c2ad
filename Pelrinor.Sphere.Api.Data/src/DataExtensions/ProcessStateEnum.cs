using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Состояние согласования
	/// </summary>
	public enum ProcessStateEnum
	{
		/// <summary>
		/// Новый
		/// </summary>
		[Description("Новый")]
		New = 1,

		/// <summary>
		/// Выполняется
		/// </summary>
		[Description("Выполняется")]
		InProgress = 2,

		/// <summary>
		/// Отменен
		/// </summary>
		[Description("Отменен")]
		Canceled = 4,

		/// <summary>
		/// Завершен (успех)
		/// </summary>
		[Description("Завершен (успех)")]
		Completed = 8,

		/// <summary>
		/// Завершен (отказ)
		/// </summary>
		[Description("Завершен (отказ)")]
		Rejected = 16,

		/// <summary>
		/// ВСЕ
		/// </summary>
		[Description("ВСЕ")]
		All = 31
	}
}
