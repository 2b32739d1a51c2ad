/*
 * Describes a category of rights with a required name and display order and a nullable CatId.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecRightCat
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public string? Comment { get; set; }
        public int? CatId { get; set; }
        public int ShowOrder { get; set; }
    }
}
