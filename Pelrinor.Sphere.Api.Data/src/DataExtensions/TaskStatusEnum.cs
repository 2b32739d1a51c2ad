using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Статус задачи
	/// </summary>
	public enum TaskStatusEnum
	{
		/// <summary>
		/// Черновик
		/// </summary>
		[Description("Черновик")]
		Draft = 1,

		/// <summary>
		/// Открыта
		/// </summary>
		[Description("Открыта")]
		Open = 2,

		/// <summary>
		/// Закрыта
		/// </summary>
		[Description("Закрыта")]
		Closed = 4
	}
}
