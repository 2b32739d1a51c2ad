/*
 * Holds only an Id; no other error data is mapped here.
 */
#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

public class MonError
{
    public int Id { get; set; }
}
