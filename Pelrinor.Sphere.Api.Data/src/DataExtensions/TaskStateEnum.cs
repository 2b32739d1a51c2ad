using System;
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Состояния задачи
	/// </summary>
	[Flags]
	public enum TaskStateEnum
	{
		/// <summary>
		/// Новая
		/// </summary>
		[Description("Новая")]
		New = 1,

		/// <summary>
		/// На рассмотрении
		/// </summary>
		[Description("На рассмотрении")]
		UnderConsideration = 2,

		/// <summary>
		/// В работу
		/// </summary>
		[Description("В работу")]
		ToWork = 4,

		/// <summary>
		/// Выполняется
		/// </summary>
		[Description("Выполняется")]
		InProgress = 8,

		/// <summary>
		/// Проистановлена
		/// </summary>
		[Description("Проистановлена")]
		Paused = 16,

		/// <summary>
		/// На проверке
		/// </summary>
		[Description("На проверке")]
		OnChecking = 32,

		/// <summary>
		/// Переделать
		/// </summary>
		[Description("Переделать")]
		Redo = 64,

		/// <summary>
		/// Закрыта (не сделано)
		/// </summary>
		[Description("Закрыта (не сделано)")]
		NotDone = 128,

		/// <summary>
		/// Закрыта (сделано)
		/// </summary>
		[Description("Закрыта (сделано)")]
		Done = 256,

		/// <summary>
		/// ВСЕ
		/// </summary>
		[Description("ВСЕ")]
		All = 511
	}
}
