/*
 * Contract currencies as distinct powers of two from 1 to 64, each with a Description caption; the
 * numbers match Валюта_договора_enum member for member.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    public enum ContractCurrency
    {
        [Description("Рубли")]
        Рубли = 1,
        [Description("Евро")]
        Евро = 2,
        [Description("Доллары")]
        Доллары = 4,
        [Description("Тенге")]
        Тенге = 8,
        [Description("Франк")]
        Франк = 16,
        [Description("Юань")]
        Юань = 32,
        [Description("Рупия")]
        Рупия = 64
    }
}
