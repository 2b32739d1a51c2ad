/*
 * Pairs a user Guid with an object Guid and an object type, with a non-nullable int Id.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class Favourites
{
    public Guid? UserUid { get; set; }

    public Guid? ObjUid { get; set; }

    public int? ObjType { get; set; }

    public int Id { get; set; }
}
