/*
 * Link between two documents held as PdocUid and CdocUid, with a link type id and the user and
 * time of adding. Swapping the two Guids gives a different link.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocumentDocumentLink
{
    public int Id { get; set; }

    public Guid? PdocUid { get; set; }

    public Guid? CdocUid { get; set; }

    public int? LinkTypeId { get; set; }

    public Guid? UserAddUid { get; set; }

    public DateTime? DateAdd { get; set; }
}
