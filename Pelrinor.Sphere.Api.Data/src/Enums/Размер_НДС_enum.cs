using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Values are not in rate order: 20% was added as 8, after 18%, 10% and no VAT took 1, 2 and 4,
    /// so the earlier codes keep their meaning.
    /// </summary>
    public enum Размер_НДС_enum
    {
        /// <summary>
        /// 20% с 01.01.2019
        /// </summary>
        [Description("НДС 20%")]
        НДС_20 = 8,

        /// <summary>
        /// 18% с 2004 по 2018
        /// </summary>
        [Description("НДС 18%")]
        НДС_18 = 1,

        /// <summary>
        /// 10% с 2004 по 2018
        /// </summary>
        [Description("НДС 10%")]
        НДС_10 = 2,

        /// <summary>
        /// Без НДС
        /// </summary>
        [Description("Без НДС")]
        НДС_0 = 4
    }
}
