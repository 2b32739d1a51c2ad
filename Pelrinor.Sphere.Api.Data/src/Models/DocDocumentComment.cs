/*
 * Comment entry tied to a document only by the nullable DocUid, with a save time and an author
 * Guid, and no navigation property.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocumentComment
{
    public int Id { get; set; }

    public string Name { get; set; }

    public Guid? DocUid { get; set; }

    public DateTime? DateSaved { get; set; }

    public Guid? AuthorUid { get; set; }
}
