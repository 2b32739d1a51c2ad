/*
 * Flat shape with only nullable fields, linked to a document by DocumentId, holding dates, state,
 * publishing details, sending data (organisation, unit, employee, numbers) and preparer details.
 * It has no navigation properties, so related records are reached only through the raw ids and
 * Guids it carries.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocActionTempView
{
    public string SentNumber { get; set; }

    /// <summary>
    /// Id and Uid are both nullable, so nothing here marks a required key, and either may be
    /// absent.
    /// </summary>
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public int? DocumentId { get; set; }

    public DateTime? DateCreate { get; set; }

    public DateTime? DateBegin { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? StateId { get; set; }

    public string Comment { get; set; }

    public bool? IsReady { get; set; }

    public string ExtProperties { get; set; }

    public DateTime? DatePublished { get; set; }

    public Guid? AuthorUid { get; set; }

    public string PublisherTxt { get; set; }

    public Guid? PublisherUid { get; set; }

    public int? LetterDirection { get; set; }

    public DateTime? DateSend { get; set; }

    public Guid? SenderOrganizationUid { get; set; }

    public string NumberSend { get; set; }

    /// <summary>
    /// TempNumberSend is a separate string from NumberSend and SentNumber, and nothing in this
    /// class derives one from another.
    /// </summary>
    public string TempNumberSend { get; set; }

    public string SenderEmployee { get; set; }

    public Guid? SenderUnitUid { get; set; }

    public Guid? SenderEmployeeUid { get; set; }

    public string Preparer { get; set; }

    public string PreparerName { get; set; }

    public Guid? PreparerUid { get; set; }

    /// <summary>
    /// Typed int? rather than bool, so a caller testing it must decide how to treat null apart from
    /// any number.
    /// </summary>
    public int? HasRat { get; set; }
}
