/*
 * Carries nullable letter counters for letters to me and from me, split by expired, ready,
 * delegated and inform states, plus new and unassigned counts.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class Rollups
    {
        public int? Unhandledlettersforme { get; set; }
        public int? Unhandledlettersformeexpires { get; set; }
        public int? Unhandledlettersformeready { get; set; }
        public int? Unhandledlettersfromme { get; set; }
        public int? Unhandledlettersfrommeexpires { get; set; }
        public int? Unhandledlettersfrommeready { get; set; }
        public int? Unhandledlettersfrommedelegate { get; set; }
        public int? Unhandledlettersfrommeinform { get; set; }
        public int? Newlettersforme { get; set; }
        public int? Unassignedlettersforme { get; set; }
    }
}
