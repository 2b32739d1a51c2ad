/*
 * Joins two obligations by PoblUid and CoblUid with an optional link type.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblObligationObligationLink
{
    public int Id { get; set; }

    public Guid? PoblUid { get; set; }

    public Guid? CoblUid { get; set; }

    public int? LinkTypeId { get; set; }
}
