/*
 * Pairs a user Guid with an object Guid; both are nullable and no key property is declared.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class FavouriteDocs
{
    public Guid? UserUid { get; set; }

    public Guid? ObjUid { get; set; }
}
