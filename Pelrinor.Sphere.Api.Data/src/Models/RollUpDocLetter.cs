/*
 * A plain holder of ten nullable integers with no behaviour of its own, split by name into ForMe
 * and FromMe groups. A null value means the value was not set, which stays distinct from zero.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RollUpDocLetter
    {
        public int? NewLettersForMe { get; set; }

        public int? UnHandledLettersForMe { get; set; }

        public int? UnassignedLettersForMe { get; set; }

        public int? UnHandledLettersForMeExpires { get; set; }

        public int? UnHandledLettersForMeReady { get; set; }

        public int? UnHandledLettersFromMe { get; set; }

        public int? UnHandledLettersFromMeExpires { get; set; }

        public int? UnHandledLettersFromMeReady { get; set; }

        public int? UnHandledLettersFromMeDelegate { get; set; }

        public int? UnHandledLettersFromMeInform { get; set; }
    }
}
