/*
 * Flattens a PMO view row and two caller-supplied values into the fields of a referral document.
 * The constructor copies the employee's name, birth date, sex, department and job title, adds the
 * responsible person and index number, stamps today's date and joins the factor codes into one
 * string. Every property is marked as a template value, and the two dates carry a dd.MM.yyyy
 * format.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.PmoPso
{
    public class PmoReferralTemplate : ITemplateData
    {
        [TemplateValue]
        public string? IndexNumber { get; set; }

        [TemplateValue]
        public string? UserFirstName { get; set; }

        [TemplateValue]
        public string? UserLastName { get; set; }

        [TemplateValue]
        public string? UserMiddleName { get; set; }

        [TemplateValue(Format = "dd.MM.yyyy")]
        public DateOnly UserDateOfBirth { get; set; }

        [TemplateValue]
        public bool? UserIsMale { get; set; }

        [TemplateValue]
        public string? DepartmentCode { get; set; }

        [TemplateValue]
        public string? ResponsibleName { get; set; }

        [TemplateValue(Format = "dd.MM.yyyy")]
        public DateOnly PrintDate { get; set; }

        [TemplateValue]
        public string? WorkplaceJobTitle { get; set; }

        [TemplateValue]
        public string Factors { get; set; } = "";

        /// <summary>
        /// The null-forgiving operators mean the PMO view must supply birth date and factors; a null
        /// birth date throws InvalidOperationException and a null factor list throws
        /// ArgumentNullException. A sex that 1C did not send stays empty.
        /// </summary>
        public PmoReferralTemplate(LpPmoView pmo, string responsibleName, string indexNumber)
        {
            IndexNumber = indexNumber;
            UserFirstName = pmo.UserFirstName!;
            UserLastName = pmo.UserLastName!;
            UserMiddleName = pmo.UserMiddleName!;
            UserDateOfBirth = pmo.UserDateOfBirth!.Value;
            UserIsMale = pmo.UserIsMale;
            ResponsibleName = responsibleName;
            // Uses the server's local clock, so the printed date follows the machine's time zone
            // rather than the employee's.
            PrintDate = DateOnly.FromDateTime(DateTime.Now);
            DepartmentCode = pmo.DepartmentCode!;
            WorkplaceJobTitle = pmo.WorkplaceJobTitle!;
            // Factors still holds its empty initializer here, so the separator test adds nothing
            // and the result is just the joined codes; codes A and B give "A, B", and an empty
            // list gives "".
            Factors = this.Factors + (string.IsNullOrWhiteSpace(this.Factors) ? "" : ", ") + string.Join(", ", pmo.Factor!.Select(x => x.Code));
        }
    }
}
