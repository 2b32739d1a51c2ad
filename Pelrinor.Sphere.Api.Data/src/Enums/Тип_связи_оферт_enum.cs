/*
 * Offer link kinds as bits 1, 2 and 4; each caption qualifies a main link as free, warning or
 * fixing.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Тип связи оферт, который требуется реализовать.
    /// </summary>
    public enum Тип_связи_оферт_enum
    {
        [Description("Основной (свободный)")]
        Основной = 1,
        [Description("Основной (предупреждение)")]
        Основной_оповещение = 2,
        [Description("Основной (фиксирующий)")]
        Основной_фиксирующий = 4
    }
}
