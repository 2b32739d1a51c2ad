/*
 * Payment fact check status: 1 not checked, 2 checked; zero names no member.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    public enum Статус_факта_оплаты_enum
    {
        [Description("Не проверен")]
        Не_проверен = 1,
        [Description("Проверен")]
        Проверен = 2
    }
}
