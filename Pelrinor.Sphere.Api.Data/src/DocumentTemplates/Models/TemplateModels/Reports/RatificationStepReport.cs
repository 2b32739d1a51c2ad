/*
 * One approval step row of the ratification steps report: who handled the step, its result and
 * comment, when it arrived and was resolved, and which document version it concerned.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class RatificationStepReport
    {
        [TemplateValue(IsRequired = true)]
        public string StepResponsibleName { get; set; } = null!;

        [TemplateValue(IsRequired = true)]
        public string StepResult { get; set; } = null!;

        [TemplateValue]
        public string? StepComment { get; set; } = null!;

        /// <summary>
        /// The dd.MM.yyyy format prints only the day, so the time part of these dates is not shown.
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy")]
        public DateTime StepRecivedDate { get; set; }

        [TemplateValue(Format = "dd.MM.yyyy")]
        public DateTime? StepResolutionDate { get; set; }

        [TemplateValue]
        public int? VersionNumber { get; set; }

        [TemplateValue(Format = "dd.MM.yyyy")]
        public DateTime? VersionDate { get; set; }

        [TemplateValue]
        public string? StepName { get; set; }

    }
}
