/*
 * Header values and step rows of a ratification steps report: process name, file title,
 * counteragent, numbers, dates, contract details, the responsible list, ids and a Steps collection
 * of RatificationStepReport rows. There is no constructor here, so whoever creates the report must
 * set every value; required strings and Steps start as null.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class RatificationStepsReport : IReportTemplateData
    {
        [TemplateValue(IsRequired = true)]
        public string ProcessName { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public string FileName { get; set; } = null!;
        [TemplateValue(IsRequired = false)]
        public string? AutorName { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? Counteragent { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ConcernId { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? Number { get; set; }
        /// <summary>
        /// Unlike the admonitions report, these dates carry a day-only format.
        /// </summary>
        [TemplateValue(IsRequired = false, Format = "dd.MM.yyyy")]
        public DateTime AddDate { get; set; }
        [TemplateValue(IsRequired = false, Format = "dd.MM.yyyy")]
        public DateTime EndDate { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ContractPrice { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ContractDate { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? OneCNumber { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? OrderNumber { get; set; }
        [TemplateValue(IsRequired = true)]
        public string ResponsibleList { get; set; } = null!;
        /// <summary>
        /// ProcId and DocId are plain ints, so an unset id stays 0 despite being marked required.
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public int ProcId { get; set; }
        [TemplateValue(IsRequired = true)]
        public int DocId { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ContractRegulationParagraph { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ContractConcernNumber { get; set; }
        [TemplateValue(IsRequired = true)]
        public string CurrentUserName { get; set; } = null!;
        /// <summary>
        /// Computed on each read, giving the time of reading rather than of creation.
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime ReportCreationDate => DateTime.Now;

        /// <summary>
        /// Starts as null and must be assigned before the report is used.
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public IEnumerable<RatificationStepReport> Steps { get; set; } = null!;
    }
}
