/*
 * Report of numerators marked for unload, carrying the requesting user's name and one
 * NumerationReport row for each selected numerator.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class NumerationUnloadReport : IReportTemplateData
    {
        [TemplateValue(IsRequired = true)]
        public string CurrentUserName { get; set; } = null!;
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime ReportCreationDate => DateTime.Now;

        [TemplateValue(IsRequired = true)]
        public IEnumerable<NumerationReport> Numerators { get; set; } = null!;

        /// <summary>
        /// Leaves Numerators and CurrentUserName null until set by the caller.
        /// </summary>
        public NumerationUnloadReport()
        {

        }

        public NumerationUnloadReport(IEnumerable<DocNumeration> numerators, string currentUser)
        {
            CurrentUserName = currentUser;
            // Only templates flagged IsUnload are kept, sorted by counter id and then by name;
            // ToArray runs the casts once at construction.
            var templaytes = numerators.Where(x => x.Template.IsUnload).OrderBy(x => x.Template.CounterId).ThenBy(x=> x.Template.TemplateName)
                .Select(x => (NumerationReport)x).ToArray();

            Numerators = templaytes;
        }
    }
}
