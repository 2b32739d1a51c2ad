/*
 * Collects task search criteria on top of the lazy-loading arguments, and keeps a computed date
 * range in step with the chosen period.
 */
using System;
using Pelrinor.Sphere.Api.Data.Extensions;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ProTaskFilter : LazyLoadArgs
    {
        private FilterPeriod _periodVal;

        public bool? IsDone { get; set; }
        public int Type { get; set; }
        public int State { get; set; }
        public int Status { get; set; }
        public int Progress { get; set; }
        public int? ProjectId { get; set; }
        public Guid? InitiatorUid { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public string FindText { get; set; }
        public FilterPeriod Period
        {
            get { return _periodVal; }
            // PeriodDates is rebuilt on every set, replacing any value assigned to it directly.
            // Assigning PeriodDates alone does not change Period, so the two can disagree. Until
            // Period is first set, PeriodDates keeps its default.
            set
            {
                PeriodDates = new Period(value);
                _periodVal = value;
            }
        }
        public Period PeriodDates { get; set; }
    }
}
