using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы объектов для прикреплений
	/// </summary>
	public enum ObjectTypeEnum
	{
		/// <summary>
		/// Задача
		/// </summary>
		[Description("Задача")]
		Task = 1,

		/// <summary>
		/// Документ Версия
		/// </summary>
		[Description("Документ Версия")]
		DocumentVersion = 2
	}
}
