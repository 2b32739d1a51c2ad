/*
 * Returns a filtered, sorted set of letter views that a user is allowed to see. GetLettersAsync
 * first collects the archive ids the user can access, narrowed by directiveType, and keeps only
 * letters in those archives. It then adds a Where clause to a single IQueryable for each filter
 * value that is set, orders the result, and projects each letter to DocLetterView. The query only
 * runs when LazyLoadAsync is awaited with args, so every condition is sent to the database in one
 * query.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.SelectionFilters;
using Pelrinor.Sphere.Api.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    /// <summary>
    /// All conditions are joined with AND, because each Where narrows the query built so far. A
    /// null onControl or isDone, a null filter value or a blank filter string adds no condition.
    /// </summary>
    public async Task<IEnumerable<DocLetterView>> GetLettersAsync(
        DocLetterFilter filter, int? directiveType, bool? onControl, bool? isDone, Guid userUid, LazyLoadArgs args, CancellationToken ct)
    {
        // Letters whose ArchiveUid is not in this list are excluded. An empty list therefore
        // returns no letters, whatever the other filters are.
        var accessibleArchives = await this.GetUsersAccessibleArchiveUids(directiveType, userUid, ct);

        var query = this.db.Letters
            .Include(i => i.Archive)
            .Where(x => accessibleArchives.Any(t => t == x.ArchiveUid));

        if (filter.UserUidExecutor.HasValue)
        {
            query = query.Where(x => x.UserUidExecutor.Equals(filter.UserUidExecutor.Value));
        }

        if (filter.UserUidSigned.HasValue)
        {
            query = query.Where(x => x.UserUidSigned.Equals(filter.UserUidSigned.Value));
        }

        if (filter.UserUidControlGiven.HasValue)
        {
            query = query.Where(x => x.UserUidControlGiven.Equals(filter.UserUidControlGiven.Value));
        }

        if (filter.MayCustomerUidExecutor.HasValue)
        {
            query = query.Where(x => x.MayCustomerUidExecutor.Equals(filter.MayCustomerUidExecutor.Value));
        }

        if (filter.MayCustomerUidProject.HasValue)
        {
            query = query.Where(x => x.MayCustomerUidProject.Equals(filter.MayCustomerUidProject.Value));
        }

        if (filter.MayCustomerUidCoordination.HasValue)
        {
            query = query.Where(x => x.MayCustomerUidCoordination.Equals(filter.MayCustomerUidCoordination.Value));
        }

        // Text filters are case-insensitive substring matches made by lowercasing both sides. For
        // example, a filter of "ab-12" matches "AB-123". Letters with a null value in that column
        // are excluded.
        if (string.IsNullOrWhiteSpace(filter.FormalRegNumber) == false)
        {
            query = query.Where(x => x.FormalRegNumber != null
                                     && x.FormalRegNumber.ToLower().Contains(filter.FormalRegNumber.ToLower()));
        }

        if (string.IsNullOrWhiteSpace(filter.Name) == false)
        {
            query = query.Where(x => x.Name != null
                                     && x.Name.ToLower().Contains(filter.Name.ToLower()));
        }

        if (string.IsNullOrWhiteSpace(filter.OutgoingRegNumber) == false)
        {
            query = query.Where(x => x.OutgoingRegNumber != null
                                     && x.OutgoingRegNumber.ToLower().Contains(filter.OutgoingRegNumber.ToLower()));
        }

        if (string.IsNullOrWhiteSpace(filter.RegNumber) == false)
        {
            query = query.Where(x => x.RegNumber != null
                                     && x.RegNumber.ToLower().Contains(filter.RegNumber.ToLower()));
        }

        if (string.IsNullOrWhiteSpace(filter.ExecutorContacts) == false)
        {
            query = query.Where(x => x.ExecutorContacts != null
                                     && x.ExecutorContacts.ToLower().Contains(filter.ExecutorContacts.ToLower()));
        }

        // RegisterDateBegin and RegisterDateEnd are inclusive bounds on RegisterDate, and letters
        // with no RegisterDate fail both. OutgoingRegisterDate is used only as a lower bound.
        if (filter.RegisterDateBegin.HasValue)
        {
            query = query.Where(x => x.RegisterDate >= filter.RegisterDateBegin);
        }

        if (filter.OutgoingRegisterDate.HasValue)
        {
            query = query.Where(x => x.OutgoingRegisterDate >= filter.OutgoingRegisterDate.Value);
        }

        if (filter.RegisterDateEnd.HasValue)
        {
            query = query.Where(x => x.RegisterDate <= filter.RegisterDateEnd);
        }

        // An empty Types array adds no condition. When the filter applies, letters with no Type
        // are excluded.
        if (filter.Types is not null && filter.Types.Length > 0)
        {
            query = query.Where(x => x.Type.HasValue && filter.Types.Contains(x.Type.Value));
        }

        // This condition is always applied, so only top-level letters (ParentUid null) are
        // returned. IsDocFlowLetter chooses between letters that have a VersionParentName and
        // letters that do not, so the two result sets never overlap.
        if (filter.IsDocFlowLetter)
        {
            query = query.Where(x => x.ParentUid == null && x.VersionParentName != null);
        }
        else
        {
            query = query.Where(x => x.ParentUid == null && x.VersionParentName == null);
        }

        // The nullable flag works as three states: true requires a ControlPeriod, false requires
        // none, and null adds no condition and keeps both.
        if (onControl is not null)
        {
            if (onControl == true)
            {
                query = query.Where(x => x.ControlPeriod != null);
            }

            if (onControl == false)
            {
                query = query.Where(x => x.ControlPeriod == null);
            }
        }
        // isDone is handled the same way as onControl, but tests DoneDate.
        if (isDone is not null)
        {
            if (isDone == true)
            {
                query = query.Where(x => x.DoneDate != null);
            }

            if (isDone == false)
            {
                query = query.Where(x => x.DoneDate == null);
            }
        }

        // A missing RegisterDate is treated as DateTimeOffset.MinValue, so undated letters come
        // after all dated ones in this descending order.
        query = query.OrderByDescending(x =>
            x.RegisterDate.HasValue ? x.RegisterDate : DateTimeOffset.MinValue);

        // OnControl and IsDone use the same null tests as the filters above. AttachmentsCount is
        // counted separately for each letter from LetterAttachments. Tag names, background colors
        // and text colors are returned as three separate sequences read from Tags. ArchiveName is
        // read through Archive, which the Include above loads.
        return await query
            .Select(selector: x => new DocLetterView
            {
                Uid = x.Uid,
                Type = x.Type,
                RuleQoP = x.RuleQoP,
                OutgoingNumber = x.OutgoingNumber,
                OutgoingDate = x.OutgoingDate,

                OutgoingRegisterDate = x.OutgoingRegisterDate,
                RegisterDate = x.RegisterDate,
                RegNumber = x.RegNumber,
                Name = x.Name,

                MayCustomerUidProject = x.MayCustomerUidProject,
                MayCustomerUidExecutor = x.MayCustomerUidExecutor,
                MayCustomerUidCoordination = x.MayCustomerUidCoordination,
                ControlPeriod = x.ControlPeriod,
                DoneDate = x.DoneDate,
                UserUidControlGiven = x.UserUidControlGiven,
                ExecutorContacts = x.ExecutorContacts,
                OnControl = x.ControlPeriod != null,
                IsDone = x.DoneDate != null,
                AttachmentsCount = db.LetterAttachments!.Count(a => a.LetterUid == x.Uid),
                TagsName = x.Tags!.Select(y => y.Name),
                BackgroundColor = x.Tags!.Select(y => y.BackgroundColor),
                TextColor = x.Tags!.Select(y => y.TextColor),
                ArchiveUid = x.ArchiveUid,
                ArchiveName = x.Archive!.Name,
                Address = x.Address,
            }).LazyLoadAsync(args, ct);
    }
}
