using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Типы событий в журнале активности
    /// </summary>
    public enum Doc_activity_action_type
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
        Doc_publication = 1,

        /// <summary>
        /// Генерация номера
        /// </summary>
        [Description("Генерация номера")]
        Generate_number = 2,

        /// <summary>
        /// Ввод номера вручную
        /// </summary>
        [Description("Ввод номера вручную")]
        Manual_number_entry = 3,

        /// <summary>
        /// Создание пользователя
        /// </summary>
        [Description("Создание пользователя")]
        Create_user = 4
    }
}
