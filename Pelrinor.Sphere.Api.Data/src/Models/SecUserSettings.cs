/*
 * Stores a user's settings entry of a given properties type, optionally tied to an object Uid,
 * with values held as text in ExtProperties.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecUserSettings
    {
        public int Id { get; set; }
        public Guid UserUid { get; set; }
        public int PropertiesTypeId { get; set; }
        public string ExtProperties { get; set; } = null!;
        public Guid? ObjectUid { get; set; }
    }
}
