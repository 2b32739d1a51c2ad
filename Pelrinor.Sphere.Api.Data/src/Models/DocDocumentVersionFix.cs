/*
 * Holds a JSON text column and a nullable Id, and nothing else.
 */
#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersionFix
    {
        public string Json { get; set; }
        public int? Id { get; set; }
    }
}
