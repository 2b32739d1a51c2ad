using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы событий в журнале активности
	/// </summary>
	public enum DocActivityActionType
	{
		/// <summary>
		/// Прочее
		/// </summary>
		[Description("Прочее")]
		Other = 0,

		/// <summary>
		/// Публикация документа
		/// </summary>
		[Description("Публикация документа")]
		DocPublication = 1,

		/// <summary>
		/// Генерация номера
		/// </summary>
		[Description("Генерация номера")]
		GenerateNumber = 2,

		/// <summary>
		/// Ввод номера вручную
		/// </summary>
		[Description("Ввод номера вручную")]
		ManualNumberEntry = 3,

		/// <summary>
		/// Создание пользователя
		/// </summary>
		[Description("Создание пользователя")]
		CreateUser = 4
	}
}
