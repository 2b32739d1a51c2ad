/*
 * Builds letter searches as EF Core queries over rows that pair a letter version with one of its
 * participants, plus an optional domain, project and tag from the join methods. A query starts at
 * LettersRepository.CreateLettersQuery. The *Search extension methods are then chained onto it,
 * and each adds a Where only when its argument is set. Execute reduces the rows to distinct
 * document ids in descending order, with optional paging, and GetActualVersionsForLetters loads
 * only the actual version of each id. Nothing reaches the database until a ToArrayAsync,
 * CountAsync or LazyLoadAsync call at the end.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

/// <summary>
/// Роли участников письма (DocLetterParticipant.RoleTypeId); флаги, так что маска SenderReceiver
/// покрывает отправителя и получателя
/// </summary>
[Flags]
public enum ParticipantRoleType
{
    Sender = 1,
    Receiver = 2,
    /// <summary>
    /// Reciever and Recipient are aliases that hold the same value 2 as Receiver, so all three
    /// compare equal.
    /// </summary>
    Reciever = Receiver,
    Recipient = Receiver,
    Approver = 4,
    BSOSender = 8,
    /// <summary>
    /// Value 3, a mask of both bits; ParticipantSearch compares RoleTypeId with the role by
    /// equality, so this value matches only rows stored as 3.
    /// </summary>
    SenderReceiver = Sender | Receiver
}

/// <summary>
/// Направления писем в фильтре (DocLetterFilter.Direction) - набор флагов LetterTypeEnum
/// </summary>
public static class DocLetterDirection
{
    public const int Incoming = (int)LetterTypeEnum.Incoming;
    public const int Outgoing = (int)LetterTypeEnum.Outgoing;
    public const int Memorandum = (int)LetterTypeEnum.Memorandum;
    /// <summary>
    /// Отправляемые письма: у них ищут и отправителя, и получателя
    /// </summary>
    public const int Forward = Outgoing;
    /// <summary>
    /// DirectionSearch keeps a letter when any bit is shared, so this mask matches letters that are
    /// incoming, outgoing or both.
    /// </summary>
    public const int IncomingOutgoing = Incoming | Outgoing;
}

/// <summary>
/// Виды контроля поручения (DocDocumentVersionAction.ControlTypeId)
/// </summary>
public enum ControlTypes
{
    None = 0,
    ControlExecution = 1
}

/// <summary>
/// Строка выборки писем: версия письма, один из её участников и то, что к ней присоединили
/// (область, проект, метка)
/// </summary>
public class LetterFilterItem
{
    public DocLetterView docLetter { get; set; }
    /// <summary>
    /// Null for a letter with no participants, because CreateLettersQuery left-joins them;
    /// conditions on participant fields then compare against NULL in SQL and drop that row.
    /// </summary>
    public DocLetterParticipant participant { get; set; }
    /// <summary>
    /// Set only by DomainsJoin; a letter in several domains yields one row per domain.
    /// </summary>
    public Guid? domainUid { get; set; }
    public DocDocumentProject project { get; set; }
    public AppObjectTag tag { get; set; }
}

/// <summary>
/// Построение выборок писем: условия фильтра, идентификаторы писем страницы и их актуальные версии
/// </summary>
public static class FilterBuilder
{
    /// <summary>
    /// Идентификаторы писем (документов) выборки, по убыванию, со страницей limit/offset (0 - все)
    /// </summary>
    public static IQueryable<int?> Execute(this IQueryable<DocLetterView> query, int limit = 0, int offset = 0)
    {
        // Distinct is needed because a letter appears once per participant, project or tag row: a
        // letter with three participants gives three rows but one id. With limit 0, offset is
        // ignored; limit 20 and offset 40 return the 41st to 60th ids.
        var ids = query.Select(x => x.Id).Distinct().OrderByDescending(x => x);
        if (limit <= 0) return ids;
        return offset > 0 ? ids.Skip(offset).Take(limit) : ids.Take(limit);
    }

    public static IQueryable<int?> Execute(this IQueryable<LetterFilterItem> query, int limit = 0, int offset = 0) =>
        query.Select(x => x.docLetter).Execute(limit, offset);

    /// <summary>
    /// Актуальные версии писем с указанными идентификаторами
    /// </summary>
    public static async Task<IEnumerable<DocLetterView>> GetActualVersionsForLetters(this IQueryable<DocLetterView> view,
        IQueryable<int?> ids, CancellationToken ct) =>
        await ActualVersions(view, ids).OrderByDescending(x => x.Id).ToArrayAsync(ct);

    /// <summary>
    /// Актуальные версии писем с указанными идентификаторами, с фильтрами, сортировкой и страницей args
    /// </summary>
    public static async Task<IEnumerable<DocLetterView>> GetActualVersionsForLetters(this IQueryable<DocLetterView> view,
        IQueryable<int?> ids, LazyLoadArgs args, CancellationToken ct) =>
        args is null ? await view.GetActualVersionsForLetters(ids, ct) : await ActualVersions(view, ids).LazyLoadAsync(args, ct);

    public static async Task<int?> GetActualVersionsForLettersCount(this IQueryable<DocLetterView> view,
        IQueryable<int?> ids, CancellationToken ct) =>
        await ActualVersions(view, ids).CountAsync(ct);

    /// <summary>
    /// ids stays an IQueryable, so Contains becomes an SQL subquery and the whole read is one round
    /// trip. The VersId == ActualVersionId test keeps one row per document: for document 7 with
    /// versions 11 and 12, where ActualVersionId is 12, only version 12 remains.
    /// </summary>
    private static IQueryable<DocLetterView> ActualVersions(IQueryable<DocLetterView> view, IQueryable<int?> ids) =>
        view.AsNoTracking().Where(x => ids.Contains(x.Id) && x.VersId == x.ActualVersionId);

    /// <summary>
    /// Области письма (по Uid документа); письма без области выпадают
    /// </summary>
    public static IQueryable<LetterFilterItem> DomainsJoin(this IQueryable<LetterFilterItem> query, IQueryable<AppObjectDomain> domains) =>
        query.Join(domains, x => x.docLetter.Uid, d => d.ObjectUid, (x, d) => new LetterFilterItem
        {
            docLetter = x.docLetter, participant = x.participant, domainUid = d.DomainUid, project = x.project, tag = x.tag
        });

    /// <summary>
    /// Left join, so letters without a project are kept with a null project; a letter with two
    /// projects yields two rows. ProjectSearch depends on this join being applied first.
    /// </summary>
    public static IQueryable<LetterFilterItem> ProjectsJoin(this IQueryable<LetterFilterItem> query, IQueryable<DocDocumentProject> projects) =>
        from x in query
        join p in projects on x.docLetter.Uid equals p.DocUid into ps
        from project in ps.DefaultIfEmpty()
        select new LetterFilterItem { docLetter = x.docLetter, participant = x.participant, domainUid = x.domainUid, project = project, tag = x.tag };

    /// <summary>
    /// Left join with the same row multiplication as ProjectsJoin; TagsSearch reads the tag set
    /// here.
    /// </summary>
    public static IQueryable<LetterFilterItem> TagsJoin(this IQueryable<LetterFilterItem> query, IQueryable<AppObjectTag> tags) =>
        from x in query
        join t in tags on x.docLetter.Uid equals t.ObjUid into ts
        from tag in ts.DefaultIfEmpty()
        select new LetterFilterItem { docLetter = x.docLetter, participant = x.participant, domainUid = x.domainUid, project = x.project, tag = tag };

    /// <summary>
    /// Действующие (true) или недействующие (false) версии: срок действия не истёк
    /// </summary>
    public static IQueryable<LetterFilterItem> ActivitySearch(this IQueryable<LetterFilterItem> query, bool? isActive)
    {
        if (isActive is null) return query;
        // Evaluated once on the server's local clock. A VersDateEnd equal to today still counts as
        // active, and the inactive branch takes only end dates strictly before today.
        var today = DateTime.Today;
        return isActive.Value
            ? query.Where(x => x.docLetter.VersDateEnd == null || x.docLetter.VersDateEnd >= today)
            : query.Where(x => x.docLetter.VersDateEnd != null && x.docLetter.VersDateEnd < today);
    }

    public static IQueryable<LetterFilterItem> TypesSearch(this IQueryable<LetterFilterItem> query, List<int> types, List<int> subtypes, List<int> kinds)
    {
        // A null TypeId is compared as 0, so a 0 in the list matches letters with no type; the
        // same holds for subtypes and kinds.
        if (types?.Count > 0) query = query.Where(x => types.Contains(x.docLetter.TypeId ?? 0));
        if (subtypes?.Count > 0) query = query.Where(x => subtypes.Contains(x.docLetter.SubtypeId ?? 0));
        if (kinds?.Count > 0) query = query.Where(x => kinds.Contains(x.docLetter.KindId ?? 0));
        return query;
    }

    public static IQueryable<LetterFilterItem> ProjectSearch(this IQueryable<LetterFilterItem> query, Guid project) =>
        project == Guid.Empty ? query : query.Where(x => x.project.ProUid == project);

    /// <summary>
    /// Направления письма (флаги DocLetterDirection, 0 - все); с поручениями - только письма, у которых
    /// они есть, с распоряжениями - только письма с неисполненными поручениями
    /// </summary>
    public static IQueryable<LetterFilterItem> DirectionSearch(this IQueryable<LetterFilterItem> query, int direction, bool searchOrders, bool searchDirectives)
    {
        // Bitwise test: with direction Incoming | Outgoing, a letter having either bit passes.
        if (direction != 0) query = query.Where(x => (x.docLetter.LetterDirection & direction) != 0);
        if (searchOrders) query = query.Where(x => x.docLetter.ActionTotal > 0);
        // Combined with searchOrders, this keeps letters that have actions and at least one action
        // not yet done.
        if (searchDirectives) query = query.Where(x => x.docLetter.ActionDone < x.docLetter.ActionTotal);
        return query;
    }

    /// <summary>
    /// Период по дате письма (по умолчанию - дата отправки, без неё - дата создания); дни границ входят
    /// </summary>
    public static IQueryable<LetterFilterItem> DateSearch(this IQueryable<LetterFilterItem> query, int direction, Period periodDates,
        Expression<Func<LetterFilterItem, DateTime?>> dateSelector = null)
    {
        // Without a selector, the send date is used, and the creation date when no send date
        // exists.
        dateSelector ??= x => x.docLetter.DateSend ?? x.docLetter.DateCreate;
        // The selector's body and parameter are reused in the new lambdas, so the comparison stays
        // translatable to SQL. The constants are typed DateTime? because
        // Expression.GreaterThanOrEqual requires both operands to have the same type.
        var date = dateSelector.Body;
        var parameter = dateSelector.Parameters[0];
        if (periodDates.Start is { } start)
        {
            // Truncating to the date includes the whole start day.
            var from = Expression.Constant((DateTime?)start.Date, typeof(DateTime?));
            query = query.Where(Expression.Lambda<Func<LetterFilterItem, bool>>(Expression.GreaterThanOrEqual(date, from), parameter));
        }
        if (periodDates.End is { } end)
        {
            // The end bound is exclusive at midnight of the following day, so an End at any time
            // on day D still includes every moment of D.
            var to = Expression.Constant((DateTime?)end.Date.AddDays(1), typeof(DateTime?));
            query = query.Where(Expression.Lambda<Func<LetterFilterItem, bool>>(Expression.LessThan(date, to), parameter));
        }
        return query;
    }

    public static IQueryable<LetterFilterItem> PartnerSearch(this IQueryable<LetterFilterItem> query, Guid? partner) =>
        partner is null || partner == Guid.Empty ? query : query.Where(x => x.participant.OrgUid == partner);

    public static IQueryable<LetterFilterItem> PreparerSearch(this IQueryable<LetterFilterItem> query, Guid? preparer, string letterPreparer)
    {
        if (preparer is not null && preparer != Guid.Empty) query = query.Where(x => x.docLetter.PreparerUserUid == preparer);
        if (!string.IsNullOrWhiteSpace(letterPreparer))
            query = query.Where(x => EF.Functions.ILike(x.docLetter.PreparerUserName, "%" + letterPreparer.Trim() + "%"));
        return query;
    }

    public static IQueryable<LetterFilterItem> AuthorSearch(this IQueryable<LetterFilterItem> query, Guid? author) =>
        author is null || author == Guid.Empty ? query : query.Where(x => x.docLetter.AuthorUid == author);

    /// <summary>
    /// Номер отправки (постоянный или временный): точно или по вхождению
    /// </summary>
    public static IQueryable<LetterFilterItem> NumberSearch(this IQueryable<LetterFilterItem> query, string number, bool isExactly)
    {
        if (string.IsNullOrWhiteSpace(number)) return query;
        number = number.Trim();
        return isExactly
            ? query.Where(x => x.docLetter.NumberSend == number || x.docLetter.TempNumberSend == number)
            : query.Where(x => EF.Functions.ILike(x.docLetter.NumberSend, "%" + number + "%")
                               || EF.Functions.ILike(x.docLetter.TempNumberSend, "%" + number + "%"));
    }

    public static IQueryable<LetterFilterItem> BSOSearch(this IQueryable<LetterFilterItem> query, string bsoNum, bool isExactly)
    {
        if (string.IsNullOrWhiteSpace(bsoNum)) return query;
        bsoNum = bsoNum.Trim();
        return isExactly
            ? query.Where(x => x.participant.BsoNum == bsoNum)
            : query.Where(x => EF.Functions.ILike(x.participant.BsoNum, "%" + bsoNum + "%"));
    }

    /// <summary>
    /// Текст в наименовании, теме или комментариях письма
    /// </summary>
    public static IQueryable<LetterFilterItem> TextSearch(this IQueryable<LetterFilterItem> query, string text, bool isExactly)
    {
        if (string.IsNullOrWhiteSpace(text)) return query;
        if (isExactly)
            return query.Where(x => x.docLetter.Name == text || x.docLetter.Subject == text
                                    || x.docLetter.Comment == text || x.docLetter.VersComment == text);
        var pattern = "%" + text.Trim() + "%";
        return query.Where(x => EF.Functions.ILike(x.docLetter.Name, pattern) || EF.Functions.ILike(x.docLetter.Subject, pattern)
                                || EF.Functions.ILike(x.docLetter.Comment, pattern) || EF.Functions.ILike(x.docLetter.VersComment, pattern));
    }

    public static IQueryable<LetterFilterItem> TagsSearch(this IQueryable<LetterFilterItem> query, List<AppListTag> tags)
    {
        if (tags is null || tags.Count == 0) return query;
        // The uids are copied into an array so EF can translate Contains into an SQL IN list.
        // TagsJoin must have run first, and untagged letters have a null tag that never matches.
        var tagUids = tags.Select(x => x.Uid).ToArray();
        return query.Where(x => tagUids.Contains(x.tag.TagUid));
    }

    /// <summary>
    /// Письма, у которых есть участник этой роли из указанной организации (подразделения) и (или)
    /// указанный сотрудник; без организации и сотрудника выборка не меняется
    /// </summary>
    public static IQueryable<LetterFilterItem> ParticipantSearch(this IQueryable<LetterFilterItem> query, ParticipantRoleType role,
        Guid? orgUnitUid, Guid? personUid, sphereContext context)
    {
        // Guid.Empty is treated as not given, the same as null.
        if (orgUnitUid == Guid.Empty) orgUnitUid = null;
        if (personUid == Guid.Empty) personUid = null;
        if (orgUnitUid is null && personUid is null) return query;
        // A correlated EXISTS over all participants of the version, independent of the row's own
        // participant, so any row of a qualifying letter passes. The org or unit uid matches
        // either OrgUid or UnitUid, and the role must be equal.
        return query.Where(x => context.DocLetterParticipant.Any(p => p.LetterUid == x.docLetter.VersUid
                                                                       && p.RoleTypeId == (int)role
                                                                       && (orgUnitUid == null || p.OrgUid == orgUnitUid || p.UnitUid == orgUnitUid)
                                                                       && (personUid == null || p.EmployeeUid == personUid)));
    }
}

public partial class LettersRepository
{
    /// <summary>
    /// Выборка версий писем с их участниками (письмо без участников - одной строкой)
    /// </summary>
    private IQueryable<LetterFilterItem> CreateLettersQuery() => CreateLettersQuery(_sphereContext.DocLetterView.AsNoTracking());

    /// <summary>
    /// То же, с фильтрами ленивой подгрузки по полям письма
    /// </summary>
    private IQueryable<LetterFilterItem> CreateLettersQueryLazy(LazyLoadArgs args) =>
        CreateLettersQuery(_sphereContext.DocLetterView.AsNoTracking().LazyFilter(args?.Filters));

    /// <summary>
    /// VersUid is a nullable Guid, so LetterUid is cast to Guid? to make the join keys match. A
    /// letter with N participants gives N rows, and one with none gives a single row with a null
    /// participant.
    /// </summary>
    private IQueryable<LetterFilterItem> CreateLettersQuery(IQueryable<DocLetterView> letters) =>
        from docLetter in letters
        join p in _sphereContext.DocLetterParticipant.AsNoTracking() on docLetter.VersUid equals (Guid?)p.LetterUid into ps
        from participant in ps.DefaultIfEmpty()
        select new LetterFilterItem { docLetter = docLetter, participant = participant };

    /// <summary>
    /// Версии писем, подходящие под условия фильтра
    /// </summary>
    private IQueryable<DocLetterView> ApplyFilterForLetterVersions(IQueryable<DocLetterView> letters, DocLetterFilter filter)
    {
        // The steps narrow the same row set in turn, and the projection to VersId stays an
        // unexecuted subquery.
        var versIds = CreateLettersQuery(letters)
            .ActivitySearch(filter.IsActive)
            .TypesSearch(filter.Types, filter.Subtypes, filter.Kindes)
            .DirectionSearch(filter.Direction, filter.SearchOrders, filter.SearchDirectives)
            .DateSearch(filter.Direction, filter.PeriodDates)
            .PartnerSearch(filter.Partner)
            .PreparerSearch(filter.Preparer, filter.LetterPreparer)
            .AuthorSearch(filter.AuthorPersonUid)
            .NumberSearch(filter.LetterNum, filter.IsExactly)
            .BSOSearch(filter.BSONum, filter.IsExactly)
            .TextSearch(filter.FindText, filter.IsExactly)
            .Select(x => x.docLetter.VersId);
        // Returning the letter views rather than the joined rows removes the per-participant
        // duplicates, and the query is still not executed.
        return letters.Where(x => versIds.Contains(x.VersId));
    }
}
