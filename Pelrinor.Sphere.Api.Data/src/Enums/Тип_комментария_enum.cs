namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Типы комментариев
    /// </summary>
    public enum Тип_комментария_enum
    {
        /// <summary>
        /// Пользовательский
        /// </summary>
        Пользовательский = 1,

        /// <summary>
        /// Системный
        /// </summary>
        Системный = 2
    }
}
