using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Возможные состояния шага согласования
	/// </summary>
	public enum ProcessStepStateEnum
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
		/// Согласовано
		/// </summary>
		[Description("Согласовано")]
		Agreed = 4,

		/// <summary>
		/// Согласовано (замечания)
		/// </summary>
		[Description("Согласовано (замечания)")]
		AgreedWithComment = 8,

		/// <summary>
		/// Отказ
		/// </summary>
		[Description("Отказ")]
		Denied = 16,

		/// <summary>
		/// Запрос информации
		/// </summary>
		[Description("Запрос информации")]
		InformationRequest = 32,

		/// <summary>
		/// На доработку
		/// </summary>
		[Description("На доработку")]
		ForRevision = 64,

		/// <summary>
		/// ВСЕ
		/// </summary>
		[Description("ВСЕ")]
		All = 127
	}
}
