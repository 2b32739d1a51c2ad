/*
 * Approval process remark statuses with captions; numbers 1, 2 and 4 match ProcessAdmonitionStatus
 * member for member.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    public enum Статус_замечания_к_процессу_согласования
    {
        [Description("Актуально")]
        Актуально = 1,
        [Description("Запрос снятия")]
        Запрос_снятия = 2,
        [Description("Снято")]
        Снято = 4
    }
}
