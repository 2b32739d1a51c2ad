/*
 * Same link pair as DocDocumentDocumentLink with every field nullable, plus Docname, Cdocname and
 * Linkname as text beside the ids.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDocumentDocumentLinkView
{
    public int? Id { get; set; }

    public Guid? PdocUid { get; set; }

    public Guid? CdocUid { get; set; }

    public int? LinkTypeId { get; set; }

    public string Docname { get; set; }

    public string Cdocname { get; set; }

    public string Linkname { get; set; }
}
