/*
 * Records one responsible entry on a process step, with display text, a sub-order value and
 * response limits given in days, in hours or as a time.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessStepXtResponsiblelist
    {
        public Guid Uid { get; set; }
        public Guid StepUid { get; set; }
        public Guid ResponsibleUid { get; set; }
        public string DisplayTxt { get; set; }
        public double? SubOrderFlow { get; set; }
        public int? DaysToRespond { get; set; }
        public DateTime? TimeToRespond { get; set; }
        public int? HoursToRespond { get; set; }
        public bool? IsCurrentlyInWork { get; set; }
        public virtual RatProcessStep StepU { get; set; }

        /// <summary>
        /// The conversion from the view is declared on the entity itself. A null ResponsibleUid or
        /// StepUid becomes Guid.Empty, the other values pass unchanged, and StepU stays unset until
        /// it is loaded or assigned.
        /// </summary>
        public static explicit operator RatProcessStepXtResponsiblelist(RatProcessStepXtResponsiblelistView v)
        {
            return new RatProcessStepXtResponsiblelist
            {
                DaysToRespond = v.DaysToRespond,
                DisplayTxt = v.DisplayTxt,
                HoursToRespond = v.HoursToRespond,
                IsCurrentlyInWork = v.IsCurrentlyInWork,
                ResponsibleUid = v.ResponsibleUid.GetValueOrDefault(),
                StepUid = v.StepUid.GetValueOrDefault(),
                SubOrderFlow = v.SubOrderFlow,
                TimeToRespond = v.TimeToRespond,
                Uid = v.Uid,
            };
        }
    }
}
