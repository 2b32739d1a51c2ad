/*
 * Holds one responsible entry of a process step in view form. It is built from the
 * RatProcessStepXtResponsiblelist entity by an explicit cast, which RatProcStepView applies to
 * each entry of its responsible list.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessStepXtResponsiblelistView
    {
        public Guid Uid { get; set; }

        public Guid? StepUid { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public string? DisplayTxt { get; set; }

        public double? SubOrderFlow { get; set; }

        public int? DaysToRespond { get; set; }

        public DateTime? TimeToRespond { get; set; }

        public int? HoursToRespond { get; set; }

        public bool? IsCurrentlyInWork { get; set; }

        /// <summary>
        /// Copies all nine properties one to one, with no defaults or derived values, so nulls on
        /// the entity stay null here.
        /// </summary>
        public static explicit operator RatProcessStepXtResponsiblelistView(RatProcessStepXtResponsiblelist x)
        {
            return new RatProcessStepXtResponsiblelistView
            {
                DaysToRespond = x.DaysToRespond,
                DisplayTxt = x.DisplayTxt,
                HoursToRespond = x.HoursToRespond,
                IsCurrentlyInWork = x.IsCurrentlyInWork,
                ResponsibleUid = x.ResponsibleUid,
                StepUid = x.StepUid,
                SubOrderFlow = x.SubOrderFlow,
                TimeToRespond = x.TimeToRespond,
                Uid = x.Uid
            };
        }
    }
}
