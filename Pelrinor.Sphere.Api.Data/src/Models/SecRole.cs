/*
 * Describes a role with integer Id and Guid Uid, name, comment, optional category Uid, alias and
 * an AcceptMsg integer.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecRole
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public string? Comment { get; set; }
        public Guid Uid { get; set; }
        public int AcceptMsg { get; set; }
        public Guid? CatUid { get; set; }
        public string? Alias { get; set; }
    }
}
