using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Статус замечания к процессу согласования
	/// </summary>
	public enum ProcessAdmonitionStatus
	{
		/// <summary>
		/// Актуально
		/// </summary>
		[Description("Актуально")]
		Актуально = 1,

		/// <summary>
		/// Запрос снятия
		/// </summary>
		[Description("Запрос снятия")]
		Запрос_снятия = 2,

		/// <summary>
		/// Снято
		/// </summary>
		[Description("Снято")]
		Снято = 4
	}
}
