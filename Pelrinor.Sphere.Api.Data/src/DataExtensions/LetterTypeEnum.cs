using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы писем
	/// </summary>
	public enum LetterTypeEnum
	{
		/// <summary>
		/// Прочее
		/// </summary>
		[Description("Прочее")]
		Other = 0,

		/// <summary>
		/// Входящее
		/// </summary>
		[Description("Входящее")]
		Incoming = 1,

		/// <summary>
		/// Исходящее
		/// </summary>
		[Description("Исходящее")]
		Outgoing = 2,

		/// <summary>
		/// Служебная записка
		/// </summary>
		[Description("Служебная записка")]
		Memorandum = 4,
    }
}
