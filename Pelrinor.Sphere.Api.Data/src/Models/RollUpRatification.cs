/*
 * A plain holder of eleven nullable integers with no behaviour, split by name into a ForMe group
 * of five and a FromMe group of six. A null value stays distinguishable from zero for anyone
 * reading it.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RollUpRatification
    {
        public int? UnHandledRatificationsForMe { get; set; }

        public int? UnHandledRatificationsForMeExpires { get; set; }

        public int? UnHandledRatificationsForMeReady { get; set; }

        public int? UnassignedRatificationsForMe { get; set; }

        public int? NewRatificationsForMe { get; set; }

        public int? UnHandledRatificationsFromMe { get; set; }

        public int? UnHandledRatificationsFromMeInProgress { get; set; }

        public int? UnHandledRatificationsFromMeReadySuccess { get; set; }

        public int? UnHandledRatificationsFromMeReadyFailure { get; set; }

        public int? UnHandledRatificationsFromMeReadyCanceled { get; set; }

        public int? UnHandledRatificationsFromMeExpires { get; set; }
    }
}
