/*
 * Currency codes identical in name and number to ContractCurrency, without captions.
 */
namespace Pelrinor.Sphere.Api.Data.Enums
{
    public enum Валюта_договора_enum
    {
        Рубли = 1,
        Евро = 2,
        Доллары = 4,
        Тенге = 8,
        Франк = 16,
        Юань = 32,
        Рупия = 64
    }
}
