/*
 * Stores one step of a process template and is built from RatProcessTemplateXtStepView by an
 * explicit cast. Each step responsible is converted in turn through the
 * RatProcessTemplateXtStepResponsiblelist cast.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessTemplateXtStep
    {
        public Guid Uid { get; set; }

        public Guid? TemplUid { get; set; }

        public string? StepTag { get; set; }

        public int? TypeId { get; set; }

        public bool? IsLastStep { get; set; }

        public double? OrderFlow { get; set; }

        public int? BlockTypeId { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public List<RatProcessTemplateXtStepResponsiblelist>? StepResponsibleList { get; set; }

        public bool? ToRatificationList { get; set; }

        /// <summary>
        /// ResponsibleName from the view has no place here and is dropped. A null
        /// StepResponsibleList stays null, while a non-null one gives a new list, so the entity
        /// never shares the view's list object.
        /// </summary>
        public static explicit operator RatProcessTemplateXtStep(RatProcessTemplateXtStepView v)
        {
            var step = new RatProcessTemplateXtStep
            {
                StepResponsibleList = v.StepResponsibleList?.Select(s => (RatProcessTemplateXtStepResponsiblelist)s)
                                                            .ToList(),
                BlockTypeId = v.BlockTypeId,
                IsLastStep = v.IsLastStep,
                OrderFlow = v.OrderFlow,
                ResponsibleUid = v.ResponsibleUid,
                StepTag = v.StepTag,
                TemplUid = v.TemplUid,
                ToRatificationList = v.ToRatificationList,
                TypeId = v.TypeId,
                Uid = v.Uid
            };

            return step;
        }
    }
}
