namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    /// Настройки уведомления для пользователя по задачачам
    /// </summary>
    public enum TaskNotificationEnum
    {
        /// <summary>
        /// Only None and Standart are named; All sets bits 1 through 128, so All equals 255.
        /// </summary>
        None = 1,
        Standart = 2,
        All = None | Standart | 4 | 8 | 16 | 32 | 64 | 128
    }
}
