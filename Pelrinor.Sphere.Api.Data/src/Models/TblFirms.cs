/*
 * Describes a firm with fifty-five members: identity and code, names, registration and classifier
 * codes, addresses and contacts, descriptive text fields, integer flags and counters, and check
 * and creation dates. Among the strings only Code and Name are required; every other text field is
 * nullable, while the integer and date fields are not.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class TblFirms
    {
        public int Id { get; set; }
        /// <summary>
        /// Code and Name use null!, which only silences the compiler; a new instance still holds
        /// null here until they are set.
        /// </summary>
        public string Code { get; set; } = null!;
        public int Category { get; set; }
        public string Name { get; set; } = null!;
        public string? Fname { get; set; }
        public int Prcon { get; set; }
        /// <summary>
        /// Registration numbers such as Inn, Kpp, Okpo and Ogrn are strings, so leading zeros are
        /// kept.
        /// </summary>
        public string? Inn { get; set; }
        public string? Kpp { get; set; }
        public string? Uadress { get; set; }
        public string? Fadress { get; set; }
        public string? Email { get; set; }
        public string? Www { get; set; }
        public string? Disloc { get; set; }
        public string? Military { get; set; }
        public string? Typec { get; set; }
        public string? Gosreg { get; set; }
        public string? Private { get; set; }
        public string? Object { get; set; }
        public string? Licwork { get; set; }
        public string? Licsecret { get; set; }
        public int Predop { get; set; }
        public string? Road { get; set; }
        public string? Kontacts { get; set; }
        public string? About { get; set; }
        public string? Mbuh { get; set; }
        public string? Tel { get; set; }
        public string? Fax { get; set; }
        public string? Comment { get; set; }
        /// <summary>
        /// DateChecked and DateCreated cannot be null; left unset they hold DateTime's default
        /// value.
        /// </summary>
        public DateTime DateChecked { get; set; }
        public int State { get; set; }
        public string? Afilir { get; set; }
        public string? Vidd { get; set; }
        public string? Gendir { get; set; }
        public string? Activs { get; set; }
        public string? Kapital { get; set; }
        public string? Regist { get; set; }
        public string? Sudi { get; set; }
        public string? Okpo { get; set; }
        public string? Ogrn { get; set; }
        public string? Okved { get; set; }
        public int Formorg { get; set; }
        public string? Okopf { get; set; }
        public string? Opf { get; set; }
        public int Number { get; set; }
        public string? Prirazm { get; set; }
        public string? Codcountry { get; set; }
        public int Zamech { get; set; }
        public string? VoenPred { get; set; }
        public int Nerez { get; set; }
        public int Author { get; set; }
        public DateTime DateCreated { get; set; }
        public string? City { get; set; }
        public int Priznak { get; set; }
        /// <summary>
        /// IdParent is a plain int, so it cannot be null; left unset it holds 0.
        /// </summary>
        public int IdParent { get; set; }
        public int NotPay { get; set; }
    }
}
