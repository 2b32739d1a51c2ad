/*
 * One admonition row of the ratification admonitions report, filled by
 * RatificationAdmonitionsReport from a RatProcessAdmonition with its type and state ids already
 * turned into description text.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class RatAdmonitionReport
    {
        [TemplateValue(IsRequired = true)]
        public string AdmonitionAuthor { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public string AdmonitionType { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public string AdmonitionState { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public string AdmonitionText { get; set; } = null!;
        /// <summary>
        /// Not nullable, so a missing add date arrives as default(DateTime) from the builder.
        /// </summary>
        [TemplateValue]
        public DateTime AdmonitionAddDate { get; set; }
        [TemplateValue]
        public string? AdmonitionResolver { get; set; }
        [TemplateValue]
        public string? AdmonitionComment { get; set; }
        [TemplateValue]
        public DateTime? AdmonitionDateResolve { get; set; }
        /// <summary>
        /// RatificationAdmonitionsReport always sets this to an empty string.
        /// </summary>
        [TemplateValue]
        public string? AdmonitionRefusalComment { get; set; }
    }
}
