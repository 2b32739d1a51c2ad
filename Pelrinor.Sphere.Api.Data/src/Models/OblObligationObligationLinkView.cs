/*
 * Repeats the link's fields, all nullable, and adds the name of each obligation and of the link
 * type.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblObligationObligationLinkView
{
    public int? Id { get; set; }

    public Guid? PoblUid { get; set; }

    public Guid? CoblUid { get; set; }

    public int? LinkTypeId { get; set; }

    public string Oblname { get; set; }

    public string Coblname { get; set; }

    public string Linkname { get; set; }
}
