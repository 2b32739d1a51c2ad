/*
 * Template step in view form, with the same properties as RatProcessTemplateXtStep plus
 * ResponsibleName. The cast to that entity drops ResponsibleName, so a value set there never
 * reaches the entity.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessTemplateXtStepView
    {
        public Guid Uid { get; set; }

        public Guid? TemplUid { get; set; }

        public string? StepTag { get; set; }

        public int? TypeId { get; set; }

        public bool? IsLastStep { get; set; }

        public double? OrderFlow { get; set; }

        public int? BlockTypeId { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public string? ResponsibleName { get; set; }
        
        public List<RatProcessTemplateXtStepResponsiblelistView>? StepResponsibleList { get; set; }

        public bool? ToRatificationList { get; set; }
    }
}
