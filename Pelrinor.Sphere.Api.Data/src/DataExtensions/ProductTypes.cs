using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    ///     Типы изделий
    /// </summary>
    public enum ProductTypes
    {
        /// <summary>
        ///     Изделие
        /// </summary>
        [Description("Изделие")]
        Product = 0,

        /// <summary>
        ///     Составная часть
        /// </summary>
        [Description("Составная часть")]
        ProductComponent = 1
    }
}
