/*
 * Flat row for a letter: document columns, a second set of version columns prefixed Vers, three
 * action counters, letter fields such as subject, send date, control and preparer users, priority
 * and direction, and an array of domain Guids. Every property is nullable, including Id, so each
 * read has to handle null.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class DocLetterWithDomainsView
{
    public int? Id { get; set; }

    public Guid? Uid { get; set; }

    public int? StateId { get; set; }

    public DateTime? DateCreate { get; set; }

    public string? Comment { get; set; }

    public Guid? AuthorUid { get; set; }

    public string? AuthorName { get; set; }

    public int? ActualVersionId { get; set; }

    public string? Name { get; set; }

    public bool? IsReady { get; set; }

    public int? TypeId { get; set; }

    public int? SubtypeId { get; set; }

    public int? KindId { get; set; }

    public int? RatState { get; set; }

    /// <summary>
    /// The Vers-prefixed properties repeat document-level fields such as Uid, DateCreate, StateId,
    /// Comment and IsReady, so each of these appears twice with separate values.
    /// </summary>
    public int? VersId { get; set; }

    public Guid? VersUid { get; set; }

    public DateTime? VersDateCreate { get; set; }

    public DateTime? VersDateBegin { get; set; }

    public DateTime? VersDateEnd { get; set; }

    public Guid? VersAuthorUid { get; set; }

    public int? VersStateId { get; set; }

    public string? VersComment { get; set; }

    public bool? VersIsReady { get; set; }

    public DateTime? VersDatePublished { get; set; }

    public string? VersPublisherTxt { get; set; }

    public Guid? VersPublisherUid { get; set; }

    /// <summary>
    /// The three counters are long rather than int, and nothing here ties ActionRead or ActionDone
    /// to ActionTotal.
    /// </summary>
    public long? ActionTotal { get; set; }

    public long? ActionRead { get; set; }

    public long? ActionDone { get; set; }

    public string? Subject { get; set; }

    public DateTime? DateSend { get; set; }

    public Guid? ControlUserUid { get; set; }

    public string? ControlUserName { get; set; }

    /// <summary>
    /// NumberPages and NumberSend are strings, so any arithmetic on them needs parsing first.
    /// </summary>
    public string? NumberPages { get; set; }

    public string? NumberSend { get; set; }

    public Guid? PreparerUserUid { get; set; }

    public string? PreparerUserName { get; set; }

    public int? LetterPriority { get; set; }

    public int? LetterDirection { get; set; }

    public string? TempNumberSend { get; set; }

    /// <summary>
    /// Domains holds many Guids in one property; null and an empty array are distinct values and
    /// both can occur.
    /// </summary>
    public Guid[]? Domains { get; set; }
}
