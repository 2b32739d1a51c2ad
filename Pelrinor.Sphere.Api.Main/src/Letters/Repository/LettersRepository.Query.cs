/*
 * Reads letter records through an Entity Framework Core context, either listing them or counting
 * them. Listing builds the eager-loaded query from QueryView, narrows it with ApplyFilter, passes
 * it through WithAccess and then loads the results. Counting takes two database round trips.
 * CountAsync first collects the document ids that a user receives, and FilterCountAsync then
 * limits letters to those ids, applies the optional approval split and the same filter, and counts
 * in the database. Both paths use the one injected context, and EF Core contexts do not support
 * operations running at the same time.
 */
using Pelrinor.Sphere.Api.Common.Aspects;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class LettersRepository
{
    private sphereContext _context;

    public LettersRepository(sphereContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns each matching letter with the related data that QueryView loads. When no filter
    /// field is set, every letter is returned.
    /// </summary>
    public async Task<IEnumerable<DocLetterView>> WhereAsync(DocLetterFilter filter)
    {
        return await WithAccess(ApplyFilter(QueryView(), filter))
            .ToListAsync();
    }

    /// <summary>
    /// A null isDone or isRead leaves that recipient flag unrestricted. A letter whose
    /// InitialDocUid is set contributes that id instead of its own. For example, two letters that
    /// both point to initial document A give ids [A, A], and A is still counted once because the
    /// second query matches letters, not ids.
    /// </summary>
    public async Task<int?> CountAsync(DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead,
        CancellationToken ct)
    {
        var ids = await _context.DocLetters
            .AsNoTracking()
            .Where(x => x.Recipients.Any(r => r.RecipientUid == userUid &&
                                              (isDone == null || r.IsDone == isDone.Value) &&
                                              (isRead == null || r.IsRead == isRead.Value)))
            .Select(x => x.InitialDocUid ?? x.DocUid)
            .ToListAsync(ct);

        return await FilterCountAsync(filter, ids, ct);
    }

    private async Task<int?> FilterCountAsync(DocLetterFilter filter, ICollection<Guid>? ids, CancellationToken ct)
    {
        // An empty id list returns 0 without querying the database.
        if (ids?.Count <= 0)
        {
            return 0;
        }

        var query = _context.DocLetters
            .AsNoTracking()
            .Where(x => ids!.Contains(x.DocUid));

        // True keeps letters in which every Forward entry has IsVisas set, and false keeps those
        // in which no entry has it. Both need at least one Forward entry, so letters with no
        // Forward entries, or with a mix of set and unset entries, are counted by neither branch.
        if (filter.IsForApprove != null)
        {
            if (filter.IsForApprove!.Value)
            {
                var forApproveIds = query
                    .Where(y => y.Forward.Any() && y.Forward.All(z => z.IsVisas.HasValue));

                return await WithAccess(ApplyFilter(forApproveIds, filter))
                    .CountAsync(ct);
            }
            else
            {
                var forApproveIds = query
                    .Where(y => y.Forward.Any() && y.Forward.All(z => z.IsVisas == null));

                return await WithAccess(ApplyFilter(forApproveIds, filter)).CountAsync(ct);
            }
        }

        return await WithAccess(ApplyFilter(query, filter))
            .CountAsync(ct);
    }

    private IQueryable<DocLetter> ApplyFilter(IQueryable<DocLetter> query, DocLetterFilter filter)
    {
        // Each criterion is added only when it is set, and all added criteria must hold together.
        // Both date bounds are inclusive, so a CreateDate equal to StartDate or to EndDate
        // matches.
        if (filter.StartDate != null)
        {
            query = query.Where(x => x.CreateDate >= filter.StartDate);
        }

        if (filter.EndDate != null)
        {
            query = query.Where(x => x.CreateDate <= filter.EndDate);
        }

        if (filter.DocumentKinds?.Count > 0)
        {
            query = query.Where(x => filter.DocumentKinds.Contains(x.KindUid));
        }

        if (filter.SenderUid != null)
        {
            query = query.Where(x => x.SenderUid == filter.SenderUid);
        }

        if (filter.Importances?.Count > 0)
        {
            query = query.Where(x => filter.Importances.Contains(x.DocumentDetails.ImportanceUid));
        }

        // A Status or Reliability that is only whitespace is treated as unset.
        if (!string.IsNullOrWhiteSpace(filter.Status))
        {
            query = query.Where(x => x.StatusUid != null && x.StatusUid == filter.Status);
        }

        if (!string.IsNullOrWhiteSpace(filter.Reliability))
        {
            query = query.Where(x => x.DocumentExtension.ReliabilityUid == filter.Reliability);
        }

        if (filter.ControlMarkUid != null)
        {
            query = query.Where(x => x.DocumentExtension.ControlMarkUid == filter.ControlMarkUid);
        }

        return query;
    }

    /// <summary>
    /// Loads the related entities that a listed letter carries. The count path leaves these
    /// includes out because it only counts rows.
    /// </summary>
    private IQueryable<DocLetter> QueryView()
        => _context.DocLetters
            .Include(x => x.DocumentExtension)
            .Include(x => x.Recipients)
                .ThenInclude(x => x.Department)
            .Include(x => x.DocumentAttachmentsFrom)
                .ThenInclude(x => x.SourceAttachment)
            .Include(x => x.DocumentAttachmentsFrom)
                .ThenInclude(x => x.Recipient)
            .Include(x => x.DocumentAttachments)
                .ThenInclude(x => x.DestinationAttachment)
            .Include(x => x.DocumentDetails)
                .ThenInclude(x => x.IncomingCorrespondent)
            .Include(x => x.AdditionalParticipants)
                .ThenInclude(x => x.Department)
            .Include(x => x.AdditionalParticipants)
                .ThenInclude(x => x.User)
            .Include(x => x.DocumentDetails)
            .ThenInclude(x => x.Attachments)
            .ThenInclude(x => x.Attachment)
            .ThenInclude(x => x.Signatures)
            .ThenInclude(r => r.Sender);

    private IQueryable<DocLetter> WithAccess(IQueryable<DocLetter> query)
    {
        return query;
    }
}
