/*
 * One numerator row of the numeration unload report, built from a DocNumeration by an explicit
 * cast.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class NumerationReport
    {
        [TemplateValue(IsRequired = true)]
        public string TemplateName { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public int CounterId { get; set; }
        [TemplateValue(IsRequired = true)]
        public string PreviewNextNum { get; set; } = null!;

        /// <summary>
        /// The cast reads docNumeration.Template, so a null Template throws NullReferenceException;
        /// the preview joins the template prefix with the result of GetNextDocCounter for the
        /// current counter.
        /// </summary>
        public static explicit operator NumerationReport(DocNumeration docNumeration)
        {
            return new NumerationReport
            {
                CounterId = docNumeration.Template.CounterId,
                TemplateName = docNumeration.Template.TemplateName,
                PreviewNextNum = docNumeration.Template.Prefix + DocNumeration.GetNextDocCounter(docNumeration.Counter),
            };
        }
    }
}
