/*
 * Extends ITemplateData with a settable user name and a read-only creation date tagged dd.MM.yyyy
 * HH:mm.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public interface IReportTemplateData : ITemplateData
    {
        [TemplateValue]
        string CurrentUserName { get; set; }

        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        DateTime ReportCreationDate { get; }
    }
}
