// Members of RatificationRepository written against another database and model than this program's:
// SQL Server queries (T-SQL through Dapper) over tables SphereDB does not hold (RatProc, RatProcStep,
// RatProcAction, vw_Substitutions, Guids, Task and the Ratification24e1 tables), and sets, columns
// and helpers that sphereContext and its models lack (RatProcs, RatObjects, RatSplitView, workflows,
// the start-step algorithm, process objects with node kinds, a process's object uid on RatProcView).
// They stay out of the build (the project's Compile Remove list); the jobs they name run through the
// built members over sphereContext: Get, GetRatProcList, GetRatProcCop/GetRatProcCopCount,
// GetRatProcessesCountAsync, GetRatProcSteps, GetRatProcStepView, GetAdmonitions,
// GetRatProcessObjectForProcess, GetClousedCountRat, GetArchive, GetMinDateAddByRatObjUid,
// GetObjects, GetObjectsForRat, GetRatificationProcessesAsync, GetRatProcessDeadlockReportsAsync.
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        // from RatificationRepository.cs

        public async Task<RatProcView?> GetRatProcess(int id, CancellationToken ct = default)
        {
            // Fetches the row by its integer key with no change tracking, so the entity is a
            // detached copy: changing it and then calling SaveChangesAsync on the context writes
            // nothing. FirstOrDefaultAsync yields null for an id that no row carries. The
            // null-conditional call on the return line passes that null through without
            // converting. Ids of zero or below are not rejected here; they match no row unless one
            // is stored with that key.
            var result = await _sphereContext.RatProcs
                .AsNoTracking()
                .Where(x => x.RatProcId == id)
                .FirstOrDefaultAsync(ct);

            // ConvertToRatProcView is the one entity-to-view mapping used by all three
            // single-process lookups in this group. A field added to the view therefore has to be
            // filled there to reach every one of them.
            return result?.ConvertToRatProcView();
        }

        /// <summary>
        /// Uid twin of the integer lookup, keyed on RatProcUid. It does the same untracked
        /// single-row read and the same conversion, and gives null when no process carries the uid.
        /// </summary>
        public async Task<RatProcView?> GetRatProcess(Guid uid, CancellationToken ct = default)
        {
            var result = await _sphereContext.RatProcs
                .AsNoTracking()
                .Where(x => x.RatProcUid == uid)
                .FirstOrDefaultAsync(ct);

            return result?.ConvertToRatProcView();
        }

        /// <summary>
        /// EF Core translates the Any over RatProcSteps into an EXISTS subquery. Each process
        /// therefore appears at most once, however many steps it has. No step rows are loaded; only
        /// the process columns come back for the conversion.
        /// </summary>
        public async Task<RatProcView?> GetRatProcessByStep(Guid stepUid, CancellationToken ct = default)
        {
            // A step uid belongs to one process, so the first match is the owner; null when no
            // step has that uid.
            var result = await _sphereContext.RatProcs
                .AsNoTracking()
                .Where(x => x.RatProcSteps.Any(y => y.RatProcStepUid == stepUid))
                .FirstOrDefaultAsync(ct);

            return result?.ConvertToRatProcView();
        }

        /// <summary>
        /// Reads the whole RatProcs set into memory, untracked, with no filter, ordering or paging.
        /// The row order is whatever the database returns, since no OrderBy is applied. Paged
        /// callers use GetRatProcessesLazy, which takes LazyLoadArgs.
        /// </summary>
        public async Task<IEnumerable<RatProcView>> GetRatProcesses(CancellationToken ct)
        {
            var result = await _sphereContext.RatProcs
                .AsNoTracking()
                .ToListAsync(ct);

            // ToListAsync never yields null, so there is no null-conditional before the conversion
            // here, unlike the single-row lookups. An empty table gives an empty list to convert.
            return result.ConvertToRatProcView();
        }

        /// <summary>
        /// Получить объекты наборов для страницы
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesLazy(LazyLoadArgs args, CancellationToken ct)
        {
            // LazyLoad receives a second untracked query on RatProcs besides the source it
            // extends.
            var result = await _sphereContext.RatProcs
                .AsNoTracking()
                .LazyLoad(_sphereContext.RatProcs.AsNoTracking(), args)
                .ToListAsync(ct);

            // The list holds only what the LazyLoad query selects. As in GetRatProcesses, the rows
            // are untracked and go through the list overload of ConvertToRatProcView.
            return result.ConvertToRatProcView();
        }

        /// <summary>
        /// Получить общее количество объектов
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetRatProcessesLazyCount(LazyLoadArgs args, CancellationToken ct)
        {
            // LazyCount is expected to produce one row with the total; FirstOrDefaultAsync gives
            // null when it produces none.
            return await _sphereContext.RatProcs
                .AsNoTracking()
                .LazyCount(args)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получить общее количество объектов
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetRatProcessesCount(CancellationToken ct)
        {
            // Counts every process with no filter, so it ignores whatever criteria a caller would
            // pass to GetRatProcessesLazyCount. CountAsync returns a plain int, which is widened
            // to int? on return. This method gives 0 for an empty table and never null.
            return await _sphereContext.RatProcs
                .AsNoTracking()
                .CountAsync(ct);
        }

        /// <summary>
        /// Получить список маршрутов набора
        /// </summary>
        /// <param name="procUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcStepView>> GetRatProcessSteps(Guid procUid, CancellationToken ct = default)
        {
            // Seventeen columns are aliased to RatProcStepView members. Dapper matches aliases to
            // properties ignoring case and skips a column with no matching member without error,
            // so a renamed view property silently stays at its default. Both GetRatProcessStep
            // overloads carry the same column list, which has to change together with this one.
            // When the connection from GetDbConnection is closed, Dapper opens it for the call and
            // closes it again afterwards.
            var sql = @"
                SELECT  s.[RatProcStepId] as id
                        ,s.[RatProcStepUid] as uid
                        ,s.[RatProcStepRatProcId] as ratProcId
                        ,s.[RatProcStepRatProcUid] as ratProcUid
                        ,s.[RatProcStepRatStateId] as ratStateId
                        ,s.[RatProcStepUnitId] as unitId
                        ,s.[RatProcStepUnitUid] as unitUid
                        ,s.[RatProcStepUserId] as userId
                        ,s.[RatProcStepUserUid] as userUid
                        ,s.[RatProcStepStart] as start
                        ,s.[RatProcStepEnd] as [end]
                        ,s.[RatProcStepNextStepId] as nextStepId
                        ,s.[RatProcStepNextStepUid] as nextStepUid
                        ,s.[RatProcStepPreviousStepId] as previousStepId
                        ,s.[RatProcStepPreviousStepUid] as previousStepUid
                        ,s.[RatProcStepOutOfDate] as outOfDate
                        ,s.OrganizationPositionUid as positionUid
                FROM [dbo].[RatProcStep] s
                WHERE s.[RatProcStepRatProcUid] = @procUid";

            // Dapper maps the column aliases onto RatProcStepView by name; [end] is bracketed
            // because END is a reserved word. An unknown process uid gives an empty list.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcStepView>(sql, new { procUid });

            // QueryAsync buffers by default, so the returned sequence has already been read fully
            // from the reader. ct is not handed to Dapper, so cancelling the token does not stop
            // this query.
            return result;
        }

        #region Access

        /// <summary>
        /// Получить объекты наборов, доступные пользователю
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="procState"></param>
        /// <param name="searchLimit"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesFromUser(Guid userUid, int procState, int searchLimit = 0, CancellationToken ct = default)
        {
            // Lists processes in state RatProcAgreed that have a waiting step in a unit the user
            // reaches through an open substitution, leaving out those the user already acted on
            // and those listed in Guids with id -1. GETDATE() between Start and OutOfDate is false
            // when OutOfDate is null, so the later null test never admits a step on its own. The
            // constants are concatenated into the SQL text while user values go in as parameters.
            var sql = @"
            with
            substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) as (
                select
                    SubstitutionSubstUid
                    ,SubstitutionSubstUserUid
                    ,SubstitutionUnitUid
                    ,SubstitutionStart
                    ,SubstitutionEnd
                    ,SubstitutionFilialFilter
                from vw_Substitutions
                where SubstitutionUserUid = @userUid and
                      SubstitutionOpen = 1
                )
            ,substitution_proc as (
                select s.*, p.RatProcUid
                from substitution s
                cross apply (
                    select rp.RatProcUid
                    from RatProc rp
                        join RatProcStep rs
                        on rp.RatProcUid = rs.RatProcUid and rp.RatProcRatStateId = " + RatProcAgreed + @"
                    where GETDATE() between rs.RatProcStepStart and rs.RatProcStepOutOfDate and
                          rs.RatProcStepUnitUid = s.UnitUid and rs.RatProcStepRatStateId = " + RatProcStepWait + @" and
                          (rs.RatProcStepOutOfDate is null or rs.RatProcStepOutOfDate >= GETDATE()) and
                          s.FilialFilter = (case when " + (int)SubstitutionFilial.Without + @" = FilialFilter or rp.RatProcGxpUnitUid = s.UnitUid then " + (int)SubstitutionFilial.Without + @" else " + (int)SubstitutionFilial.Include + @" end)
                    ) p
            )

            select distinct
                RatProcUid as Uid,
                GETDATE() as DateOpen,
                @userUid as UserOpen
            from substitution_proc
            where RatProcUid not in (
                select rpa.RatProcActionRatProcUid
                from RatProcAction rpa
                where rpa.RatProcActionUserUid = @userUid
                ) and
                RatProcUid not in (
                select RatProcGuid
                from Guids
                where id = -1
                )
            " + (searchLimit > 0 ? "order by Uid offset 0 rows fetch first @searchLimit rows only;" : ";");

            // When searchLimit is 0 or less no ORDER BY is added and every row is returned in no
            // set order; a positive value keeps the first searchLimit rows ordered by Uid.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { userUid, searchLimit });

            // Each row carries three values: Uid, DateOpen taken from the server clock at query
            // time, and UserOpen echoing the userUid argument; every other RatProcView member
            // keeps its default. DISTINCT folds several routes to one process into one row, such
            // as two open substitutions for the same unit or two waiting steps in one unit.
            // Example: a process with a waiting step in a substituted unit stays listed until the
            // user records a RatProcAction on it. It then drops out even though the step still
            // waits.
            return result.ToList();
        }

        /// <summary>
        /// Получить объекты наборов, доступные пользователю, по состоянию
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="procState"></param>
        /// <param name="searchLimit"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesFromUserInProgress(Guid userUid, int procState, int searchLimit = 0, CancellationToken ct = default)
        {
            // Same filter as GetRatProcessesFromUser except that the process must be in state
            // RatProcStarted; procState is not used by either query.
            var sql = @"
            with
            substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) as (
                select
                    SubstitutionSubstUid
                    ,SubstitutionSubstUserUid
                    ,SubstitutionUnitUid
                    ,SubstitutionStart
                    ,SubstitutionEnd
                    ,SubstitutionFilialFilter
                from vw_Substitutions
                where SubstitutionUserUid = @userUid and
                      SubstitutionOpen = 1
                ),
           substitution_proc as (
                select s.*, p.RatProcUid
                from substitution s
                cross apply (
                    select rp.RatProcUid
                    from RatProc rp
                        join RatProcStep rs
                        on rp.RatProcUid = rs.RatProcUid and rp.RatProcRatStateId = " + RatProcStarted + @"
                    where GETDATE() between rs.RatProcStepStart and rs.RatProcStepOutOfDate and
                          rs.RatProcStepUnitUid = s.UnitUid and rs.RatProcStepRatStateId = " + RatProcStepWait + @" and
                          (rs.RatProcStepOutOfDate is null or rs.RatProcStepOutOfDate >= GETDATE()) and
                          s.FilialFilter = (case when " + (int)SubstitutionFilial.Without + @" = FilialFilter or rp.RatProcGxpUnitUid = s.UnitUid then " + (int)SubstitutionFilial.Without + @" else " + (int)SubstitutionFilial.Include + @" end)
                    ) p
            )

            select distinct
                RatProcUid as Uid,
                GETDATE() as DateOpen,
                @userUid as UserOpen
            from substitution_proc
            where RatProcUid not in (
                select rpa.RatProcActionRatProcUid
                from RatProcAction rpa
                where rpa.RatProcActionUserUid = @userUid
                ) and
                RatProcUid not in (
                select RatProcGuid
                from Guids
                where id = -1
                )
            " + (searchLimit > 0 ? "order by Uid offset 0 rows fetch first @searchLimit rows only;" : ";");

            // The filial CASE, reading the unqualified FilialFilter as the substitution's column,
            // works out per substitution as follows. A Without substitution makes the CASE yield
            // Without, so it matches any process. An Include substitution matches only when the
            // process's RatProcGxpUnitUid differs from the substituted unit, because a match turns
            // the CASE to Without, which no longer equals Include. Any other filter value matches
            // nothing. The same test sits in GetRatProcessesFromUser and
            // GetRatProcessesFromUserAccepted.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { userUid, searchLimit });

            // Apart from the process state, the SQL, the parameters and the row shape are the same
            // as in GetRatProcessesFromUser. A change to one copy of the CTEs or of the exclusion
            // lists belongs in the others too, or the lists start to disagree for the same user.
            return result.ToList();
        }

        /// <summary>
        /// Получить объекты наборов, доступные пользователю, по состоянию
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="procState"></param>
        /// <param name="searchLimit"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesFromUserAccepted(Guid userUid, int procState, int searchLimit = 0, CancellationToken ct = default)
        {
            // Keeps a process whose agreed step has no enabled agreed configuration row, or has
            // one with a non-null RatProcStepConfGuid. The step uid is carried through
            // substitution_proc only so this check can see it, and DISTINCT removes the duplicate
            // rows it causes per process.
            var sql = @"
            with
            substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) as (
                select
                    SubstitutionSubstUid
                    ,SubstitutionSubstUserUid
                    ,SubstitutionUnitUid
                    ,SubstitutionStart
                    ,SubstitutionEnd
                    ,SubstitutionFilialFilter
                from vw_Substitutions
                where SubstitutionUserUid = @userUid and
                      SubstitutionOpen = 1
                ),
           substitution_proc as (
                select s.*, p.RatProcUid, p.RatProcStepUid
                from substitution s
                cross apply (
                    select rp.RatProcUid, rs.RatProcStepUid
                    from RatProc rp
                        join RatProcStep rs
                        on rp.RatProcUid = rs.RatProcUid and rp.RatProcRatStateId = " + RatProcStarted + @"
                    where GETDATE() between rs.RatProcStepStart and rs.RatProcStepOutOfDate and
                          rs.RatProcStepUnitUid = s.UnitUid and rs.RatProcStepRatStateId = " + RatProcStepAgreed + @" and
                          (rs.RatProcStepOutOfDate is null or rs.RatProcStepOutOfDate >= GETDATE()) and
                          s.FilialFilter = (case when " + (int)SubstitutionFilial.Without + @" = FilialFilter or rp.RatProcGxpUnitUid = s.UnitUid then " + (int)SubstitutionFilial.Without + @" else " + (int)SubstitutionFilial.Include + @" end)
                    ) p
            )
           

            select distinct
                RatProcUid as Uid,
                GETDATE() as DateOpen,
                @userUid as UserOpen
            from substitution_proc  sp
            where
                sp.RatProcUid not in (
                select rpa.RatProcActionRatProcUid
                from RatProcAction rpa
                where rpa.RatProcActionUserUid = @userUid
                ) and
                (
                    not exists (
                    SELECT rpsc.RatProcStepConfRatProcStepUid
                    FROM [dbo].[RatProcStepConf] rpsc
                        join RatProcConf c on c.RatProcConfUid = rpsc.RatProcStepConfRatProcConfUid and c.RatProcConfRatStateId = " + RatProcStepAgreed + @" and c.RatProcConfIsEnabled = 1
                    where rpsc.RatProcStepConfRatProcStepUid = sp.RatProcStepUid
                    ) or exists (
                    SELECT rpsc.RatProcStepConfRatProcStepUid
                    FROM [dbo].[RatProcStepConf] rpsc
                        join RatProcConf c on c.RatProcConfUid = rpsc.RatProcStepConfRatProcConfUid and c.RatProcConfRatStateId = " + RatProcStepAgreed + @" and c.RatProcConfIsEnabled = 1
                    where rpsc.RatProcStepConfRatProcStepUid = sp.RatProcStepUid and rpsc.RatProcStepConfGuid is not null
                    )
                )and
                RatProcUid not in (
                select RatProcGuid
                from Guids
                where id = -1
                )
            " + (searchLimit > 0 ? "order by Uid offset 0 rows fetch first @searchLimit rows only;" : ";");

            // Worked cases for the configuration test, which counts only enabled RatProcConf rows
            // whose state equals RatProcStepAgreed. A step with no such row is kept. A step with
            // two such rows, one of which has a RatProcStepConfGuid, is kept by the EXISTS branch.
            // A step whose only such rows all have a null RatProcStepConfGuid is dropped. Disabled
            // configurations, or configurations in other states, do not affect the outcome. Unlike
            // the waiting-step queries, the step itself must be in RatProcStepAgreed while the
            // process is RatProcStarted.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { userUid, searchLimit });

            // Each returned view holds only Uid, DateOpen and UserOpen, like the other lists in
            // this region, and ct is not passed on to Dapper.
            return result.ToList();
        }

        /// <summary>
        ///  Получить объекты наборов, доступные пользователю, возврат на редактирование
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="searchLimit"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesFromUserReturned(Guid userUid, int searchLimit = 0, CancellationToken ct = default)
        {
            // Returns processes with unread rejected admonitions on a unit the user substitutes
            // for. The steps CTE is never read by the final select. A substitution with a null
            // unit is excluded before the unit match.
            var sql = @"
            with
            substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) as (
                select
                    SubstitutionSubstUid
                    ,SubstitutionSubstUserUid
                    ,SubstitutionUnitUid
                    ,SubstitutionStart
                    ,SubstitutionEnd
                    ,SubstitutionFilialFilter
                from vw_Substitutions
                where SubstitutionUserUid = @userUid and SubstitutionOpen = 1
                )
                ,
             steps as (
    			select rpsa.RatProcStepAdmonitionRatProcStepUid,
    					max(rpsa.RatProcStepAdmonitionTimestamp) RatProcStepAdmonitionTimestamp
    			from RatProcStepAdmonition rpsa
    			where rpsa.RatProcStepAdmonitionIsRead = 0
    			group by rpsa.RatProcStepAdmonitionRatProcStepUid
    		),
    		substitution_proc as (
                select s.*, p.RatProcUid
                from substitution s
                cross apply (
                    select rpsa.RatProcStepAdmonitionRatProcUid as RatProcUid
                    from RatProcStepAdmonition rpsa
                    where rpsa.RatProcStepAdmonitionAdmStateId = " + (int)AdmonitionState.Reject + @" and
                        rpsa.RatProcStepAdmonitionIsRead = 0 and
    					s.UnitUid is not null and
    					rpsa.RatProcStepAdmonitionUnitUid = s.UnitUid
                    ) p
            )

            select distinct
                RatProcUid as Uid,
                GETDATE() as DateOpen,
                @userUid as UserOpen
            from substitution_proc
            where RatProcUid not in (
                select rpa.RatProcActionRatProcUid
                from RatProcAction rpa
                where rpa.RatProcActionUserUid = @userUid
                ) and
                RatProcUid not in (
                select RatProcGuid
                from Guids
                where id = -1
                )
            " + (searchLimit > 0 ? "order by Uid offset 0 rows fetch first @searchLimit rows only;" : ";");

            // The unit match is the only link between an admonition and the user. The admonition's
            // step, its timestamp and the process state are not checked, and the substitution's
            // dates are not compared. A process stays listed while at least one rejected
            // admonition on a substituted unit is unread and the user has no RatProcAction row on
            // it. Marking the last such admonition read removes the process. Example: two unread
            // rejected admonitions on one unit give one row after DISTINCT.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { userUid, searchLimit });

            return result.ToList();
        }

        /// <summary>
        /// Возвращает наборы, доступные пользователю с замечаниями на rp step read
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="searchLimit"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesWithAdmonitions(Guid userUid, int searchLimit = 0, CancellationToken ct = default)
        {
            // Same as GetRatProcessesFromUserReturned but any unread admonition counts, whatever
            // its state.
            var sql = @"
            with
            substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) as (
                select
                    SubstitutionSubstUid
                    ,SubstitutionSubstUserUid
                    ,SubstitutionUnitUid
                    ,SubstitutionStart
                    ,SubstitutionEnd
                    ,SubstitutionFilialFilter
                from vw_Substitutions
                where SubstitutionUserUid = @userUid and SubstitutionOpen = 1
                ),
              steps as (
    			select rpsa.RatProcStepAdmonitionRatProcStepUid,
    					max(rpsa.RatProcStepAdmonitionTimestamp) RatProcStepAdmonitionTimestamp
    			from RatProcStepAdmonition rpsa
    			where rpsa.RatProcStepAdmonitionIsRead = 0
    			group by rpsa.RatProcStepAdmonitionRatProcStepUid
    		),
    		substitution_proc as (
                select s.*, p.RatProcUid
                from substitution s
                cross apply (
                    select rpsa.RatProcStepAdmonitionRatProcUid as RatProcUid
                    from RatProcStepAdmonition rpsa
                    where rpsa.RatProcStepAdmonitionIsRead = 0 and
    							s.UnitUid is not null and
    							rpsa.RatProcStepAdmonitionUnitUid = s.UnitUid
                    ) p
            )

            select distinct
                RatProcUid as Uid,
                GETDATE() as DateOpen,
                @userUid as UserOpen
            from substitution_proc
            where
                RatProcUid not in (
                select rpa.RatProcActionRatProcUid
                from RatProcAction rpa
                where rpa.RatProcActionUserUid = @userUid
                ) and
                RatProcUid not in (
                select RatProcGuid
                from Guids
                where id = -1
                )
            " + (searchLimit > 0 ? "order by Uid offset 0 rows fetch first @searchLimit rows only;" : ";");

            // The rejected-state condition is the only difference between the two queries. Without
            // a searchLimit, every process that GetRatProcessesFromUserReturned lists for a user
            // also appears here. With a positive limit, each query takes the lowest Uids of its
            // own set, so the first pages can differ.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { userUid, searchLimit });

            return result.ToList();
        }

        /// <summary>
        /// Получить объекты наборов, доступные пользователю по печати или актам
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="searchLimit"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetRatProcessesRespUser(Guid userUid, int searchLimit, CancellationToken ct)
        {
            // Processes are reached through open tasks: tasks the user or an active deputy is
            // responsible or assignee for, tasks whose position unit is a substituted unit, and
            // tasks depending on a stage task from the stages CTE. In stages the AND binds tighter
            // than the OR, so the TaskResponsibleUid branch applies without the Stage mode test.
            // Deputy user matches need getdate() <= EndDate, while unit matches take any open
            // substitution.
            var sql = @"
            with
            substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) as (
                select
                    SubstitutionSubstUid
                    ,SubstitutionSubstUserUid
                    ,SubstitutionUnitUid
                    ,SubstitutionStart
                    ,SubstitutionEnd
                    ,SubstitutionFilialFilter
                from vw_Substitutions
                where SubstitutionUserUid = @userUid and
                      SubstitutionOpen = 1
                )
          , stages as (
                select TaskUid
                from Task
                where TaskAvailabilityMode = 'Stage' and
                      TaskAssigneeResponsibleUid is not null and
                      TaskAssigneeResponsibleUid in (
                        select SubstUserUid
                        from substitution
                        where getdate() <= EndDate

                        union

                        select @userUid
                    ) or
                      TaskResponsibleUid in (
                          select SubstUserUid
                          from substitution
                          where getdate() <= EndDate

                          union

                          select @userUid
                      )
                union
                select s.PrintingEventState24e1TaskUid
                from Ratification24e1TaskEventState24e1Printing s
                    left join Ratification24e1TaskWaitEventState24e1 w2
                    on w2.Ratification24e1TaskWaitEventState24e1TaskUid = s.PrintingEventState24e1TaskUid
                    left join Ratification24e1TaskWaitEventState24e1 w3
                    on w3.Ratification24e1TaskWaitEventState24e1TaskUid = w2.Ratification24e1TaskWaitEventState24e1TaskUid and
                       w3.Ratification24e1TaskWaitEventState24e1State24e1Id = 7
                where s.Ratification24e1TaskEventState24e1TaskState24e1Id = 1 and
                      s.Ratification24e1TaskEventState24e1CreatorUserId = @userUid and
                      (w2.Ratification24e1TaskWaitEventState24e1State24e1Id != 6 or
                       w2.Ratification24e1TaskWaitEventState24e1TaskUid is null or
                       w3.Ratification24e1TaskWaitEventState24e1State24e1Id is null)
                ), tasks as (
                select distinct (t.TaskUid) as TaskUid
                from Task t
                left join TaskAssignee ta
                on t.TaskUid = ta.TaskAssigneeTaskUid
                left join OrganizationPosition op
                on ta.TaskAssigneeResponsiblePositionUid = op.OrganizationPositionUid
                left join Task td
                on td.TaskUid = t.TaskIndependent24e1TaskUid
                left join TaskAssignee tad
                on tad.TaskAssigneeTaskUid = td.TaskUid
                left join OrganizationPosition opd
                on tad.TaskAssigneeResponsiblePositionUid = opd.OrganizationPositionUid
                where t.TaskActualFinished is null
                    and (t.TaskIndependent24e1TaskUid in (select * from stages)
                    or ta.TaskAssigneeResponsibleUid in ( select SubstUserUid from substitution where getdate() <= EndDate )
                    or op.OrganizationPositionUnitUid in (select UnitUid from substitution)

                    or t.TaskAssigneeResponsibleUid in ( select SubstUserUid from substitution where getdate() <= EndDate )
                    or t.TaskResponsibleUid in ( select SubstUserUid from substitution where getdate() <= EndDate )

                    or td.TaskAssigneeResponsibleUid in ( select SubstUserUid from substitution where getdate() <= EndDate )
                    or td.TaskResponsibleUid in ( select SubstUserUid from substitution where getdate() <= EndDate )
                    or opd.OrganizationPositionUnitUid in (select UnitUid from substitution)

                    or t.TaskAssigneeResponsibleUid = @userUid
                    or t.TaskResponsibleUid = @userUid
                    or ta.TaskAssigneeResponsibleUid = @userUid
                    or td.TaskAssigneeResponsibleUid = @userUid
                    or td.TaskResponsibleUid = @userUid)
                )
            , proc_by_task as (
                select distinct td1.TaskProcessStepRatificationProcessUid as RatProcUid
                from TaskProcessStepDetail td1
                         cross join tasks t
                where td1.TaskProcessStepDetailTaskUid = t.TaskUid
            )
            
            select distinct
                RatProcUid as Uid,
                GETDATE() as DateOpen,
                @userUid as UserOpen
            from proc_by_task
            where RatProcUid not in (
                select rpa.RatProcActionRatProcUid
                from RatProcAction rpa
                where rpa.RatProcActionUserUid = @userUid
                ) and
                RatProcUid not in (
                select RatProcGuid
                from Guids
                where id = -1
                )
            " + (searchLimit > 0 ? "order by Uid offset 0 rows fetch first @searchLimit rows only;" : ";");

            // Worked path: an unfinished task whose TaskAssigneeResponsibleUid is the user lands
            // in tasks. proc_by_task then maps it to each RatProcUid that its
            // TaskProcessStepDetail rows name. The cross join filtered on task uid behaves like an
            // inner join, so a task with no detail row adds nothing. A task with
            // TaskActualFinished set is left out even when the user is named on it. The left joins
            // to assignees and positions can repeat a task, and the distinct in tasks removes
            // those repeats before mapping.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { userUid, searchLimit });

            return result.ToList();
        }

        #endregion

        #region Admonition

        /// <summary>
        /// Получить замечания согласования для набора
        /// </summary>
        /// <param name="procUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcessAdmonition>> GetRatProcessAdmonitions(Guid procUid, CancellationToken ct)
        {
            // The LEFT JOINs keep an admonition whose unit, user, position or commit unit row is
            // absent, with those columns null. The composed columns use CONCAT over COALESCE, so
            // they are never null. An admonition with no user gives two spaces for UserShortFio,
            // no position gives a comma and a space, and no commit unit gives one space. Example:
            // a user with only a last name gives that name followed by two spaces. Rows come back
            // in no fixed order, as no ORDER BY is given.
            var sql = @"SELECT rpsa.RatProcStepAdmonitionId AS StepAdmonitionId
                                        ,rpsa.RatProcStepAdmonitionUid AS StepAdmonitionUid
                                        ,rpsa.RatProcStepAdmonitionText AS StepAdmonitionText
                                        ,rpsa.RatProcStepAdmonitionIsExecuted AS Executed
                                        ,rpsa.RatProcStepAdmonitionAdmStateId AS AdmStateId
                                        ,rpsa.RatProcStepAdmonitionIsRead AS Read
                                        ,rpsa.RatProcStepAdmonitionRatProcUid AS ProcessUid
                                        ,u.UnitUid AS UnitUid
                                        ,u.UnitName AS UnitName
                                        ,u.UnitNumber AS UnitNumber
                                        ,s.UserUid AS UserUid
                                        ,s.UserLastName AS UserLastName
                                        ,s.UserFirstName AS UserFirstName
                                        ,s.UserMiddleName AS UserMiddleName
                                        ,o.OrganizationPositionUid AS OrganizationPositionUid
                                        ,o.OrganizationPositionName AS OrganizationPositionName
                                        ,o.OrganizationPositionCode AS OrganizationPositionCode
                                        ,o.OrganizationPositionOrder AS OrganizationPositionOrder
                                        ,rpsa.RatProcStepAdmonitionSubStep24e1Uid AS SubStep24e1Uid
                                        ,CONCAT(COALESCE(s.[UserLastName], ''), ' ', COALESCE(s.[UserFirstName], ''), ' ', COALESCE(s.[UserMiddleName], '')) AS UserShortFio
                                        ,CONCAT(COALESCE(o.[OrganizationPositionCode], ''), ', ', COALESCE(o.[OrganizationPositionName], '')) AS OrganizationPositionCodeName
                                        ,rpsa.RatProcStepAdmonitionCommitAt AS CommitAt
                                        ,rpsa.RatProcStepAdmonitionRatProcStepUid AS RatProcStepUid
                                        ,rpsa.RatProcStepAdmonitionStep24e1UidString AS Step24e1UidString
										,CONCAT(COALESCE(uu.[UnitNumber], ''), ' ', COALESCE(uu.[UnitName], '')) AS UnitCodeName
									FROM [dbo].[RatProcStepAdmonition] rpsa
										LEFT JOIN [dbo].[Unit] u ON u.UnitUid = rpsa.RatProcStepAdmonitionUnitUid
										LEFT JOIN [dbo].[User] s ON s.UserUid = rpsa.RatProcStepAdmonitionUserUid
										LEFT JOIN [dbo].[OrganizationPosition] o ON o.OrganizationPositionUid = rpsa.RatProcStepAdmonitionOrganizationPositionUid
										LEFT JOIN [dbo].[Unit] uu ON uu.UnitUid = rpsa.RatProcStepAdmonitionCommitUnitUid
									WHERE rpsa.RatProcStepAdmonitionRatProcUid = @procUid";

            // Dapper maps by alias, so RatProcessAdmonition needs members named like the aliases,
            // such as Executed, Read and CommitAt. An unknown procUid gives an empty sequence, and
            // ct is not passed on.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcessAdmonition>(sql, new { procUid });
            return result;
        }

        #endregion

        #region Objects

        /// <summary>
        /// Получить объект согласования
        /// </summary>
        /// <param name="stepUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<RatProcStepView?> GetRatProcessStep(Guid stepUid, CancellationToken ct)
        {
            // Reads one step by uid with the same aliases as GetRatProcessSteps. Here [start] is
            // bracketed too, which only quotes the name and leaves Dapper's matching unchanged. No
            // process filter applies, so a step uid from any process resolves.
            var sql = @"SELECT
                        [RatProcStepId] as id
                        ,[RatProcStepUid] as uid
                        ,[RatProcStepRatProcId] as ratProcId
                        ,[RatProcStepRatProcUid] as ratProcUid
                        ,[RatProcStepRatStateId] as ratStateId
                        ,[RatProcStepUnitId] as unitId
                        ,[RatProcStepUnitUid] as unitUid
                        ,[RatProcStepUserId] as userId
                        ,[RatProcStepUserUid] as userUid
                        ,[RatProcStepStart] as [start]
                        ,[RatProcStepEnd] as [end]
                        ,[RatProcStepNextStepId] as nextStepId
                        ,[RatProcStepNextStepUid] as nextStepUid
                        ,[RatProcStepPreviousStepId] as previousStepId
                        ,[RatProcStepPreviousStepUid] as previousStepUid
                        ,[RatProcStepOutOfDate] as outOfDate
                        ,[OrganizationPositionUid] as positionUid
                    FROM [dbo].[RatProcStep]
                    WHERE [RatProcStepUid] = @stepUid";

            // Returns null when no step has the uid.
            var result = await _sphereContext.Database.GetDbConnection().QueryFirstOrDefaultAsync<RatProcStepView>(sql, new { stepUid });

            return result;
        }

        /// <summary>
        /// Получить объект согласования
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<RatProcStepView?> GetRatProcessStep(int id, CancellationToken ct)
        {
            // Integer-key twin of the uid overload. The two differ only in the WHERE column, so
            // edits to the column list go into both.
            var sql = @"SELECT
                        [RatProcStepId] as id
                        ,[RatProcStepUid] as uid
                        ,[RatProcStepRatProcId] as ratProcId
                        ,[RatProcStepRatProcUid] as ratProcUid
                        ,[RatProcStepRatStateId] as ratStateId
                        ,[RatProcStepUnitId] as unitId
                        ,[RatProcStepUnitUid] as unitUid
                        ,[RatProcStepUserId] as userId
                        ,[RatProcStepUserUid] as userUid
                        ,[RatProcStepStart] as [start]
                        ,[RatProcStepEnd] as [end]
                        ,[RatProcStepNextStepId] as nextStepId
                        ,[RatProcStepNextStepUid] as nextStepUid
                        ,[RatProcStepPreviousStepId] as previousStepId
                        ,[RatProcStepPreviousStepUid] as previousStepUid
                        ,[RatProcStepOutOfDate] as outOfDate
                        ,[OrganizationPositionUid] as positionUid
                    FROM [dbo].[RatProcStep]
                    WHERE [RatProcStepId] = @id";

            // If several rows shared the id, QueryFirstOrDefaultAsync would take the first one the
            // server returns. No row gives null, which the method returns as is.
            var result = await _sphereContext.Database.GetDbConnection().QueryFirstOrDefaultAsync<RatProcStepView>(sql, new { id });

            return result;
        }

        /// <summary>
        /// Получить объекты из узла
        /// </summary>
        /// <param name="procUid"></param>
        /// <param name="parentUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<RatProcessObject?> GetRatProcessObject(Guid procUid, Guid? parentUid, CancellationToken ct)
        {
            // Groups by process and node kind and returns just the first group, so with several
            // node kinds the one returned is not fixed by any ORDER BY. parentUid and ct are not
            // used by the query.
            var result = await _sphereContext.RatObjects
                .AsNoTracking()
                .Where(x => x.RatObjRatProcUid == procUid)
                .GroupBy(x => new { x.RatObjRatProcUid, x.RatObjNodeKindId })
                .Select(x => new RatProcessObject
                {
                    RatProcessUid = x.Key.RatObjRatProcUid,
                    NodeKindId = x.Key.RatObjNodeKindId,
                    Records = x.Sum(y => y.RatObjRecordsCount)
                })
                .FirstOrDefaultAsync();

            // Worked example: rows for the process with node kind 1 and counts 3 and 4 form one
            // group with Records 7. An unknown procUid yields no group and null. Only
            // RatProcessUid, NodeKindId and Records are set; other members keep their defaults.
            // The query runs without the cancellation token.
            return result;
        }

        #endregion

        /// <summary>
        /// Получить объекты наборов, доступные пользователю по закрытым задачам
        /// </summary>
        /// <param name="forUserUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetClosedRatProcessesCount(Guid forUserUid, CancellationToken ct)
        {
            // The count repeats the CTE chain of GetClosedRatProcessesLazy; like the list, no
            // tasks-table branch leaves out a task that has a defect-event row.
            // COUNT(DISTINCT RatProcUid) collapses the several rows one process gets from the
            // UNION ALL branches, so a process with three refusal units counts once.
            var sql = @"
                WITH
                    substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) AS (
                      SELECT
                        s.[SubstitutionSubstId]
                        ,s.[SubstitutionSubstUserUid]
                        ,s.[SubstitutionUnitUid]
                        ,s.[SubstitutionStart]
                        ,s.[SubstitutionEnd]
                        ,s.[SubstitutionFilialFilter]
                      FROM [dbo].[Substitution] s
                      WHERE s.[SubstitutionUserUid] = @forUserUid
                            AND s.[SubstitutionOpen] = 1
                    )
                    ,steps AS (
                      SELECT
                        s.RatProcStepRatProcUid
                        ,MAX(s.RatProcStepEnd) AS RatProcStepEnd
                      FROM [dbo].[RatProcStep] s
                      WHERE s.[RatProcStepRatStateId] = 10 -- утвержден
                            AND s.[RatProcStepUnitUid] = @forUserUid
                      GROUP BY s.RatProcStepRatProcUid
                    )
                    ,step_unit AS (
                      SELECT
                        s.RatProcUid
                        ,s.RatProcNumber
                        ,s.RatProcStarted
                        ,s.RatProcName
                        ,s.RatProcRatStateId
                      FROM [dbo].[RatProc] s
                        INNER JOIN steps p ON s.RatProcUid = p.RatProcStepRatProcUid
                    )
                    ,admonitions AS (
                      SELECT
                        rpsa.RatProcStepAdmonitionRatProcUid
                        ,MAX(rpsa.RatProcStepAdmonitionTimestamp) AS RatProcStepAdmonitionTimestamp
                      FROM [dbo].[RatProcStepAdmonition] rpsa
                      WHERE  rpsa.RatProcStepAdmonitionAdmStateId = 3 -- отклонено
                            AND rpsa.RatProcStepAdmonitionRatProcUid IN (SELECT RatProcUid
                                                                         FROM [step_unit])
                      GROUP BY rpsa.RatProcStepAdmonitionRatProcUid
                    )
                    ,processes AS (
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN g.RatProcConcessionRefusalDateInEvent IS NOT NULL
                        THEN CONVERT(varchar, g.RatProcConcessionRefusalDateInEvent, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].[RatProcConcessionRefusal] g
                        INNER JOIN [dbo].[Unit] u ON g.[RatProcConcessionRefusalUnitUid] = u.[UnitUid]
                        INNER JOIN [step_unit] su ON g.[RatProcConcessionRefusalRatProcUid] = su.[RatProcUid]

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN rpr.RatProcRemarkRefusalDateInEvent IS NOT NULL
                        THEN CONVERT(varchar, rpr.RatProcRemarkRefusalDateInEvent, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].RatProcRemarkRefusal rpr
                        INNER JOIN [dbo].[Unit] u ON rpr.[RatProcRemarkRefusalUnitUid] = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rpr.[RatProcRemarkRefusalRatProcUid] = su.[RatProcUid]

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN rpsp.RatProcStepPrescriptionDateInEvent IS NOT NULL
                        THEN CONVERT(varchar, rpsp.RatProcStepPrescriptionDateInEvent, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].[RatProcStepPrescription] rpsp
                        INNER JOIN [dbo].[Unit] u ON rpsp.[RatProcStepPrescriptionUnitUid] = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rpsp.[RatProcStepPrescriptionRatProcUid] = su.[RatProcUid]

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        LEFT JOIN [dbo].[Ratification24e1TaskObjectDefectEvent24e1] b ON a.ratification24e1TaskV24e1UIDZad = b.Ratification24e1TaskObjectDefectEvent24e1TaskUid
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1InitiatorOrg = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        LEFT JOIN [dbo].[Ratification24e1TaskObjectDefectEvent24e1] b ON a.ratification24e1TaskV24e1UIDZad = b.Ratification24e1TaskObjectDefectEvent24e1TaskUid
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Executor1Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        LEFT JOIN [dbo].[Ratification24e1TaskObjectDefectEvent24e1] b ON a.ratification24e1TaskV24e1UIDZad = b.Ratification24e1TaskObjectDefectEvent24e1TaskUid
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Executor2Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        LEFT JOIN [dbo].[Ratification24e1TaskObjectDefectEvent24e1] b ON a.ratification24e1TaskV24e1UIDZad = b.Ratification24e1TaskObjectDefectEvent24e1TaskUid
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Sig1Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        LEFT JOIN [dbo].[Ratification24e1TaskObjectDefectEvent24e1] b ON a.ratification24e1TaskV24e1UIDZad = b.Ratification24e1TaskObjectDefectEvent24e1TaskUid
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Sig2Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        LEFT JOIN [dbo].[Ratification24e1TaskObjectDefectEvent24e1] b ON a.ratification24e1TaskV24e1UIDZad = b.Ratification24e1TaskObjectDefectEvent24e1TaskUid
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Org2 = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1
                    ),
                    processes_by_admonition AS (
                      SELECT DISTINCT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,null AS RefusalDate
                        ,2 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(null as BIT) AS InPack
                      FROM [dbo].[RatProcStepAdmonition] rpsa
                        INNER JOIN admonitions a ON rpsa.RatProcStepAdmonitionRatProcUid = a.RatProcStepAdmonitionRatProcUid
                        INNER JOIN [dbo].[Unit] u ON rpsa.RatProcStepAdmonitionUnitUid = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rpsa.RatProcStepAdmonitionRatProcUid = su.[RatProcUid]
                        LEFT JOIN processes p ON a.RatProcStepAdmonitionRatProcUid = p.RatProcUid AND p.UnitUid = u.[UnitUid]
                      WHERE p.RatProcUid IS NULL
                            AND rpsa.RatProcStepAdmonitionTimestamp = a.RatProcStepAdmonitionTimestamp
                      ),
                    processes_by_defect AS (
                      SELECT DISTINCT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,NULL AS RefusalDate
                        ,2 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(null as BIT) AS InPack
                      FROM [dbo].[RatProcStepRatificationObjectDefectEvent24e1] rspo
                        INNER JOIN [dbo].[Unit] u ON rspo.RatProcStepRatificationObjectDefectEvent24e1UnitUid = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rspo.[RatProcStepRatificationObjectDefectEvent24e1RatProcUid] = su.[RatProcUid]
                        LEFT JOIN processes p ON rspo.RatProcStepRatificationObjectDefectEvent24e1RatProcUid = p.RatProcUid AND p.UnitUid = u.[UnitUid]
                      WHERE p.RatProcUid IS NULL
                    )
                    ,processes_total AS (
                      SELECT
                        *
                      FROM
                        processes
                    )
            SELECT COUNT(DISTINCT RatProcUid)
            FROM
              (
                SELECT p.*
                FROM [processes_total] p
                UNION ALL
                SELECT p.*
                FROM [processes_by_admonition] p
                  INNER JOIN [dbo].[RatProcStepRatificationObjectDefectEvent24e1] rpod ON p.RatProcUid = rpod.[RatProcStepRatificationObjectDefectEvent24e1RatProcUid] AND rpod.[RatProcStepRatificationObjectDefectEvent24e1UnitUid] = p.UnitUid
                WHERE rpod.[RatProcStepRatificationObjectDefectEvent24e1StateId] = 1 /*Открыт*/
                UNION ALL
                SELECT p.* FROM [processes_by_defect] p
              ) t1";

            // The query always yields exactly one row because COUNT has no GROUP BY, so the result
            // is 0 rather than null when nothing matches.
            var result = (await _sphereContext.Database.GetDbConnection().QueryFirstOrDefaultAsync<int?>(sql, new { forUserUid }));

            // How rows enter the count: steps keeps processes that have a step in state 10 whose
            // RatProcStepUnitUid equals forUserUid. processes adds one row per refusal, remark
            // refusal, prescription or in-pack task unit of those processes.
            // processes_by_admonition takes the units of the latest rejected admonitions that are
            // not already in processes, kept only with an open defect event on the same unit.
            // processes_by_defect takes defect-event units not in processes. A process reached by
            // none of these branches is not counted, even if its step matched.
            return result;
        }

        /// <summary>
        /// Получить объекты наборов, доступные пользователю по закрытым задачам
        /// </summary>
        /// <param name="forUserUid"></param>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<RatProcView>> GetClosedRatProcessesLazy(Guid forUserUid, LazyLoadArgs args, CancellationToken ct)
        {
            // The list and the count must return the same process set; the list differs in that
            // its tasks-table branches have no defect-event join, and step_unit also
            // carries RatProcGxpUnitUid. A change to one query's CTEs without the other makes the
            // page totals disagree with the rows shown.
            var sql = @"
                WITH
                    substitution(SubstitutionId,SubstUserUid,UnitUid,StartDate,EndDate,FilialFilter) AS (
                      SELECT
                        s.[SubstitutionSubstId]
                        ,s.[SubstitutionSubstUserUid]
                        ,s.[SubstitutionUnitUid]
                        ,s.[SubstitutionStart]
                        ,s.[SubstitutionEnd]
                        ,s.[SubstitutionFilialFilter]
                      FROM [dbo].[Substitution] s
                      WHERE s.[SubstitutionUserUid] = @forUserUid
                            AND s.[SubstitutionOpen] = 1
                    )
                    ,steps AS (
                      SELECT
                        s.RatProcStepRatProcUid
                        ,MAX(s.RatProcStepEnd) AS RatProcStepEnd
                      FROM [dbo].[RatProcStep] s
                      WHERE s.[RatProcStepRatStateId] = 10 -- утвержден
                            AND s.[RatProcStepUnitUid] = @forUserUid
                      GROUP BY s.RatProcStepRatProcUid
                    )
                    ,step_unit AS (
                      SELECT
                        s.RatProcUid
                        ,s.RatProcNumber
                        ,s.RatProcStarted
                        ,s.RatProcName
                        ,s.RatProcRatStateId
                        ,s.RatProcGxpUnitUid
                      FROM [dbo].[RatProc] s
                        INNER JOIN steps p ON s.RatProcUid = p.RatProcStepRatProcUid
                    )
                    ,admonitions AS (
                      SELECT
                        rpsa.RatProcStepAdmonitionRatProcUid
                        ,MAX(rpsa.RatProcStepAdmonitionTimestamp) AS RatProcStepAdmonitionTimestamp
                      FROM [dbo].[RatProcStepAdmonition] rpsa
                      WHERE  rpsa.RatProcStepAdmonitionAdmStateId = 3 -- отклонено
                            AND rpsa.RatProcStepAdmonitionRatProcUid IN (SELECT RatProcUid
                                                                         FROM [step_unit])
                      GROUP BY rpsa.RatProcStepAdmonitionRatProcUid
                    )
                    ,processes AS (
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN g.RatProcConcessionRefusalDateInEvent IS NOT NULL
                        THEN CONVERT(varchar, g.RatProcConcessionRefusalDateInEvent, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].[RatProcConcessionRefusal] g
                        INNER JOIN [dbo].[Unit] u ON g.[RatProcConcessionRefusalUnitUid] = u.[UnitUid]
                        INNER JOIN [step_unit] su ON g.[RatProcConcessionRefusalRatProcUid] = su.[RatProcUid]

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN rpr.RatProcRemarkRefusalDateInEvent IS NOT NULL
                        THEN CONVERT(varchar, rpr.RatProcRemarkRefusalDateInEvent, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].RatProcRemarkRefusal rpr
                        INNER JOIN [dbo].[Unit] u ON rpr.[RatProcRemarkRefusalUnitUid] = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rpr.[RatProcRemarkRefusalRatProcUid] = su.[RatProcUid]

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN rpsp.RatProcStepPrescriptionDateInEvent IS NOT NULL
                        THEN CONVERT(varchar, rpsp.RatProcStepPrescriptionDateInEvent, 1)
                         ELSE '' END AS RefusalDate
                        ,0 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(0 as BIT) AS InPack
                      FROM [dbo].[RatProcStepPrescription] rpsp
                        INNER JOIN [dbo].[Unit] u ON rpsp.[RatProcStepPrescriptionUnitUid] = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rpsp.[RatProcStepPrescriptionRatProcUid] = su.[RatProcUid]

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1InitiatorOrg = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Executor1Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Executor2Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Sig1Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Sig2Org = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1

                      UNION ALL
                      SELECT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,CASE WHEN a.ratification24e1TaskV24e1DateStart IS NOT NULL
                        THEN CONVERT(varchar, a.ratification24e1TaskV24e1DateStart, 1)
                         ELSE '' END AS RefusalDate
                        ,1 AS defect  --дефекты
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(1 as BIT) AS InPack
                      FROM [dbo].[Ratification24e1TaskV24e1] a
                        INNER JOIN [dbo].[Unit] u ON a.ratification24e1TaskV24e1Org2 = u.[UnitUid]
                        INNER JOIN [step_unit] su ON a.ratification24e1TaskV24e1RatProcUid = su.[RatProcUid]
                      WHERE a.ratification24e1TaskV24e1IsInPack = 1
                    ),
                    processes_by_admonition AS (
                      SELECT DISTINCT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,null AS RefusalDate
                        ,2 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(null as BIT) AS InPack
                      FROM [dbo].[RatProcStepAdmonition] rpsa
                        INNER JOIN admonitions a ON rpsa.RatProcStepAdmonitionRatProcUid = a.RatProcStepAdmonitionRatProcUid
                        INNER JOIN [dbo].[Unit] u ON rpsa.RatProcStepAdmonitionUnitUid = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rpsa.RatProcStepAdmonitionRatProcUid = su.[RatProcUid]
                        LEFT JOIN processes p ON a.RatProcStepAdmonitionRatProcUid = p.RatProcUid AND p.UnitUid = u.[UnitUid]
                      WHERE p.RatProcUid IS NULL
                            AND rpsa.RatProcStepAdmonitionTimestamp = a.RatProcStepAdmonitionTimestamp
                      ),
                    processes_by_defect AS (
                      SELECT DISTINCT
                        su.RatProcUid
                        ,su.RatProcNumber
                        ,su.RatProcStarted
                        ,su.RatProcName
                        ,su.RatProcRatStateId
                        ,NULL AS RefusalDate
                        ,2 AS defect
                        ,u.UnitUid
                        ,u.UnitNumber
                        ,CAST(null as BIT) AS InPack
                      FROM [dbo].[RatProcStepRatificationObjectDefectEvent24e1] rspo
                        INNER JOIN [dbo].[Unit] u ON rspo.RatProcStepRatificationObjectDefectEvent24e1UnitUid = u.[UnitUid]
                        INNER JOIN [step_unit] su ON rspo.[RatProcStepRatificationObjectDefectEvent24e1RatProcUid] = su.[RatProcUid]
                        LEFT JOIN processes p ON rspo.RatProcStepRatificationObjectDefectEvent24e1RatProcUid = p.RatProcUid AND p.UnitUid = u.[UnitUid]
                      WHERE p.RatProcUid IS NULL
                    )
                    ,processes_total AS (
                      SELECT
                        *
                      FROM
                        processes
                    )
            SELECT DISTINCT
                RatProcUid
                ,RatProcNumber
                ,Started
                ,RatProcName
                ,ratStateId
            FROM
              (
                SELECT
                  RatProcUid
                  ,RatProcNumber
                  ,RatProcStarted as Started
                  ,RatProcName
                  ,RatProcRatStateId as ratStateId
                FROM [processes_total] p
                UNION ALL
                SELECT
                  RatProcUid
                  ,RatProcNumber
                  ,RatProcStarted as Started
                  ,RatProcName
                  ,RatProcRatStateId as ratStateId
                FROM [processes_by_admonition] p
                  INNER JOIN [dbo].[RatProcStepRatificationObjectDefectEvent24e1] rpod ON p.RatProcUid = rpod.[RatProcStepRatificationObjectDefectEvent24e1RatProcUid] AND rpod.[RatProcStepRatificationObjectDefectEvent24e1UnitUid] = p.UnitUid
                WHERE rpod.[RatProcStepRatificationObjectDefectEvent24e1StateId] = 1 /*Открыт*/
                UNION ALL
                SELECT
                  RatProcUid
                  ,RatProcNumber
                  ,RatProcStarted as Started
                  ,RatProcName
                  ,RatProcRatStateId as ratStateId
                FROM [processes_by_defect] p
              ) t1
            ORDER BY Started DESC
            OFFSET @PageSize * (@Page - 1) ROWS FETCH NEXT @PageSize ROWS ONLY";

            // Page is taken as 1-based by the OFFSET expression: Page 1 with PageSize 20 skips 0
            // rows, Page 3 skips 40. A Page of 0 gives a negative offset, which SQL Server
            // rejects, and a PageSize of 0 also fails in FETCH NEXT.
            var result = await _sphereContext.Database.GetDbConnection().QueryAsync<RatProcView>(sql, new { forUserUid, args.Page, args.PageSize });

            // Only five columns reach RatProcView, renamed so that RatProcStarted becomes Started
            // and RatProcRatStateId becomes ratStateId. DISTINCT over those five collapses the
            // per-unit rows, so each process is one row before paging. Rows with equal Started
            // have no fixed order among themselves, so they may move between pages from one
            // request to the next.
            return result;
        }

        /// <summary>
        /// Получить первую дату согласования для объекта
        /// </summary>
        /// <param name="ratObjUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DateTime?> GetRatProcessFirstDate(Guid ratObjUid, CancellationToken ct)
        {
            // Takes the earliest of three dates for an object: the start of an enabled
            // configuration in state 10, and the creation of a refusal or prescription tied to any
            // of its configurations. MIN ignores the null each empty branch yields, so the result
            // is null only when no branch has a date.
            var sql = @"
                WITH
                    conf AS (
                      SELECT
                        [RatProcConfUid] AS confUid
                      FROM RatProcConf c
                        INNER JOIN RatProcStepConf c1 ON c.[RatProcConfUid] = c1.[RatProcStepConfRatProcConfUid]
                      WHERE RatProcStepConfRatObjUid = @ratObjUid
                    )
                     ,date_set AS (
                      SELECT MIN([RatProcConfStart]) AS fdates FROM conf
                        INNER JOIN [RatProcConf] a ON conf.confUid = a.RatProcConfUid AND a.[RatProcConfIsEnabled] = 1 AND a.[RatProcConfRatStateId] = 10

                      UNION ALL
                      SELECT MIN(rpr.[RatProcRemarkRefusalDateCreation]) AS fdates
                      FROM [RatProcRemarkRefusal] rpr
                        INNER JOIN conf ON conf.confUid = rpr.[RatProcRemarkRefusalConfUid]

                      UNION ALL
                      SELECT MIN(rpsp.[RatProcStepPrescriptionDateCreation]) AS fdates
                      FROM [RatProcStepPrescription] rpsp
                        INNER JOIN conf ON conf.confUid = rpsp.[RatProcStepPrescriptionConfUid]
                    )
            SELECT MIN(fdates) FROM date_set";

            // ExecuteScalarAsync reads the single MIN value; the cancellation token is not passed
            // on.
            var result = await _sphereContext.Database.GetDbConnection().ExecuteScalarAsync<DateTime?>(sql, new { ratObjUid });

            // The configuration branch requires the configuration itself to be enabled and in
            // state 10. Refusals and prescriptions count for any configuration linked to the
            // object. conf can list one configuration several times when it has several
            // step-configuration rows for the object; the repeats do not change any MIN. Example:
            // when a prescription was created before the configuration's start, the prescription's
            // creation date is returned.
            return result;
        }

        /// <summary>
        /// The Any with equality over Ratification24e1TaskObjectRatObjUids becomes a membership
        /// test in the query. There is no grouping, so one entry comes back per matching row and
        /// Records is not set. The nested RatProcess gets only Uid, ProcessNumber, Started, Name
        /// and ratStateId, read through RatObjRatProc. ToListAsync runs without ct.
        /// </summary>
        public async Task<IEnumerable<RatProcessObject>> GetRatificationObjectsByObj(Guid objUid, CancellationToken ct)
        {
            // Matches objects whose uid list contains objUid; the nested process fields come from
            // the RatObjRatProc navigation.
            var result = await _sphereContext.RatObjects
                .Where(x => x.Ratification24e1TaskObjectRatObjUids.Any(y => y == objUid))
                .AsNoTracking()
                .Select(x => new RatProcessObject
                {
                    RatProcessUid = x.RatObjRatProcUid,
                    NodeKindId = x.RatObjNodeKindId,
                    RatProcess = new RatProcView()
                    {
                        Uid = x.RatObjRatProcUid,
                        ProcessNumber = x.RatObjRatProc.RatProcNumber,
                        Started = x.RatObjRatProc.RatProcStarted,
                        Name = x.RatObjRatProc.RatProcName,
                        ratStateId = x.RatObjRatProc.RatProcRatStateId
                    }
                })
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Example: for one node kind, class A rows with counts 2 and 5 and a class B row with
        /// count 4 give two entries, 7 and 4. The class members are grouping keys but are not
        /// copied, so the two entries share RatProcessUid and NodeKindId and differ only in
        /// Records. No ordering is applied and ct is not passed.
        /// </summary>
        public async Task<IEnumerable<RatProcessObject>> GetRatificationObjectsByProc(Guid procUid, CancellationToken ct)
        {
            // Groups also by object class, so one node kind can give several entries, each with
            // the summed record count of its class.
            var result = await _sphereContext.RatObjects
                .AsNoTracking()
                .Where(x => x.RatObjRatProcUid == procUid)
                .GroupBy(x => new { x.RatObjRatProcUid, x.RatObjObjClassId, x.RatObjObjClassUid, x.RatObjNodeKindId })
                .Select(x => new RatProcessObject
                {
                    RatProcessUid = x.Key.RatObjRatProcUid,
                    NodeKindId = x.Key.RatObjNodeKindId,
                    Records = x.Sum(y => y.RatObjRecordsCount)
                })
                .ToListAsync();

            return result;
        }

        // from RatificationRepository.AddStep.cs

    public async Task<bool?> RatProcessNewStepAsync(RatProcStepView newStepData, CancellationToken ct)
    {
        // result carries the outcome. It is null when nothing was created or a check or lookup
        // failed, and true once a process or step change went through. It is false only through
        // the early return when the user holds no responsible rows. The switch decides by whether
        // the request already names a process.
        bool? result = null;
        // Если мы прислали uid, значит процесс уже существует, иначе - мы получили запрос от отправителя на создание
        switch (newStepData.RatProcessUid)
        {
            // В этом случае пришел запрос на создание шага
            case null:

                // Нужно найти пользователя, который впервые запустил процесс
                var firstResponsible = await _userService.FindById(newStepData.Responsible.First(), ct);
                // Далее - нужно вычислить все доступные переходы состояний.
                var workflowRunningTransitions = new List<GetAvailableStepsResult>();

                // Responsible.First() throws on an empty list before anything is written, and that
                // first id alone decides the transitions for the whole new process. Users of type
                // Sphere get every transition from FromStep. Other users get only those
                // transitions whose Roles share a RoleId with one of their SecUserRoles.
                if (firstResponsible.UserType == SphereUserType.Sphere)
                {
                    // ToList fixes the transitions once, so the later First calls and the loop
                    // read the same list without asking the workflow again.
                    workflowRunningTransitions = _workflows.GetAvailableSteps(newStepData.FromStep).ToList();

                }
                else
                {
                    var secuserRoles = firstResponsible.SecUserRoles.Select(x => x.Role).ToArray();
                    // Example: a user with roles 2 and 5 keeps a transition listing roles 5 and 9
                    // and drops one listing only 7. If no transition is kept, the create path
                    // writes nothing and the method returns null.
                    workflowRunningTransitions = _workflows.GetAvailableSteps(newStepData.FromStep)
                        .Where(x => x.Roles.Any(y => secuserRoles.Contains(y.RoleId))).ToList();
                }

                // Теперь выбрав допустимый переход, мы можем начать процесс и все шаги

                if (workflowRunningTransitions.Any())
                {
                    // Этап 1 - создание процесса
                    var activeAction =
                        (WorkflowActionsEnum) workflowRunningTransitions.First().AvailableActions.First();
                    // The first action of the first allowed transition becomes the process state.
                    // The same action later becomes FromStep of every default step through a cast
                    // to WorkflowStatesEnum, so both enums need equal numeric values for those
                    // members. DateCreate takes local server time.
                    RatProcess ratProcess = new RatProcess
                    {
                        Uid = Guid.NewGuid(),
                        PatientUid = newStepData.PatientUid,
                        DateCreate = DateTime.Now,
                        State = activeAction
                    };
                    // The process is added and saved on its own before any step exists. A later
                    // failure in step creation leaves this process saved, with result set to null.
                    var createdRatProcess = await _sphereContext.RatProcess.AddAsync(ratProcess, ct);
                    await _sphereContext.SaveChangesAsync(ct);
                    // result turns true as soon as the process row is saved; only the failure
                    // branches below set it back to null.
                    result = true;
                    // Этап 2 - создания шагов
                    if (createdRatProcess != null)
                    {
                        // Созданный процесс добавляем в шаг

                        newStepData.RatProcessUid = createdRatProcess.Entity.Uid;
                        // The request object is reused as the first step after RatProcessUid is
                        // set on it, so the caller's instance comes back changed.
                        var createdStep = await AddRatProcStepAsync(newStepData, ct);
                        
                        if (createdStep != null)
                        {
                            // The new step has no responsible rows yet: the users are those the request names.
                            var usersKeys = newStepData.Responsible.ToArray();
                            // Добавляем каждый взаимодейтсвующий юзер в лист ответственных, чтобы за ним закрепился
                            foreach (var userId in usersKeys)
                            {

                                // Casting the step's nullable Uid throws if AddRatProcStepAsync
                                // returned a step without one.
                                var ratProcStepResponsible = new RatProcessStepResponsible()
                                {
                                    UserKey = userId,
                                    RatProcessStepUid = (Guid)createdStep.Uid
                                };
                                // Adds one responsible row per user key in the request, in request
                                // order; a key listed twice is added twice.
                                await _sphereContext.AddAsync(ratProcStepResponsible, ct);
                                // The synchronous SaveChanges runs once per user inside the loop
                                // and also saves anything else pending in the context.
                                _sphereContext.SaveChanges();
                            }
                            // Теперь примерную заглушку на будущие шаги
                    
                            foreach (var workflowRunningTransition in workflowRunningTransitions.ToList())
                            {
                                // Заглушка с ответственными, которые далее будут переназначены
                                var defaultResponsible = new RatProcStepView()
                                {
                                    FromStep = (WorkflowStatesEnum)activeAction,
                                    ToStep =  workflowRunningTransition.AvailableSteps.First(),
                                    IsCurrent = false,
                                    ParentUid = createdStep.Uid,
                                    RatProcessUid = createdRatProcess.Entity.Uid,
                                    ActionType = (WorkflowActionsEnum)workflowRunningTransition.AvailableActions.First(),
                                    Responsible = workflowRunningTransition.Roles.Select(r=>r.RoleId).ToArray()
                                };
                                // Creates one default step per allowed transition. Each is a child
                                // of the first step through ParentUid and is not current. Its
                                // ToStep is the transition's first target state, and its
                                // Responsible holds role ids rather than user keys. Example: two
                                // allowed transitions give two default steps.
                                var createdStepDefault = await AddRatProcStepAsync(defaultResponsible, ct);
                                if (createdStepDefault != null)
                                {

                                    // Формирую заглушку для ответственного, которого затем назначу отдельными запросами

                                    var workflowResponsibleData = workflowRunningTransition.Roles.Select(
                                        x => new RatProcessStepResponsible()
                                        {
                                            Title = $"Заглушка этапа {createdStepDefault.Uid}",
                                            RatProcessStepUid = createdStepDefault.Uid.Value,
                                            UserKey = -1
                                        }).ToList();

                                    // Each role of the transition gives one responsible row with
                                    // UserKey -1 and a title built from the default step's uid.
                                    // The default branch later removes a row described by these
                                    // same three values.
                                    await _sphereContext.BulkInsertAsync(workflowResponsibleData, cancellationToken: ct);
                                    result = true;
                                }
                                else
                                {
                                    result = null;
                                    // break leaves the foreach, not the switch. Default steps
                                    // created before the failure stay saved, and the method
                                    // returns null.
                                    break;
                                }

                            }
                        }
                        else
                        {
                            // The process row saved above stays in the database without steps.
                            result = null;
                        }
                    }
                    else
                    {
                        result = null;
                        _logger.LogError($"Ошибка добавления процесса аттестации {ratProcess.Uid}");
                    }
                }
                // With no allowed transition, the case ends here having written nothing, and
                // result is still null.
                break;
            // В этом случае мы должны найти процесс и переназначить всем ответственным за него следующий шаг согласно обработке вебхука через новый шаг
            default:
                // Этап 1 - получить обрабатываемый процесс аттестации
                var ratificationProcess = await _sphereContext.RatProcess
                    .Include(x => x.RatProcessStepList)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Uid == newStepData.RatProcessUid, ct);
                // Он должен содержать последний шаг со статусом - введен
                if (ratificationProcess != null && ratificationProcess.State == WorkflowStatesEnum.Entered)
                {
                    // Есть процесс
                    // Теперь нам нужно получить его текущий шаг
                    var currentStep = ratificationProcess.RatProcessStepList.MaxBy(x => x.DateAdd) ??
                                      throw new Exception();
                    // currentStep is the step with the latest DateAdd. An empty step list makes
                    // MaxBy return null, and the ?? above then throws a plain Exception that
                    // reaches the caller. The process was loaded untracked with its steps and had
                    // to be in state Entered to get here.
                    if (currentStep != null)
                    {
                        // Имея текущий шаг, мы можем сравнить кто является работником
                        // Нам нужно получить список всех процессов, в которых является ответственным пользователь

                        var usersStepProcessSteps = _sphereContext.RatProcessStepResponsible
                            .Where(x => x.UserKey == newStepData.UserKey).AsNoTracking()
                            .Select(r => r.RatProcessStepUid).ToArray();
                        // Пользователь определен - может работать с процессами
                        if (usersStepProcessSteps.Any())
                        {
                            // The access test only asks whether the user holds a responsible row
                            // on any step at all; it is not limited to this process or to
                            // currentStep. workflowRunningTransitions is the variable declared in
                            // the other switch section, since all sections of a switch share one
                            // scope, and it gets a fresh value here.
                            workflowRunningTransitions = _workflows.GetAvailableSteps(newStepData.FromStep).ToList();

                            // Loads every non-current step of the process with its responsible
                            // list, untracked and synchronously. The list below is therefore a
                            // snapshot taken before the deletes and inserts.
                            var pendingStepWithResponsible = _sphereContext.RatProcStepView
                                .Include(x => x.StepResponsibleList)
                                .AsNoTracking()
                                .Where(x => x.IsCurrent != true && x.RatProcessUid == newStepData.RatProcessUid)
                                .ToList();
                            
                            // Перебрать все назначенные шаги
                            foreach (var process in pendingStepWithResponsible)
                            {
                                if (!process.IsCurrent)
                                {
                                    // Есть ответственные
                                    if(process.StepResponsibleList.Count > 0)
                                    {
                                        // For each pending step with responsible rows, a row with
                                        // the default title, the step's uid and UserKey -1 is
                                        // passed to BulkDeleteAsync. The snapshot's rows are then
                                        // written back with BulkInsertAsync, keeping their UserKey
                                        // and Title. Example: a step loaded with two rows gets two
                                        // rows inserted from the snapshot.
                                        await _sphereContext.BulkDeleteAsync(new[]
                                        {
                                            new RatProcessStepResponsible()
                                            {
                                                // The title is built exactly as it was when the
                                                // default rows were created, from the step uid.
                                                Title = $"Заглушка этапа {process.Uid}",
                                                RatProcessStepUid = process.Uid.Value,
                                                UserKey = -1
                                            }
                                        }, ct);
                                        var inserted = process.StepResponsibleList.Select(responsible => new RatProcessStepResponsible()
                                        {
                                            RatProcessStepUid = (Guid) process.Uid,
                                            UserKey = responsible.UserKey,
                                            Title = responsible.Title
                                        }).ToArray();
                                        await _sphereContext.BulkInsertAsync(inserted,cancellationToken: ct);
                                    }
                                }
                            }
                            // result is true also when there were no pending steps or none of them
                            // had responsible rows.
                            result = true;

                        }
                        else
                        {
                            //отказано - доступов нет
                            return false;
                        }
                    }
                    else
                    {
                        result = null;
                    }

                } //проверки
                else
                {
                    // A missing process, or one whose State is not Entered, gives null without any
                    // write.
                    result = null;
                }

                break;
        }

        return result;
    }

        // from RatificationRepository.ProcLists.cs
    
    /// <summary>
    /// Получить процессы согласования по идентификатору объекта
    /// </summary>
    /// <param name="objUid">Идентификатор объекта</param>
    /// <param name="ct">Отмена операции</param>
    /// <returns>Процессы согласования</returns>
    public async Task<IEnumerable<RatProcView>> GetRatProcsByObjId(Guid objUid, CancellationToken ct = default)
    {
        // This method has no try/catch, so database errors and cancellation reach the caller
        // instead of being logged and turned into null.
        var results = await _sphereContext.RatProcView
            .Include(r => r.RatProcessXtResponsiblelist)
            .AsNoTracking()
            .Where(r => r.ObjUid == objUid)
            .ToArrayAsync(ct);

        // Include brings each view's responsible list in the same query; an ObjUid that no view
        // carries gives an empty array.
        return results;
    }

        // from RatificationRepository.Processes.cs

        /// <summary>
        /// Поиск нарушений согласований
        /// </summary>
        public async Task<IEnumerable<RatProcessDeadlockReport>?> FindRatProcessesViolationsAsync(CancellationToken ct)
        {
            try
            {
                var ratDocs = await _sphereContext.RatesDocumentWithDateRemain.AsNoTracking().ToArrayAsync(ct);


                return null;
            }
            catch (Exception ex)
            {
                // Cancellation is logged here as an error too.
                _logger.LogError(ex, "Ошибка поиска нарушений согласований");
                return null;
            }

        }

        // from RatificationRepository.DeadlockReports.cs

        /// <summary>
        /// Поиск процессов по фильтру и признакам избранного.
        /// </summary>
        /// <param name="favType">Тип избранного</param>
        public async Task<IEnumerable<RatProcView>> SearchAsync(Guid userUid, int favType, int searchLimit, CancellationToken ct = default)
        {
            // As with the report above, errors are logged and null is returned instead of an
            // exception.
            try
            {
                // This is a left join on a composite anonymous key, so member names and types must
                // match on both sides. Only favourite rows for this user, this favType and an
                // ElementaryTypeJournal of 0 match. A card with several such rows appears once per
                // row.
                var query = from rp in _sphereContext.RatSplitView
                    join pf in _sphereContext.Set<RatProcessFavorite>().AsNoTracking()
                        on new { p = rp.Uid, t = favType, u = userUid, e = 0 } equals
                        new { p = pf.ProcUid, t = pf.FavType, u = pf.UserUid, e = pf.ElementaryTypeJournal } into gj
                    from rp_pf in gj.DefaultIfEmpty()
        
                    select new
                    {
                        // HasUserFlag comes from whether a favourite row was found for the card.
                        RatProcess = rp,
                        RatProcessFavorite = rp_pf
                    };
        
                // ToQueryString renders the SQL that EF Core would send for the join at this
                // point, without running it. The ordering, limit and projection added below are
                // not part of that text.
                var ts_sql = query.ToQueryString();
                Console.WriteLine(ts_sql);
                // Sorting comes before Take so that the limit keeps the newest cards by
                // ViewDateAdd. A searchLimit of 0 yields an empty result.
                var res = await query
                    .OrderByDescending(x => x.RatProcess.ViewDateAdd)
                    .Take(searchLimit)
                    .Select(x => new RatProcView()
                    {
                        Uid = x.RatProcess.Uid,
                        Name = x.RatProcess.Name,
                        ArchDocUid = x.RatProcess.ArchDocUid,
                        LogProcUid = x.RatProcess.LogProcUid,
                        DateAdd = x.RatProcess.DateAdd,
                        Number = x.RatProcess.Number,
                        DateDoc = x.RatProcess.DateDoc,
                        DateClose = x.RatProcess.DateClose,
                        IsPaused = x.RatProcess.IsPaused,
                        IsArchive = x.RatProcess.IsArchive,
                        IsUseTimer = x.RatProcess.IsUseTimer,
                        TimerDateStart = x.RatProcess.TimerDateStart,
                        PrevProcUid = x.RatProcess.PrevProcUid,
                        StateId = x.RatProcess.StateId,
                        RatDocName = x.RatProcess.RatDocName,
                        RatDocHref = x.RatProcess.RatDocHref,
                        RatDocMimeType = x.RatProcess.RatDocMimeType,
                        CreatorUid = x.RatProcess.CreatorUid,
                        CreatorName = x.RatProcess.CreatorName,
                        CreatorAccount = x.RatProcess.CreatorAccount,
                        Params = x.RatProcess.Params,
                        UserFavoritesCount = x.RatProcess.UserFavoritesCount,
                        UserSubscribersCount = x.RatProcess.UserSubscribersCount,
                        DocsCount = x.RatProcess.DocsCount,
                        StepDepth = x.RatProcess.StepDepth,
                        DocIndex = x.RatProcess.DocIndex,
                        FinishTranslationFlag = x.RatProcess.FinishTranslationFlag,
                        LogProcUid2 = x.RatProcess.LogProcUid2,
                        LogProcUid3 = x.RatProcess.LogProcUid3,
                        HasUserFlag = x.RatProcessFavorite != null,
                        FooterState = x.RatProcess.FooterState,
                        ShortName = x.RatProcess.ShortName,
                        ViewDateAdd2 = x.RatProcess.ViewDateAdd,
                        HumanDeadline = x.RatProcess.HumanDeadline,
                        StateName = x.RatProcess.StateName
                    })
                    .ToArrayAsync(ct);

                return res;
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка поиска карточек");
            }

            // This line is reached only after a logged exception, so null means failure, while a
            // search with no match gives an empty array.
            return null;
        }

        // from RatificationRepository.Delete.cs

    /// <summary>
    /// Старт процесса согласования
    /// </summary>
    public async Task<RatProcView?> StartProcess(Guid procUid, Guid userUid, Guid docVersUid, Guid objUid,
        CancellationToken ct)
    {
	    // Declared outside the try so that the loaded array can be used after it; the catch
	    // returns on failure.
	    RatProcessStep[] steps;

	    try
	    {
		    // All steps of the process are loaded tracked, not just the start step. The later
		    // Single, the status change and NextProcStateCheck all work on this one array.
		    steps = await _sphereContext.RatProcessStep.Where(x => x.ProcUid == procUid)
			    .ToArrayAsync(cancellationToken: ct);
	    }
	    catch (Exception e)
	    {
		    _logger.LogError(e, $"Ошибка получения этапов по процессу {procUid}");
		    // A failed load, cancellation included, is logged and gives null before anything has
		    // been changed.
		    return null;
	    }

	    // Single throws unless exactly one step has order 0, status Created and type Start. It
	    // sits outside both try blocks, so a process already started or lacking a start step
	    // raises to the caller instead of being logged and returning null.
	    var stepUid =
		    steps.Single(x => x is { OrderNum: 0, Status: (int)ProcStepStatus.Created, StepType: (int)StepAlgorithm.Start })
			    .Uid;

	    try
	    {
		    // SingleOrDefaultAsync throws if two processes share the uid. That exception, like
		    // every other one in this block, is logged by the catch and turns into null.
		    var processInfo =
			    await _sphereContext.RatProcess.SingleOrDefaultAsync(x => x.Uid == procUid, cancellationToken: ct);

		    // The author is read untracked and used for history and for the returned view. When no
		    // user has the uid, author!.PersonFullName throws while the view is built, after the
		    // writes above, and the catch returns null.
		    var author = await _sphereContext.SecUser.AsNoTracking()
			    .SingleOrDefaultAsync(x => x.Uid == userUid, cancellationToken: ct);

		    // CreateProcObject runs before the start step is changed, so if it throws, the start
		    // step is still in Created status in the database.
		    await CreateProcObject(objUid, procUid, userUid, ct);

		    // This is the tracked instance loaded above, so the status change below is persisted
		    // by SaveChangesAsync.
		    var step = steps.Single(x => x.Uid == stepUid);

		    // These assignments change the tracked step object that also sits in the steps array,
		    // and DtEnd is stamped in UTC.
		    step.Status = (int)ProcStepStatus.Complited;
		    step.DtEnd = DateTime.UtcNow;
		    step.IsInFuture = false;

		    // The start step must be saved as completed before NextProcStateCheck, which receives
		    // the same steps array and the updated step.
		    await _sphereContext.SaveChangesAsync(ct);

		    // procUid is reassigned only for the log message in the catch; when the process is
		    // missing it keeps the passed value.
		    procUid = processInfo?.Uid ?? procUid;

		    await NextProcStateCheck(steps, step, ct);

		    // The null-forgiving operator does not guard anything: a missing process throws
		    // NullReferenceException here, after the start step has already been saved as
		    // completed. The catch then logs it and returns null with that change kept.
		    if (processInfo!.IsToSaveHist is true)
		    {
			    // History is written only when IsToSaveHist is exactly true; false and null skip
			    // it. It receives the start step's uid and the author as loaded, which may be
			    // null.
			    await SaveCurrentActionInHistAsync(processInfo, step.Uid, author, ct);
		    }

		    // The view gets a fresh Uid on each call, so it does not identify any stored row.
		    return new RatProcView
		    {
			    Uid = Guid.NewGuid(),
			    ActCode = step.ActCode is not null ? (long)step.ActCode : default,
			    ActName = step.ActName,
			    AdmonitionCount = 0,
			    AlgorithmVersion = processInfo?.AlgorithmVersion,
			    Author = author!.PersonFullName,
			    AuthorUid = author.Uid,
			    AuthorUser = author.UserName,
			    AuthorUserICS = author.UserIcs,
			    AuthorUserType = author.UserType is not null ? (long)author.UserType : null,
			    AuthorUserWorkplace = author.UserWorkplace,
			    Comment = null,
			    DocCode = processInfo?.DocCode,
			    DocName = processInfo!.DocName,
			    DocUid = processInfo.DocUid,
			    DocVersUid = processInfo.DocVersUid,
			    DtCreate = processInfo.DtCreate,
			    DtDocCreate = processInfo.DtVersCreate,
			    DtEnd = null,
			    DtStart = processInfo.DtCreate,
			    FileSize = processInfo.FileSize,
			    Message = processInfo.Message,
			    FileUid = processInfo.FileUid,
			    FileName = processInfo.FileName,
			    FileExt = processInfo.FileExt,
			    FileMask = processInfo.FileMask,
			    ParentFileName = processInfo.ParentFileName,
			    ParentFileUid = processInfo.ParentFileUid,
			    ParentProcUid = processInfo.ParentProcUid,
			    Manual = processInfo.Manual,
			    Mvto = processInfo.Mvto,
			    ObjAccessLevel = processInfo.ObjAccessLevel,
			    ObjCode = processInfo.ObjCode,
			    ObjName = processInfo.ObjName,
			    ObjUid = processInfo.ObjUid
		    };
	    }
	    catch (Exception e)
	    {
		    // The catch covers everything after the step load. By the time it runs, the object
		    // creation and the completed start step may already be saved.
		    _logger.LogError(e, $"Ошибка старта согласования {procUid}");
		    return null;
	    }
    }

        // from RatificationRepository.Close.cs

        public async Task CreateProcStepsSuperLoop(
            IEnumerable<RatProcessStep> steps,
            string? processName,
            CancellationToken ct)
        {
            // Steps are handled one at a time, with each await finished before the next. A single
            // DbContext needs this because it does not allow concurrent operations. The view has
            // to match both the step uid and UserFiosName.
            foreach (var item in steps)
            {
                // FirstAsync throws when no view matches both the step uid and the user name, and
                // nothing here catches it, so one unmatched step stops the loop for every later
                // step.
                var view = await _sphereContext.RatProcStepView.FirstAsync(v =>
                    v.Uid == item.RatProcStepUid &&
                    v.FiosName == item.UserFiosName,
                    ct);

                // Each step is only queued with AddAsync; nothing here calls SaveChangesAsync, so
                // the steps are not written until the caller saves the context.
                if (await CreateProcStepAndAlarm(view, processName, ct))
                    await _sphereContext.RatProcessStep.AddAsync(item, ct);
                else
                    _logger.LogWarning("Отмена создания этапа согласования " + view.StepName + " пользователя " + view.FiosName);
            }
        }

        // from RatificationRepository.PartialUpdate.cs
        /// <summary>
        /// Finds the template mapped to a goods category; if the category has no mapping, the
        /// template coded "default" is used. Both lookups skip global query filters, and each
        /// throws if no row matches.
        /// </summary>
        public async Task<RatProcessTemplate> GetAppropriateTemplate(Guid tmcCategory)
        {
            // The Guid? cast in Select lets FirstOrDefaultAsync report a missing mapping as null,
            // which the branch below tests. With several mappings for one category, the first one
            // returned is used, as no ordering is given.
            var appTemplateUid = await _sphereContext
                .RatProcessDettmcAppropriateTemplateList
                .IgnoreQueryFilters()
                .Where(rdtat => rdtat.TmcCategoryUid == tmcCategory)
                .Select(rdtat => (Guid?)rdtat.RatProcTemplateUid)
                .FirstOrDefaultAsync();

            // Example: an unmapped category loads the template whose Code is default, and a mapped
            // one loads the template with the mapped Uid. Neither lookup takes a cancellation
            // token.
            var template = appTemplateUid is null
            ? await _sphereContext.RatProcessTemplate.IgnoreQueryFilters().FirstAsync(rt => rt.Code == "default")
            : await _sphereContext.RatProcessTemplate.IgnoreQueryFilters().FirstAsync(rt => rt.Uid == appTemplateUid);

            return template;
        }


        // from RatificationRepositoryGet.cs

    
    /// <summary>
    /// Finds the process whose responsible list holds the given step; null when no process has it
    /// or the query fails.
    /// </summary>
    public async Task<RatProcView> GetByAction(Guid stepUid, CancellationToken ct = default)
    {
        try
        {
            // Include loads the whole responsible list of the found view, not only the row that
            // holds the step. Without an OrderBy, if several views hold the step, which one comes
            // back is not fixed.
            return await _sphereContext.RatProcView
                .AsNoTracking()
                .Include(r=>r.RatProcessXtResponsiblelist)
                .FirstOrDefaultAsync(x =>x.RatProcessXtResponsiblelist.Any(r=>r.RatProcessActionUid == stepUid), ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процесса согласования {stepUid}");
            return null;
        }
    }

    /// <summary>
    /// Returns the planned work end date of the document at its current notify stage, or null when
    /// none is set.
    /// </summary>
    public async Task<DateTime?> GetObjDocPlanEndWork(Guid ratObjUid, CancellationToken ct = default)
    {
        // GetStage4Notify is called synchronously with this context and the object uid. Its result
        // has to equal RatDoc.Stage for a record to match.
        var stage = Pelrinor.Sphere.Api.Services.Documents.Helpers.GetStage4Notify(_sphereContext, ratObjUid);
        // Without a stage to notify there is no plan date to look up, so null is returned before
        // querying.
        if (stage == null) return null;
        
        // Only a record for the same stage with the entered data type and a non-null plan date
        // counts; the first such match wins.
        var rdoc = await _sphereContext.RatDoc.FirstOrDefaultAsync(q => q.ObjUid == ratObjUid && q.Stage == stage && q.TypeData == (int)Enums.ActionDataType.Введен
                                                                    && q.PlanDate != null, ct);
        return rdoc?.PlanDate;
    }

    }
}
