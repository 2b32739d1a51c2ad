using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Режим фильтра архивности согласования
	/// </summary>
	public enum ProcessArchiveTypeEnum
	{
		/// <summary>
		/// Открытый
		/// </summary>
		[Description("Открытый")]
		Opened = 0,

		/// <summary>
		/// Закрытый
		/// </summary>
		[Description("Закрытый")]
		Closed = 1,

		/// <summary>
		/// Все
		/// </summary>
		[Description("Все")]
		ALL = 2
	}
}
