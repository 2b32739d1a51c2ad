namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// ТИП РЕСУРСА ЗАдачи
    /// </summary>
    public enum Тип_ресурса_задачи_enum
    {
        /// <summary>
        /// Same values as TaskResourceTypeEnum.
        /// </summary>
        Сотрудник = 1,
        Техника = 2,
        Помещение = 4
    }
}
