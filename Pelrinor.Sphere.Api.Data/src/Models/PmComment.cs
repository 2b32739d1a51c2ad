/*
 * Holds a comment text with its author, save time, type and the uid of its parent.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmComment
{
    public int Id { get; set; }

    public Guid? ParentUid { get; set; }

    public string Name { get; set; }

    public DateTime? DateSaved { get; set; }

    public Guid? AuthorUid { get; set; }

    public int? TypeId { get; set; }
}
