/*
 * Pairs a nullable identifier with a nullable count.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class Rollups2
    {
        public int? Id { get; set; }
        public int? Count { get; set; }
    }
}
