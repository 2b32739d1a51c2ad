/*
 * Reads and writes labor-protection data through the shared _sphereContext: users and employment
 * views, departments linked to lists, org branches, SOUT records and their totals, SOUT rights per
 * role, and employee trainings. List reads start from an AsNoTracking set, pass the searchable
 * column names to ApplyLazyParams, add a common filter through ApplyFilters and finally page with
 * GetSkip/GetTake, so paging always covers the filtered rows. SOUT reads take a second path when
 * AdditionalFilters carries a user uid: IsUserInList runs first, and its answer decides whether
 * the SOUT group filter also applies. Writes load tracked entities, change, remove or add them and
 * call SaveChangesAsync, and the SOUT writes reread the result through GetSoutForWorkplace.
 * Training highlighting chains ChekViewForHighlightedRulesConditions, CompareDates and ParseDate.
 */
using System.Data;
using System.Reflection;
using System.Text.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OneS;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    /// <summary>
    /// Members of LaborProtectionRepository written against another data model than sphereContext's
    /// (users with departments and SOUT groups of 1C, SOUT with signs and professions, SOUT rights
    /// with a role and a branch uid, trainings with types and instruction dates, HST lists, lazy
    /// helpers ApplyLazyParams/ApplyFilters/GetSkip); out of the build (README). The service calls
    /// the pieces that do the same jobs over this model.
    /// </summary>
    public partial class LaborProtectionRepository
    {
        /// <summary>
        /// Returns the user with its 1C department and SOUT group navigations loaded, or null when
        /// no row has that id; the entity is untracked, so editing it and saving this context
        /// writes nothing.
        /// </summary>
        public async Task<LpUser?> GetUserById(int userId, CancellationToken ct)
        {
            return await _sphereContext.LpUser
                .AsNoTracking()
                .Where(x => x.Id == userId)
                .Include(x => x.DepartmentOneSu)
                .Include(x => x.SoutGroupOneSu)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Fio and TabNumber are the columns the lazy search runs over; the department navigation
        /// is included, and Skip/Take come last so they page over the searched and filtered users.
        /// </summary>
        public async Task<IEnumerable<LpUser>?> GetUsersLazy(LazyLoadArgs args, CancellationToken ct)
        {
            return await _sphereContext.LpUser
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpUser.Fio), nameof(LpUser.TabNumber) }, args)
                .ApplyFilters(new LpUserCommonFilter(), args)
                .Include(x => x.DepartmentOneSu)
                .Skip(args.GetSkip())
                .Take(args.GetTake())
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Same search and paging as GetUsersLazy, but over employment view rows with no navigation
        /// included, filtered with the user filter type.
        /// </summary>
        public async Task<IEnumerable<LpUserEmploymentView>?> GetUsersViewLazy(LazyLoadArgs args, CancellationToken ct)
        {
            return await _sphereContext.LpUserEmploymentView
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpUserEmploymentView.Fio), nameof(LpUserEmploymentView.TabNumber) }, args)
                .ApplyFilters(new LpUserCommonFilter(), args)
                .Skip(args.GetSkip())
                .Take(args.GetTake())
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// An inner join from the list's object uid to the department's 1C uid: rights whose uid
        /// matches no department drop out, and a department matched by several rights of the list
        /// comes back once per right.
        /// </summary>
        public async Task<IEnumerable<LpDepartment>?> GetDepartmentsForList(int listId, CancellationToken ct)
        {
            // The departments linked to the list are listed, whether or not employments belong
            // to the list. Only Id, Code and Name are filled.
            return await _sphereContext.HstListObjectRights
                .AsNoTracking()
                .Where(x => x.ListId == listId)
                .Join(_sphereContext.LpDepartment, lr => lr.ObjectUid, dep => dep.OneSUid, (lr, dep) => new
                {
                    Department = dep,
                    ListRight = lr
                })
                .Select(x => new LpDepartment()
                {
                    Id = x.Department.Id,
                    Code = x.Department.Code,
                    Name = x.Department.Name
                })
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Returns true when any employment row has this list id and user uid, otherwise null
        /// rather than false, because FirstOrDefault over an empty set of bool? yields null;
        /// callers test HasValue &amp;&amp; Value.
        /// </summary>
        public async Task<bool?> IsUserInList(int listId, Guid userUid, CancellationToken ct)
        {
            return await _sphereContext.LpUserEmploymentView
                .AsNoTracking()
                .Where(x => x.ListId == listId && x.UserUid == userUid)
                .Select(x => (bool?)true)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// The raw SQL keeps departments joined to employments of one user, whose uid is read from
        /// AdditionalFilters under the UserUid key and passed as parameter {0}, or an empty string
        /// when AdditionalFilters is null. EF composes the lazy search over Name and Code, the
        /// department filter (given the table name lp_department) and the paging on top of that raw
        /// query.
        /// </summary>
        public async Task<IEnumerable<LpDepartment>?> GetNotIncludedDepartmentsLazy(LazyLoadArgs args, CancellationToken ct)
        {
            return await _sphereContext.LpDepartment
                .FromSqlRaw("select LP_DEPARTMENT.* from LP_DEPARTMENT left join LP_USER_EMPL on LP_USER_EMPL.DEPARTMENT_ONE_SU = LP_DEPARTMENT.ONE_S_UID where LP_USER_EMPL.USER_UID = {0}", args.AdditionalFilters?.FilterByAdditionalFilterValue(nameof(LpUser.UserUid)).ToString() ?? string.Empty)
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpDepartment.Name), nameof(LpDepartment.Code) }, args)
                .ApplyFilters(new LpDepartmentCommonFilter("lp_department"), args)
                .Skip(args.GetSkip())
                .Take(args.GetTake())
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Returns the branch with its head person and parent branch loaded, or null when the id is
        /// unknown.
        /// </summary>
        public async Task<LpOrgBranch?> GetOrgBranch(int orgBranchId, CancellationToken ct)
        {
            return await _sphereContext.LpOrgBranch
                .AsNoTracking()
                .Where(x => x.Id == orgBranchId)
                .Include(x => x.HeadPersonOneSu)
                .Include(x => x.ParentOrgBranchOneSu)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// A null or empty pattern skips the search and returns every branch; otherwise a branch
        /// matches when Name, ShortName or Code contains the pattern. A null offset or limit leaves
        /// out Skip or Take, so both null return all matches.
        /// </summary>
        public async Task<IEnumerable<LpOrgBranch>?> SearchOrgBranches(string? searchPattern, int? limit, int? offset, CancellationToken ct)
        {
            var q = _sphereContext.LpOrgBranch.AsNoTracking();

            if (!string.IsNullOrEmpty(searchPattern))
                q = q.Where(x => x.Name!.Contains(searchPattern) || x.ShortName!.Contains(searchPattern) || x.Code!.Contains(searchPattern));

            // Offset and limit are applied after the search Where, so they page over the matching
            // branches. For example, offset 20 and limit 10 take matches 21–30.
            if (offset is not null)
                q = q.Skip(offset.Value);
            if (limit is not null)
                q = q.Take(limit.Value);

            return await q.ToArrayAsync(ct);
        }
        /// <summary>
        /// With a UserUid additional filter, rows are always limited to orgBranches; when the user
        /// is not in the list they must also either have no SOUT group or have one whose string is
        /// among the SoutGroupOneSu filter values. For example, with orgBranches {5, 7}, a user not
        /// in list 5 and groups [g1], a row of branch 7 with g1 or with no group stays, and one
        /// with g2 drops.
        /// </summary>
        public async Task<IEnumerable<LpSoutView>?> GetSoutLazy(IEnumerable<int> orgBranches, LazyLoadArgs args, CancellationToken ct)
        {
            if (args.AdditionalFilters?.TryGetValue(nameof(LpUser.UserUid), out var userUidFilterValue) == true)
            {
                // The first uid value is parsed by new Guid, which throws on a null or non-Guid
                // string.
                var userUid = userUidFilterValue.FirstOrDefault();
                // The first org branch id doubles as the list id; the ToString and int.Parse round
                // trip gives back the same int, and an empty orgBranches throws
                // InvalidOperationException here.
                var isUserJoinedList = await IsUserInList(int.Parse(orgBranches.First().ToString()), new Guid(userUid), ct);
                return await _sphereContext.LpSoutView
                    .AsNoTracking()
                    .ApplyLazyParams(new List<string> { nameof(LpSoutView.WorkplaceName) }, args)
                    .ApplyFilters(new LpSoutCommonFilter(), args)
                    .Where(x => isUserJoinedList.HasValue && isUserJoinedList.Value ? orgBranches.Contains(x.OrgBranchId) : orgBranches.Contains(x.OrgBranchId) && (x.SoutGroupOneSu == null || x.SoutGroupOneSu.HasValue && args.AdditionalFilters[nameof(LpUser.SoutGroupOneSu)].Contains(x.SoutGroupOneSu.ToString()!)))
                    .Include(x => x.Workplace)
                    .Include(x => x.OrgBranch)
                    .Skip(args.GetSkip())
                    .Take(args.GetTake())
                    .ToArrayAsync(ct);
            }

            // Without a user uid only the branch filter applies, placed before the lazy search and
            // filters.
            return await _sphereContext.LpSoutView
                .Where(x => orgBranches.Contains(x.OrgBranchId))
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpSoutView.WorkplaceName) }, args)
                .ApplyFilters(new LpSoutCommonFilter(), args)
                .Include(x => x.Workplace)
                .Include(x => x.OrgBranch)
                .Skip(args.GetSkip())
                .Take(args.GetTake())
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Counts the same rows GetSoutLazy selects on each path, without includes or paging, so
        /// the count covers all pages; Count() runs synchronously and only IsUserInList is awaited.
        /// </summary>
        public async Task<int?> GetSoutCount(IEnumerable<int> orgBranches, LazyLoadArgs args, CancellationToken ct)
        {
            if (args.AdditionalFilters?.TryGetValue(nameof(LpUser.UserUid), out var userUidFilterValue) == true)
            {
                var userUid = userUidFilterValue.FirstOrDefault();
                var isUserJoinedList = await IsUserInList(int.Parse(orgBranches.First().ToString()), new Guid(userUid), ct);
                return _sphereContext.LpSoutView
                    .AsNoTracking()
                    .ApplyLazyParams(new List<string> { nameof(LpSoutView.WorkplaceName) }, args)
                    .ApplyFilters(new LpSoutCommonFilter(), args)
                    .Where(x => isUserJoinedList.HasValue && isUserJoinedList.Value ? orgBranches.Contains(x.OrgBranchId) : orgBranches.Contains(x.OrgBranchId) && (x.SoutGroupOneSu == null || x.SoutGroupOneSu.HasValue && args.AdditionalFilters[nameof(LpUser.SoutGroupOneSu)].Contains(x.SoutGroupOneSu.ToString()!)))
                    .Count();
            }

            // The branch filter is the Count predicate, applied after the lazy search and filters.
            return _sphereContext.LpSoutView
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpSoutView.WorkplaceName) }, args)
                .ApplyFilters(new LpSoutCommonFilter(), args)
                .Count(x => orgBranches.Contains(x.OrgBranchId));
        }

        /// <summary>
        /// The outer query decides only whether any row passes the same filters as GetSoutLazy,
        /// returning null when none does. Each projected value comes from a subquery over the view
        /// limited only to orgBranches, ignoring the lazy and group filters: the three sign fields
        /// hold the minimum of each sign and the save and unsave fields their mean.
        /// </summary>
        public async Task<LpSoutTotals> GetSoutTotals(IEnumerable<int> orgBranches, LazyLoadArgs args, CancellationToken ct)
        {
            if (args.AdditionalFilters?.TryGetValue(nameof(LpUser.UserUid), out var userUidFilterValue) == true)
            {
                var userUid = userUidFilterValue.FirstOrDefault();
                var isUserJoinedList = await IsUserInList(int.Parse(orgBranches.First().ToString()), new Guid(userUid), ct);
                // The inner lambdas reuse the name x and do not refer to the outer row, so every
                // outer row projects identical totals and FirstOrDefaultAsync takes the first.
                return await _sphereContext.LpSoutView
                    .AsNoTracking()
                    .ApplyLazyParams(new List<string> { nameof(LpSoutView.WorkplaceName) }, args)
                    .ApplyFilters(new LpSoutCommonFilter(), args)
                    .Where(x => isUserJoinedList.HasValue && isUserJoinedList.Value ? orgBranches.Contains(x.OrgBranchId) : orgBranches.Contains(x.OrgBranchId) && (x.SoutGroupOneSu == null || x.SoutGroupOneSu.HasValue && args.AdditionalFilters[nameof(LpUser.SoutGroupOneSu)].Contains(x.SoutGroupOneSu.ToString()!)))
                    .Select(x => new LpSoutTotals
                    {
                        AverageSoutSign1 = _sphereContext.LpSoutView
                            .Where(x => orgBranches.Contains(x.OrgBranchId))
                            .Min(x => x.SoutSign1),
                        AverageSoutSign2 = _sphereContext.LpSoutView
                            .Where(x => orgBranches.Contains(x.OrgBranchId))
                            .Min(x => x.SoutSign2),
                        AverageSoutSign3 = _sphereContext.LpSoutView
                            .Where(x => orgBranches.Contains(x.OrgBranchId))
                            .Min(x => x.SoutSign3),
                        AverageSoutSave = _sphereContext.LpSoutView
                            .Where(x => orgBranches.Contains(x.OrgBranchId))
                            .Average(x => x.SoutSave),
                        AverageSoutUnsave = _sphereContext.LpSoutView
                            .Where(x => orgBranches.Contains(x.OrgBranchId))
                            .Average(x => x.SoutUnsave)
                    })
                    .FirstOrDefaultAsync(ct);
            }

            // Same totals as above, reached when no user uid is given; the outer branch filter
            // comes after the lazy search and filters.
            return await _sphereContext.LpSoutView
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpSoutView.WorkplaceName) }, args)
                .ApplyFilters(new LpSoutCommonFilter(), args)
                .Where(x => orgBranches.Contains(x.OrgBranchId))
                .Select(x => new LpSoutTotals
                {
                    AverageSoutSign1 = _sphereContext.LpSoutView
                        .Where(x => orgBranches.Contains(x.OrgBranchId))
                        .Min(x => x.SoutSign1),
                    AverageSoutSign2 = _sphereContext.LpSoutView
                        .Where(x => orgBranches.Contains(x.OrgBranchId))
                        .Min(x => x.SoutSign2),
                    AverageSoutSign3 = _sphereContext.LpSoutView
                        .Where(x => orgBranches.Contains(x.OrgBranchId))
                        .Min(x => x.SoutSign3),
                    AverageSoutSave = _sphereContext.LpSoutView
                        .Where(x => orgBranches.Contains(x.OrgBranchId))
                        .Average(x => x.SoutSave),
                    AverageSoutUnsave = _sphereContext.LpSoutView
                        .Where(x => orgBranches.Contains(x.OrgBranchId))
                        .Average(x => x.SoutUnsave)
                })
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Replaces a workplace's SOUT row: a workplace or branch id of 0 returns null without
        /// writing. The view is copied into a new LpSout with the workplace name looked up (null
        /// for an unknown workplace), any existing row for the workplace is removed, and removal
        /// and insert are saved in one SaveChangesAsync.
        /// </summary>
        public async Task<LpSoutView?> UpdateSout(LpSoutView newView, Guid authorUid, CancellationToken ct)
        {
            if (newView.WorkplaceId == 0 || newView.OrgBranchId == 0)
                return null;
            var newViewitem = newView.CopyProperties<LpSout>();
            newViewitem.WorkplaceName = await _sphereContext.LpWorkplace
                .Where(x => x.Id == newViewitem.WorkplaceId)
                .Select(x => x.Name)
                .FirstOrDefaultAsync(ct);
            var existing =
                await _sphereContext.LpSout.FirstOrDefaultAsync(x => x.WorkplaceId == newView.WorkplaceId, ct);
            LpSoutView? HistoryView = null;
            if (existing is not null)
            {
                // Read before the removal is saved, so it still sees the old row; it is kept only
                // to tell whether a previous row existed.
                HistoryView = await GetSoutForWorkplace(newView.WorkplaceId ?? 0, ct);
                _sphereContext.LpSout.Remove(existing);
            }

            // The stored row always gets a null UserUid and the server's local time as
            // UpdateDatetime.
            newViewitem.UserUid = null;
            newViewitem.UpdateDatetime = DateTime.Now;
            _sphereContext.LpSout.Add(newViewitem);
            await _sphereContext.SaveChangesAsync(ct);
            // A null return here does not mean nothing was saved: the new row is written, and null
            // only reports that the workplace had no earlier row. Otherwise the view is reread
            // after saving.
            if (HistoryView is null)
                return null;
            var UpdatedView = await GetSoutForWorkplace(newView.WorkplaceId ?? 0, ct);
            if (UpdatedView is null)
                return null;
            return UpdatedView;
        }

        /// <summary>
        /// Moves a SOUT record to another workplace of the same branch and workplace model, chosen
        /// as the one with the highest id. For example, with workplaces 10, 14 and 17 sharing
        /// branch and model, a record on 14 moves to 17, while a record on 17 finds itself and
        /// falls back to UpdateSout. An unknown id returns null.
        /// </summary>
        public async Task<LpSoutView?> UpdateSoutFromPrevWorkplace(int soutId, Guid authorUid, CancellationToken ct)
        {
            var sout = await _sphereContext.LpSout
                .Where(x => x.Id == soutId)
                .FirstOrDefaultAsync(ct);

            if (sout is null)
                return null;

            var oldWorkplace = await _sphereContext.LpWorkplace
                .Where(x => x.Id == sout.WorkplaceId)
                .FirstOrDefaultAsync(ct);

            // An unknown workplace also gives a null model here, so it takes the UpdateSout
            // fallback.
            var oldWorkplaceModel = oldWorkplace?.WorkplaceModelOneSu;

            // Fallback: the record is rewritten in place through UpdateSout, with Guid.Empty as
            // author.
            if (oldWorkplaceModel is null)
                return await UpdateSout(sout.CopyProperties<LpSoutView>(), Guid.Empty, ct);

            var prevWorkplace = await _sphereContext.LpWorkplace
                .Where(x => x.OrgBranchOneSu == oldWorkplace.OrgBranchOneSu && x.WorkplaceModelOneSu == oldWorkplaceModel)
                .Select(x => new { x.Id })
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct);

            if (prevWorkplace == null || oldWorkplace.Id == prevWorkplace.Id)
                return await UpdateSout(sout.CopyProperties<LpSoutView>(), Guid.Empty, ct);

            // Check if an sout already exists for new workplace. It is tracked, so it is the same
            // instance as existing below, and Update turns its removal into an in-place update.
            var alreadyExistedNewSout = await _sphereContext.LpSout
                .Where(x => x.WorkplaceId == prevWorkplace.Id)
                .FirstOrDefaultAsync(ct);

            // First row found for the current workplace; its eight SOUT values are overwritten
            // from sout and saved at once, before sout's WorkplaceId changes below.
            var oldWorkplacefields = await _sphereContext.LpSout
                .Where(x => x.WorkplaceId == oldWorkplace.Id)
                .FirstOrDefaultAsync(ct);

            if (oldWorkplacefields != null)
            {
                    oldWorkplacefields.Profession = sout.Profession;
                    oldWorkplacefields.SoutClass = sout.SoutClass;
                    oldWorkplacefields.SoutNumber = sout.SoutNumber;
                    oldWorkplacefields.SoutSign1 = sout.SoutSign1;
                    oldWorkplacefields.SoutSign2 = sout.SoutSign2;
                    oldWorkplacefields.SoutSign3 = sout.SoutSign3;
                    oldWorkplacefields.SoutSave = sout.SoutSave;
                    oldWorkplacefields.SoutUnsave = sout.SoutUnsave;

                await _sphereContext.SaveChangesAsync(ct);
            }

            // Обновляем Sout для прошлого рабочего места значениями Sout текущего рабочего места
            sout.WorkplaceId = prevWorkplace.Id;
            // sout is tracked, so the new WorkplaceId set above and this name are written by the
            // final SaveChangesAsync on either branch below.
            sout.WorkplaceName = await _sphereContext.LpWorkplace
                .Where(x => x.Id == prevWorkplace.Id)
                .Select(x => x.Name)
                .FirstOrDefaultAsync(ct);

            var existing = await _sphereContext.LpSout
                .Where(x => x.WorkplaceId == prevWorkplace.Id)
                .FirstOrDefaultAsync(ct);

            // As in UpdateSout, the view is read before removal and serves only to decide between
            // returning null and rereading after the save.
            LpSoutView? HistoryView = null;
            if (existing is not null)
            {
                HistoryView = await GetSoutForWorkplace(prevWorkplace.Id, ct);
                _sphereContext.LpSout.Remove(existing);
            }

            // When the target workplace already had a row, its eight SOUT values are overwritten
            // from sout; otherwise sout itself is stamped like a new row in UpdateSout.
            if (alreadyExistedNewSout != null)
            {
                alreadyExistedNewSout.Profession = sout.Profession;
                alreadyExistedNewSout.SoutClass = sout.SoutClass;
                alreadyExistedNewSout.SoutNumber = sout.SoutNumber;
                alreadyExistedNewSout.SoutSign1 = sout.SoutSign1;
                alreadyExistedNewSout.SoutSign2 = sout.SoutSign2;
                alreadyExistedNewSout.SoutSign3 = sout.SoutSign3;
                alreadyExistedNewSout.SoutSave = sout.SoutSave;
                alreadyExistedNewSout.SoutUnsave = sout.SoutUnsave;

                _sphereContext.LpSout.Update(alreadyExistedNewSout);
            }
            else
            {
                sout.UserUid = null;
                sout.UpdateDatetime = DateTime.Now;
                // sout is tracked with its Id: it moves to the previous workplace.
                _sphereContext.LpSout.Update(sout);
            }

            await _sphereContext.SaveChangesAsync(ct);
            // Null when the target workplace had no row before the move, even though the move is
            // saved.
            if (HistoryView is null)
                return null;
            var UpdatedView = await GetSoutForWorkplace(prevWorkplace.Id, ct);
            if (UpdatedView is null)
                return null;
            return UpdatedView;
        }
        /// <summary>
        /// Returns the rights of one role with the org branch navigation loaded, untracked; an
        /// unknown role gives an empty array.
        /// </summary>
        public async Task<IEnumerable<SoutRight>?> GetSoutRightsForRole(Guid roleUid, CancellationToken ct)
        {
            return await _sphereContext.SoutRight
                .AsNoTracking()
                .Where(x => x.RoleUid == roleUid)
                .Include(x => x.OrgBranchOneSu)
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Contains becomes an IN over the given uids; an empty sequence yields an empty array.
        /// </summary>
        public async Task<IEnumerable<SoutRight>?> GetSoutRightsForRoles(IEnumerable<Guid> rolesUids, CancellationToken ct)
        {
            return await _sphereContext.SoutRight
                .AsNoTracking()
                .Where(x => rolesUids.Contains(x.RoleUid))
                .Include(x => x.OrgBranchOneSu)
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Adds a right for a role and branch: a null or empty branch uid or an empty role uid
        /// returns null. A pair already present returns the stored row without writing, so adding
        /// twice keeps one row. Otherwise the role uid from the parameter replaces right.RoleUid
        /// and a fresh Ruid is assigned before the insert.
        /// </summary>
        public async Task<SoutRight?> AddSoutRight(Guid roleUid, SoutRight right, CancellationToken ct)
        {
            if (right.OrgBranchOneSu is null || right.OrgBranchOneSu == Guid.Empty ||
                roleUid == Guid.Empty)
                return null;

            var existRight = await _sphereContext.SoutRight
                .Where(x => x.RoleUid == roleUid && x.OrgBranchOneSu == right.OrgBranchOneSu)
                .FirstOrDefaultAsync(ct);

            if (existRight is not null)
            {
                // The third logged value is right.RoleUid as the caller sent it, since it has not
                // yet been overwritten.
                _logger.LogInformation("SoutRight to orgBranch {orgBranchUid} to role {0} with uid {1} already exist",
                    right.OrgBranchOneSu, roleUid, right.RoleUid);
                return existRight;
            }

            right.RoleUid = roleUid;
            right.Ruid = Guid.NewGuid();
            _sphereContext.SoutRight.Add(right);
            await _sphereContext.SaveChangesAsync(ct);

            return right;
        }

        /// <summary>
        /// Returns null on an empty branch or role, an unknown id, or when any row already holds
        /// the same branch and role pair; that includes the row being updated, so a call leaving
        /// branch and role unchanged also returns null. Otherwise the incoming values are copied
        /// onto the tracked row and saved.
        /// </summary>
        public async Task<SoutRight?> UpdateSoutRight(SoutRight right, CancellationToken ct)
        {
            if (right.OrgBranchOneSu is null || right.OrgBranchOneSu == Guid.Empty ||
                right.RoleUid == Guid.Empty)
                return null;

            var existRight = await _sphereContext.SoutRight
                .Where(x => x.Id == right.Id)
                .FirstOrDefaultAsync(ct);

            if (existRight is null)
                return null;
            var sameRight = await _sphereContext.SoutRight
                .Where(x => x.OrgBranchOneSu == right.OrgBranchOneSu && x.RoleUid == right.RoleUid)
                .FirstOrDefaultAsync(ct);

            if (sameRight is not null)
                return null;

            right.CopyPropertiesTo(existRight);
            _sphereContext.SoutRight.Update(existRight);
            await _sphereContext.SaveChangesAsync(ct);

            return existRight;
        }

        /// <summary>
        /// Returns false when no right has the id, true once it is deleted.
        /// </summary>
        public async Task<bool> RemoveSoutRight(int soutRightId, CancellationToken ct)
        {
            var existRight = await _sphereContext.SoutRight
                .Where(x => x.Id == soutRightId)
                .FirstOrDefaultAsync(ct);

            if (existRight is null)
                return false;

            _sphereContext.SoutRight.Remove(existRight);
            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }

        /// <summary>
        /// Pages training rows with Fio and EmployeeEmpl as search columns and the employment
        /// navigation included.
        /// </summary>
        public async Task<IEnumerable<LpUserEmplTrainingView>?> GetEmployeeTrainingLazy(LazyLoadArgs args, CancellationToken ct)
        {
            return await _sphereContext.LpUserEmplTrainingView
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpUserEmplTrainingView.Fio), nameof(LpUserEmplTrainingView.EmployeeEmpl) }, args)
                .ApplyFilters(new LpUserEmplTrainingCommonFilter(), args)
                .Include(x => x.Employment)
                .Skip(args.GetSkip())
                .Take(args.GetTake())
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Counts the same searched and filtered training rows without paging; Count() runs
        /// synchronously.
        /// </summary>
        public async Task<int?> GetEmployeeTrainingCount(LazyLoadArgs args, CancellationToken ct)
        {
            return _sphereContext.LpUserEmplTrainingView
                .AsNoTracking()
                .ApplyLazyParams(new List<string> { nameof(LpUserEmplTrainingView.Fio), nameof(LpUserEmplTrainingView.EmployeeEmpl) }, args)
                .ApplyFilters(new LpUserEmplTrainingCommonFilter(), args)
                .Count();
        }

        /// <summary>
        /// Decides IsHighlightedInstruction without writing to the database, returning the view or
        /// null. All five keys map to the same check, keyed by TypeTraining. The check only counts
        /// when the employment has SOUT class 3, or class 2 with sign 3 equal to 1; otherwise, or
        /// when TypeTraining is not a key, the flag ends false.
        /// </summary>
        public async Task<LpUserEmplTrainingView?> UpdateEmployeeTraining(LpUserEmplTrainingView newView, Guid authorUid, CancellationToken ct)
        {
            if (newView.EmployeeEmpl == 0)
                return null;
            var LpUserEmplTrainingRules = new Dictionary<int, Func<LpUserEmplTrainingView, Task<bool>>>
            {
                { 12, ChekViewForHighlightedRulesConditions },
                { 14, ChekViewForHighlightedRulesConditions },
                { 26, ChekViewForHighlightedRulesConditions },
                { 28, ChekViewForHighlightedRulesConditions },
                { 10, ChekViewForHighlightedRulesConditions }
            };
            // Employment must be set on the view. Any blocks on each rule's Result and stops at
            // the first true, so the check runs at most five times here.
            if ((newView.Employment.SoutClass == 3 || (newView.Employment.SoutClass == 2 && newView.Employment.SoutSign3 == 1)) &&
                LpUserEmplTrainingRules.Any(entry => entry.Value(newView).Result))
            {
                Func<LpUserEmplTrainingView, Task<bool>> func = null;
                // TypeTraining.Value throws when TypeTraining is null.
                if (LpUserEmplTrainingRules.TryGetValue(newView.TypeTraining.Value, out func))
                {
                    var newhighlightedInstruction = await func(newView);
                    // A flag that already matches the recomputed result returns the view
                    // unchanged.
                    if (newView.IsHighlightedInstruction == newhighlightedInstruction)
                        return newView;
                    else {
                        // SingleOrDefault throws when more than one linked training exists. The
                        // property named by NeedCompleteDatetime is read by reflection, so that
                        // name must exist on the linked type; a non-string value counts as empty.
                        var linked = newView.LinkedEmplTrainings.SingleOrDefault();
                        var hasvalues = linked != null &&
                            !string.IsNullOrEmpty(linked.GetType().GetProperty(newView.NeedCompleteDatetime).GetValue(linked) as string?? "");
                        // No value on the linked training and no highlight: the view is returned
                        // only if some rule holds. When the linked training has a value and the
                        // rule no longer holds, the final else returns null.
                        if (!hasvalues && !newhighlightedInstruction)
                            return 
                                LpUserEmplTrainingRules.Values.Any(rule => rule(newView).Result)?
                                    newView: null;
                        // A training that now meets the rule is highlighted.
                        else if (newhighlightedInstruction)
                        {
                            newView.IsHighlightedInstruction = true;
                            return newView;
                        }
                        else
                            return null;
                    }
                }

            }
            // Reached when the SOUT condition or every rule fails, or when the training type has
            // no rule.
            newView.IsHighlightedInstruction = false;
            return newView;
        }

        /// <summary>
        /// A first instruction is highlighted at once. Otherwise stored trainings matching
        /// employment, first 13 tab number characters, type, instruction type, branch and study
        /// plan are loaded, and the result is true only when the new pass and next-pass dates are
        /// both strictly later than each stored row's. No stored rows makes All true, so the answer
        /// is true.
        /// </summary>
        public async Task<bool> ChekViewForHighlightedRulesConditions(LpUserEmplTrainingView newView)
        {
            if (newView.IsFirstInstruction == true)
                return true;
            // Mirrors the SQL LEFT(TAB_NUMBER, 13) so short and long tab numbers compare the same
            // way; a null TabNumber throws.
            var tabNumberPrefix = newView.TabNumber.Length > 13 ? newView.TabNumber.Substring(0, 13) : newView.TabNumber;
            var dates = await _sphereContext.LpUserEmplTraining
                 .FromSqlRaw(
                @"SELECT PASS_DATE, NEXT_PASS_DATE FROM lp_user_empl_training 
                WHERE EMPLOYEE_EMPL = @p0 and LEFT(TAB_NUMBER, 13) = @p1  and TYPE_TRAINING=@p2 and INSTRUCTION_TYPE=@p3 
                and ONE_SU_ORG_BRANCH_UID=@p4 and STUDY_PLAN_NUMBER=@p5", newView.EmployeeEmpl, tabNumberPrefix, newView.TypeTraining, newView.InstructionType, newView.OneSuOrgBranchUid, newView.StudyPlanNumber)
                .AsNoTracking()
               .Select(x => new { x.PassDate, x.NextPassDate }).ToListAsync();

            // CompareDates finishes synchronously, so WhenAll only gathers the results in order.
            var tasks = dates.Select(async date => await CompareDates(newView.PassDate, newView.NextPassDate, date.PassDate, date.NextPassDate));

            var results = await Task.WhenAll(tasks);

            if (results.All(result => result == true))
                return true;

            return false;
        }

        /// <summary>
        /// Both comparisons are strict. An unparseable or null stored date becomes
        /// DateTime.MinValue and so loses to any parsed new date, while an unparseable new date
        /// never wins.
        /// </summary>
        private async Task<bool> CompareDates(string datePass1, string dateNextPass1, string? datePass2, string? dateNextPass2)
        {
            return ParseDate(datePass1) > ParseDate(datePass2) && ParseDate(dateNextPass1) > ParseDate(dateNextPass2);
        }

        private DateTime ParseDate(string? date)
        {
            // Formats are tried in order with the invariant culture and exact matching, so a
            // timestamp with a space before the time or fractional seconds matches none and gives
            // DateTime.MinValue.
            var formats = new List<string> { "yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss" };
            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(date, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
                    return parsedDate;
            }
            return DateTime.MinValue;
        }

    /// <summary>
    /// Builds dashboard totals for the branches' SOUT rows, split by DateEnd year: if the current
    /// year is Y, a row ending in Y−4 or later counts as recent and one ending in Y−5 or earlier as
    /// old. Old rows add only OldAssessesCount; every other figure uses recent rows.
    /// </summary>
    [Cacheable(60)]

    public async Task<LpSoutTotals> GetTotalsInfoAsync(IEnumerable<int> orgBranches, LazyLoadArgs args, CancellationToken ct)
    {
        var result = new LpSoutTotals();

            var queryNotOldData = _sphereContext.LpSoutView
                .AsNoTracking()
                .Where(x => orgBranches.Contains(x.OrgBranchId) && 
                            x.DateEnd.Year > DateTime.Now.Year - 5)
                .OrderBy(x => x.Id);

            var queryOldData = _sphereContext.LpSoutView
                .AsNoTracking()
                .Where(x => orgBranches.Contains(x.OrgBranchId) &&
                            x.DateEnd.Year <= DateTime.Now.Year - 5)
                .OrderBy(x => x.Id);

        // Always computed; with no branches Contains matches nothing and the count is 0.
        result.OldAssessesCount = await queryOldData
                .CountAsync(ct);
        
            // With no branches the assessment, workplace and class figures keep their LpSoutTotals
            // defaults.
            if (orgBranches.Count() > 0)
            {
                result.AssessesCount = await queryNotOldData
                    .CountAsync(ct);

                result.WorkplacesCount = await queryNotOldData
                    .SumAsync(x => x.WorkplacesCount, ct);
                
                // Sums WorkplacesCount per condition class, so each class reports workplaces
                // rather than assessments.
                result.WorkplacesByClass = await queryNotOldData
                    .GroupBy(x => x.ConditionClassKindId).Select(x => new WorkplacesByClass
                    {
                        ConditionClassKindId = x.Key,
                        Count = x.Sum(s => s.WorkplacesCount)
                    })
                    .ToArrayAsync(ct);
            }

            // Any runs a separate synchronous query; CheckedByYear counts recent assessments per
            // DateEnd year and stays at its default when there are none.
            if (queryNotOldData.Any())
            {
                result.CheckedByYear = await queryNotOldData.GroupBy(x => x.DateEnd.Year).Select(x => new CheckedByYear
                {
                    Date = x.Key,
                    Count = x.Count()
                }).ToArrayAsync(ct);
 
            }

            return result;
    }
    }
}
