/*
 * Describes an obligation with name, type and subtype, an optional ParentId, an optional document
 * uid, an archive flag and extra properties kept as one string.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblObligation
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Comment { get; set; }

    public Guid Uid { get; set; }

    public bool IsArchive { get; set; }

    public Guid? DocUid { get; set; }

    public string ExtProperties { get; set; }

    public DateTime DateCreate { get; set; }

    public int TypeId { get; set; }

    public int? ParentId { get; set; }

    public int SubtypeId { get; set; }
}
