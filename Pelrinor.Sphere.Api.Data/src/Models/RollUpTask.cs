/*
 * Six nullable integers with no behaviour, three in each of the ForMe and FromMe groups; null is
 * kept apart from zero.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RollUpTask
    {
        public int? UnHandledTasksForMe { get; set; }

        public int? UnHandledTasksForMeExpires { get; set; }

        public int? UnHandledTasksForMeReady { get; set; }

        public int? UnHandledTasksFromMe { get; set; }

        public int? UnHandledTasksFromMeReady { get; set; }

        public int? UnHandledTasksFromMeExpires { get; set; }
    }
}
