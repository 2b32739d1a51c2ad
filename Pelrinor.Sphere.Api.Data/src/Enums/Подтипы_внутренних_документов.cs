using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Подтипы внутренних документов
    /// </summary>
    public enum Подтипы_внутренних_документов
    {
        /// <summary>
        /// Разные
        /// </summary>
        [Description("Разные")]
        Разные = 1,
        /// <summary>
        /// ОРД
        /// </summary>
        [Description("ОРД")]
        ОРД = 2
    }
}
