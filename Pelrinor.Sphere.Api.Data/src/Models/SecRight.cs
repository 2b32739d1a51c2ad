/*
 * Describes a numbered right in a category, with name, description, display order and critical
 * flag.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecRight
    {
        public int CatId { get; set; }
        public int NRule { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public int? ShowOrder { get; set; }
        public bool? IsCritical { get; set; }
    }
}
