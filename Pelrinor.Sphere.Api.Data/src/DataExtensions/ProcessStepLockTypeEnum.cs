using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы блокировки редактирования документа при согласовании
	/// </summary>
	public enum ProcessStepLockTypeEnum
	{
		/// <summary>
		/// Блокировать
		/// </summary>
		[Description("Блокировать")]
		Block = 1,

		/// <summary>
		/// Не блокировать
		/// </summary>
		[Description("Не блокировать")]
		NotBlock = 2,

		/// <summary>
		/// Блокировать (просмотр)
		/// </summary>
		[Description("Блокировать (просмотр)")]
		BlockViewing = 4,

		/// <summary>
		/// Блокировать доступ
		/// </summary>
		[Description("Блокировать доступ")]
		BlockAccess = 8
	}
}
