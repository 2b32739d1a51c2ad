/*
 * Associates a nullable object Uid and a nullable path with a video Uid.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class Video
    {
        public Guid Uid { get; set; }
        public Guid? ObjUid { get; set; }
        public string? Path { get; set; }
    }
}
