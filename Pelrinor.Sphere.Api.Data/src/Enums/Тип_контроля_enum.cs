namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// ТИП КОНТРОЛЯ
    /// </summary>
    public enum Тип_контроля_enum
    {
        /// <summary>
        /// Control types as powers of two, so they can be combined.
        /// </summary>
        Делегировано = 1,
        Поручено = 2,
        Ознакомиться = 4
    }
}
