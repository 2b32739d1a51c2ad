/*
 * Holds per-assigner figures: number of assignments, and minimum, average and maximum overdue time
 * as nullable TimeSpans.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class StatUserDocActionsMainExpire
    {
        public Guid? Постановщик { get; set; }
        public long? КолВоПоручений { get; set; }
        public TimeSpan? МинимальнаяПросрочка { get; set; }
        public TimeSpan? СредняяПросрочка { get; set; }
        public TimeSpan? МаксимальнаяПросрочка { get; set; }
    }
}
