/*
 * Stores one responsible entry of a template step. It is built from its view type by an explicit
 * cast, which RatProcessTemplateXtStep applies to every entry of its step responsible list.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessTemplateXtStepResponsiblelist
    {
        public Guid Uid { get; set; }

        public Guid? StepTemplUid { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public double? SubOrderFlow { get; set; }

        public int? DaysToRespond { get; set; }

        public DateTime? TimeToRespond { get; set; }

        public int? HoursToRespond { get; set; }

        public bool? IsCurrentlyInWork { get; set; }

        /// <summary>
        /// Copies the eight properties one to one, with no defaults or derived values, so null
        /// values pass through unchanged.
        /// </summary>
        public static explicit operator RatProcessTemplateXtStepResponsiblelist(RatProcessTemplateXtStepResponsiblelistView v)
        {
            return new RatProcessTemplateXtStepResponsiblelist
            {
                DaysToRespond = v.DaysToRespond,
                StepTemplUid = v.StepTemplUid,
                HoursToRespond = v.HoursToRespond,
                IsCurrentlyInWork = v.IsCurrentlyInWork,
                ResponsibleUid = v.ResponsibleUid,
                SubOrderFlow = v.SubOrderFlow,
                TimeToRespond = v.TimeToRespond,
                Uid = v.Uid
            };
        }
    }
}
