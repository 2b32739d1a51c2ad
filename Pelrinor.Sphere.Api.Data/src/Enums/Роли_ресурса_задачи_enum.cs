namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// РОЛИ РЕСУРСА ЗАДАЧИ
    /// </summary>
    public enum Роли_ресурса_задачи_enum
    {
        /// <summary>
        /// Roles are powers of two with НЕТ as 0, so one value can hold several roles at once.
        /// </summary>
        НЕТ = 0,
        Ответственный = 1,
        Соисполнитель = 2,
        Наблюдатель = 4
    }
}
