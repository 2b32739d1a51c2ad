using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы процессов согласования
	/// </summary>
	public enum ProcessTypeEnum
	{
		/// <summary>
		/// Стандартный
		/// </summary>
		[Description("Стандартный")]
		Regular = 1,

		/// <summary>
		/// Дочерний
		/// </summary>
		[Description("Дочерний")]
		Child = 2
    }
}
