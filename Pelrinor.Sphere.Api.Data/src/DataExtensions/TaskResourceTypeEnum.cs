using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы ресурсов задачи
	/// </summary>
	public enum TaskResourceTypeEnum
	{
		/// <summary>
		/// Сотрудник
		/// </summary>
		[Description("Сотрудник")]
		Employee = 1,

		/// <summary>
		/// Техника
		/// </summary>
		[Description("Техника")]
		Mechanism = 2,

		/// <summary>
		/// Помещение
		/// </summary>
		[Description("Помещение")]
		Room = 4
    }
}
