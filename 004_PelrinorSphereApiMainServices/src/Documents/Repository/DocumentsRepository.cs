using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Extensions.Caching;
using Pelrinor.Sphere.Api.Main.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Main.Handlers.Exceptions.Exceptions;
using Pelrinor.Sphere.Api.Main.Services.Actions;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class DocumentsRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ActionsService _actionsService;
        private readonly SubstitutionsService _substitutionsService;
        private readonly DomainsService _domainsService;
        private readonly ILogger<DocumentsRepository> _logger;
        private readonly NotificationsService _notificationsService;

        public DocumentsRepository(
            sphereContext sphereContext,
            ActionsService actionsService,
            NotificationsService notificationsService,
            SubstitutionsService substitutionsService,
            DomainsService domainsService,
            ILogger<DocumentsRepository> logger)
        {
            _sphereContext = sphereContext;
            _actionsService = actionsService;
            _substitutionsService = substitutionsService;
            _domainsService = domainsService;
            _notificationsService = notificationsService;
            _logger = logger;
        }

        #region Versions

        /// <summary>
        /// Получение версии по Id
        /// </summary>
        /// <param name="docVersId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetVersion(int docVersId, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions
                .Where(s => s.DocVersID == docVersId)
                .Select(s => new DocDocumentVersionViewBase() { Version = s })
                .SingleOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение версии по Uid
        /// </summary>
        /// <param name="docVersUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetVersion(Guid docVersUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions
               .Where(s => s.DocVersUID == docVersUid)
               .Select(s => new DocDocumentVersionViewBase() { Version = s })
               .SingleOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение последней версии по Id документа
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetLastVersion(int docId, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions
                .Where(s => s.DocID == docId)
                .Select(s => new DocDocumentVersionViewBase() { Version = s })
                .OrderBy(s => s.Version!.DocVersID)
                .LastOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение последней версии по Uid документа
        /// </summary>
        /// <param name="docUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetLastVersion(Guid docUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions
                .Where(s => s.Document!.DocUID == docUid)
                .Select(s => new DocDocumentVersionViewBase() { Version = s })
                .OrderBy(s => s.Version!.DocVersID)
                .LastOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение актуальной версии по Id
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetActualVersion(int docId, CancellationToken ct)
        {
            // The current version of a document is the state row whose DateValue is null.
            // SingleOrDefaultAsync returns null when there is no such row and throws when there
            // are several, so any code that writes state rows must leave at most one open row per
            // document. Files, with their cached file, kind and type, and the Author are loaded
            // eagerly so callers can read them without extra queries.
            return await _sphereContext.DocDocumentVersionStates
                .Where(s => s.DocID == docId && s.DateValue == null)
                .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion })
                .Include(s => s.Version!.Files)
                .ThenInclude(s => s.CachedFile)
                .Include(s => s.Version!.Files)
                .ThenInclude(s => s.FileKind)
                .Include(s => s.Version!.Files)
                .ThenInclude(s => s.Type)
                .Include(s => s.Version!.Author)
                .SingleOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение актуальной версии по Uid
        /// </summary>
        /// <param name="docUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetActualVersion(Guid docUid, CancellationToken ct)
        {
            // This mirrors the int overload but does not include Author. Callers of this overload
            // get Version.Author only if it is already tracked in the context.
            return await _sphereContext.DocDocumentVersionStates
                .Where(s => s.Document!.DocUID == docUid && s.DateValue == null)
                .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion })
                .Include(s => s.Version!.Files)
                .ThenInclude(s => s.CachedFile)
                .Include(s => s.Version!.Files)
                .ThenInclude(s => s.FileKind)
                .Include(s => s.Version!.Files)
                .ThenInclude(s => s.Type)
                .SingleOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение всех версий по Uid документа
        /// </summary>
        /// <param name="docUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetVersions(Guid docUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions
                .Where(s => s.Document!.DocUID == docUid && s.DocVerState != null)
                .Select(s => new DocDocumentVersionViewBase()
                {
                    Version = s,
                    VersionState = s.DocVerState
                })
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Получает количество версий для конкретного документа
        /// </summary>
        /// <param name="docId">Id документа</param>
        /// <returns></returns>
        public async Task<int?> GetVersionsCount(int docId, CancellationToken ct)
        {
            // The count uses the same DocVerState != null condition as GetVersions, so the count
            // and the list agree. The result is never null even though the return type allows it.
            return await _sphereContext.DocDocumentVersions.Where(s => s.DocID == docId && s.DocVerState != null).CountAsync(ct);
        }

        /// <summary>
        /// Получает количество версий для конкретного документа
        /// </summary>
        /// <param name="docUid">Uid документа</param>
        /// <returns></returns>
        public async Task<int?> GetVersionsCount(Guid docUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions.Where(s => s.Document!.DocUID == docUid && s.DocVerState != null).CountAsync(ct);
        }

        #endregion

        #region Documents

        /// <summary>
        /// Получение последних версий документов по фильтру
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionsForFilter(DocFilter filter, Guid userUid, CancellationToken ct)
        {
            // Rows are limited to the named filter and the calling user, so the access flags
            // projected below are those of that user. ParamUid and PersonUid narrow the result
            // only when they have a value.
            var query = _sphereContext.DocFilterVersions
                .Where(s => s.FILTER == filter.FilterName)
                .Where(s => s.UID_USER == userUid);

            if (filter.ParamUid.HasValue)
                query = query.Where(s => s.PARAM_UID == filter.ParamUid);

            if (filter.PersonUid.HasValue)
                query = query.Where(s => s.PERSON == filter.PersonUid);

            return await query
                .Select(s => new DocDocumentVersionViewBase()
                {
                    Version = s.DocVersion,
                    AccessFlags = new ApiAccessFlags(s.IS_CREATOR == true, s.CAN_EDIT == true, s.CAN_DELETE == true, s.CAN_SIGN == true, s.CAN_SEND == true, s.CAN_VIEW == true, s.CAN_PUBLISH == true),
                    OrgcardUid = s.RefOrgcard == null ? filter.PersonUid : s.RefOrgcard.OrgUID,
                    VersionWithDetails = s.DocVersion!.DocVerWithDetails,
                    TransmittalDocumentTypeId = s.DocVersion!.TransmittalDocTypeId
                })
                .ToArrayAsync(ct);
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetVersionsForOrgazation(Guid orgUid, int limit, int offset, CancellationToken ct)
        {
            // The first query collects the domain ids linked to the organisation as object type
            // 42. The second query lists objects of type 51 in those domains. An organisation with
            // no domains yields an empty array.
            var versions = await _sphereContext.AppObjectDomains
                .Where(s => s.ObjectUid == orgUid && s.ObjectTypeId == 42)
                .Select(s => s.DomainId)
                .ToArrayAsync(cancellationToken: ct);

            return await _sphereContext.AppObjectDomains
                .Where(s => versions.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Select(s => s.ObjectUid)
                .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null).Take(10))
                .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                .ToArrayAsync();
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetVersionsForOrgazationLazy(Guid orgUid, LazyLoadArgs args, CancellationToken ct)
        {
            var versions = await _sphereContext.AppObjectDomains
                .Where(s => s.ObjectUid == orgUid && s.ObjectTypeId == 42)
                .Select(s => s.DomainId)
                .ToArrayAsync(cancellationToken: ct);

            // The query stays null until at least one filter is applied. With no filters the
            // method returns an empty array, so a lazy request without filters shows nothing, even
            // if the organisation has documents.
            IQueryable<AppObjectDomain>? query = null;

            if (args.Filters.Count > 0)
                foreach (var filter in args.Filters)
                {
                    var filterResult = await filter.GetFilter(_substitutionsService);

                    if (query == null)
                    {
                        query = _sphereContext.AppObjectDomains
                             .Where(s => versions.Contains(s.DomainId) && s.ObjectTypeId == 51)
                             .Where(filterResult!)
                             .Select(s => s);
                    }
                    else
                    {
                        // Later filters are chained onto the same query, so all filters must match
                        // (AND). The domain and type conditions are repeated on each step, which
                        // does not change the result.
                        query = query
                            .Where(s => versions.Contains(s.DomainId) && s.ObjectTypeId == 51)
                            .Where(filterResult!)
                            .Select(s => s);
                    }
                }

            if (query != null)
            {
                // Sorting is applied only when a column name is given. The column is resolved by
                // name through the OrderBy/OrderByDescending extensions, and it must be a property
                // of AppObjectDomain because sorting happens before the projection.
                if (!string.IsNullOrEmpty(args.SortingColumn))
                {
                    if (args.SortingType == SortingType.Ascending)
                        query = query.OrderBy(args.SortingColumn, args.SortingDesc);
                    else
                        query = query.OrderByDescending(args.SortingColumn, args.SortingDesc);
                }

                var select = await query
                    .Skip(args.PageNum * args.PageSize)
                    .Take(args.PageSize)
                    .Select(s => s.ObjectUid)
                    .Select(key => (DocDocumentVersionState)_sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null)
                        .Include(s => s.Document.RefDCKind)
                        .Include(s => s.Document.RefMeaning)
                        .Include(s => s.DocVersion.Author))
                    .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                    .ToArrayAsync(ct);

                return select;
            }

            return await Task.FromResult(Array.Empty<DocDocumentVersionViewBase>());
        }

        public async Task<int?> GetVersionsCountForOrgazation(Guid orgUid, CancellationToken ct)
        {
            var versions = await _sphereContext.AppObjectDomains
                .Where(s => s.ObjectUid == orgUid && s.ObjectTypeId == 42)
                .Select(s => s.DomainId)
                .ToArrayAsync(cancellationToken: ct);

            return await _sphereContext.AppObjectDomains
                .Where(s => versions.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Select(s => s.ObjectUid)
                .Select(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null))
                .CountAsync();
        }

        /// <summary>
        /// Получение документов по Uid домена
        /// </summary>
        /// <param name="domainUid"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetVersionsForDomain(Guid domainUid, int limit, int offset, CancellationToken ct)
        {
            // The domain set is the children, the parents and the domain itself, so documents of
            // related domains are listed too. Because the list is changed with AddRange and Add,
            // GetChildsForDomain must return a list the caller is allowed to modify.
            var docs = _domainsService.GetChildsForDomain(domainUid);
            docs.AddRange(_domainsService.GetParentsForDomain(domainUid));
            docs.Add(domainUid);

            return await _sphereContext.AppObjectDomains
                .Where(s => docs.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Select(s => s.ObjectUid)
                .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null).Take(10))
                .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Получает количество актуальных версий в домене (для страничного отображения)
        /// </summary>
        /// <param name="domainUid">Uid домена</param>
        /// <returns></returns>
        public async Task<int?> GetActualVersionsForDomainCount(Guid domainUid, CancellationToken ct)
        {
            var docs = _domainsService.GetChildsForDomain(domainUid);
            docs.AddRange(_domainsService.GetParentsForDomain(domainUid));
            docs.Add(domainUid);

            return await _sphereContext.AppObjectDomains
                .Where(s => docs.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Select(s => s.ObjectUid)
                .Select(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null))
                .CountAsync();
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionsForDomainLazy(Guid domainUid, LazyLoadArgs args, CancellationToken ct)
        {
            // The domain set is built in the same way as in GetVersionsForDomain (children,
            // parents and self), so the lazy list and the count cover the same domains.
            var docs = _domainsService.GetChildsForDomain(domainUid);
            docs.AddRange(_domainsService.GetParentsForDomain(domainUid));
            docs.Add(domainUid);

            IQueryable<AppObjectDomain>? query = null;

            if (args.Filters.Count > 0)
                foreach (var filter in args.Filters)
                {
                    var filterResult = await filter.GetFilter(_substitutionsService);

                    if (query == null)
                    {
                        query = _sphereContext.AppObjectDomains
                             .Where(s => docs.Contains(s.DomainId) && s.ObjectTypeId == 51)
                             .Where(filterResult!)
                             .Select(s => s);
                    }
                    else
                    {
                        query = query
                            .Where(s => docs.Contains(s.DomainId) && s.ObjectTypeId == 51)
                            .Where(filterResult!)
                            .Select(s => s);
                    }
                }

            // Without filters the query stays null and an empty array is returned, as in
            // GetVersionsForOrgazationLazy.
            if (query != null)
            {
                if (!string.IsNullOrEmpty(args.SortingColumn))
                {
                    if (args.SortingType == SortingType.Ascending)
                        query = query.OrderBy(args.SortingColumn, args.SortingDesc);
                    else if (query != null)
                        query = query.OrderByDescending(args.SortingColumn, args.SortingDesc);
                }

                var select = await query
                    .Skip(args.PageNum * args.PageSize)
                    .Take(args.PageSize)

                    .Select(s => s.ObjectUid)
                    .Select(key => (DocDocumentVersionState?)_sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null)
                    .Include(s => s.Document.RefDCKind)
                    .Include(s => s.Document.RefMeaning)
                    .Include(s => s.DocVersion.Author))
                    .Select(s => new DocDocumentVersionViewBase() { Version = s!.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                    .ToArrayAsync(ct);

                return select;
            }

            return Array.Empty<DocDocumentVersionViewBase>();
        }

        #endregion

        #region Favorite

        /// <summary>
        /// Получение последних версий всех избранных документов пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetFavoriteDocsForUser(Guid userUid, CancellationToken ct)
        {
            // Only favourites whose document has at least one published version are kept. Among
            // those, the first published version found is matched to its open state row, and
            // Take(1) keeps one row per favourite.
            return await _sphereContext.DocFavoris
                .Where(s => s.UID_User == userUid)
                .Where(s => s.Document.Versions!.Any(s => s.DocVerState != null))
                .Select(s => s.Document)
                .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key!.Versions!.First(s => s.DocVerState != null).DocVerUID && ddv.DateValue == null).Take(1))
                .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                .ToArrayAsync(ct);
        }

        #endregion

        #region Edit

        /// <summary>
        /// Публикует документ
        /// </summary>
        /// <param name="docVersionId">ID верисии документа какая будет опубликована</param>
        /// <param name="publisher">Пользователь который публикует</param>
        /// <param name="silent">В тихом режиме? Не создавать записи в журнале</param>
        /// <param name="publishDate"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase> PublishDocument(int docVersionId, SecUser publisher, bool silent, DateTime? publishDate, CancellationToken ct)
        {
            // The id passed in is given to GetActualVersion, which matches it against the document
            // id (DocID), not the version id. The version actually published is whichever one is
            // current for that document.
            var documentVersion = await GetActualVersion(docVersionId, ct);

            if (documentVersion == null || documentVersion.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            var document = await GetVersion(documentVersion.Version.DocVersID, ct);

            if (document == null || document.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            if (document.Version.DocVerState != null)
            {
                throw new RestException(HandlersExceptions.HttpCode.Validation, $"Версия уже опубликована");
            }
            else
            {
                // This takes the first state row of type 1002 for the same document and closes it
                // by setting its DateValue. The null-forgiving accesses below throw
                // NullReferenceException if the document has no such row yet. Closing it matters
                // because GetActualVersion picks the row whose DateValue is null with
                // SingleOrDefaultAsync, which throws if more than one open row exists.
                var goodState = await _sphereContext.DocDocumentVersionStates.FirstOrDefaultAsync(s => s.TypeValueEnumId == 1002 && s.DocID == documentVersion.Version.DocID, ct);
                goodState!.DateValue = publishDate;
                goodState!.UID_UserValue = publisher.UserID;

                // This is the new current state row. DateValue and UID_UserValue stay null so
                // GetActualVersion treats this version as the current one. Nothing is written to
                // the database until the single SaveChangesAsync below, so the closed row, the new
                // row, the flag changes and the journal entry are saved together or not at all.
                var newDocVersionState = new DocDocumentVersionState();
                newDocVersionState.DocVersion = document.Version;
                newDocVersionState.UID_User = publisher.UserID;
                newDocVersionState.Document = document.Version.Document!;
                newDocVersionState.TypeValueEnumId = 1002;
                newDocVersionState.DateCreate = DateTime.Now;
                newDocVersionState.UID_UserValue = null;
                newDocVersionState.DateValue = null;
                newDocVersionState.WriteLog = false;
                newDocVersionState.ActionId = null;
                newDocVersionState.DocActionTypeID = null;

                await _sphereContext.DocDocumentVersionStates.AddAsync(newDocVersionState, ct);

                // A non-null DocVerState marks a version as published. The version lists and
                // counts in this class only include versions where DocVerState is not null, and
                // the check above rejects a second publish for the same reason.
                document.Version.DocVerState = 2;
                document.Version.Document!.DocState = 1;

                // In silent mode no journal row is written, but the state changes above are still
                // saved.
                if (!silent)
                {
                    var journalRecord = new DocDocumentVersionJournal
                    {
                        DocumentId = document.Version.DocID,
                        MasterId = document.Version.DocVersID,
                        UID_User = publisher.UserID,
                    };

                    await _sphereContext.DocDocumentVersionJournals.AddAsync(journalRecord, ct);
                }

                await _sphereContext.SaveChangesAsync(ct);

                // The version is read again after saving so the caller gets the stored values. The
                // null-forgiving operator relies on the row that was just read still existing.
                return (await GetVersion(documentVersion.Version.DocVersID, ct))!;
            }
        }

        /// <summary>
        /// Снимает с публикации
        /// </summary>
        /// <param name="docVersionId">ID версии которую снимает с публикации</param>
        /// <param name="publisher">Пользователь который публикует</param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase> UnPublishDocument(int docVersionId, SecUser publisher, CancellationToken ct)
        {
            var documentVersion = await GetActualVersion(docVersionId, ct);

            if (documentVersion == null || documentVersion.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            var document = await GetVersion(documentVersion.Version.DocVersID, ct);

            if (document == null || document.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            // A null DocVerState means the version is not published, so unpublishing it again is
            // rejected as a validation error rather than treated as a no-op.
            if (document.Version.DocVerState == null)
            {
                throw new RestException(HandlersExceptions.HttpCode.Validation, $"Версия уже не опубликована");
            }
            else
            {
                // Clearing DocVerState removes this version from every query in this class that
                // requires DocVerState != null, including GetVersions, the version counts and
                // GetFavoriteDocsForUser.
                document.Version.DocVerState = null;
                document.Version.Document!.DocState = 3;

                // This query is enumerated by the foreach and not materialised first. Each state's
                // DocVersion is used without an Include, so the comparison depends on that
                // navigation already being loaded in the context.
                var states = _sphereContext.DocDocumentVersionStates.Where(s => s.DocID == document.Version.DocID && s.TypeValueEnumId == 1002);

                foreach (var state in states)
                {
                    // State rows of the unpublished version itself keep their DateValue. Rows for
                    // every other version of the document are closed with the current local time.
                    if (state.DocVersion.DocVerUID != document.Version.DocVerUID)
                        state.DateValue = DateTime.Now;
                }

                // Unlike PublishDocument, unpublishing always writes a journal row. There is no
                // silent option.
                var journalRecord = new DocDocumentVersionJournal
                {
                    DocumentId = document.Version.DocID,
                    MasterId = document.Version.DocVersID,
                    UID_User = publisher.UserID,
                };

                await _sphereContext.DocDocumentVersionJournals.AddAsync(journalRecord, ct);
                await _sphereContext.SaveChangesAsync(ct);

                return (await GetVersion(documentVersion.Version.DocVersID, ct))!;
            }
        }

        /// <summary>
        /// Обновление домена у графки "домены" для документа
        /// </summary>
        /// <param name="docUid"></param>
        /// <param name="oldDomainUid"></param>
        /// <param name="newDomainUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> ChangeDocumentDomain(Guid docUid, Guid oldDomainUid, Guid newDomainUid, CancellationToken ct)
        {
            // SingleOrDefaultAsync throws if the document is linked to the old domain more than
            // once. If there is no link, nothing changes and true is still returned.
            var domain = await _sphereContext.AppObjectDomains.SingleOrDefaultAsync(s => s.ObjectUid == docUid && s.DomainUid == oldDomainUid);

            if (domain != null)
            {
                domain.DomainUid = newDomainUid;
                await _sphereContext.SaveChangesAsync(ct);
            }

            return await Task.FromResult(true);
        }

        public async Task<bool> RemoveDocument(int docId, CancellationToken ct)
        {
            // Versions are loaded with the document so that they can be removed in the same save
            // before the document itself. A missing document returns false and nothing is deleted.
            var document = await _sphereContext.DocDocuments
                .Include(s=>s.Versions)
                .SingleOrDefaultAsync(s => s.DocID == docId, ct);

            if (document == null) 
                return await Task.FromResult(false);

             _sphereContext.RemoveRange(document.Versions);
             _sphereContext.Remove(document);

            await _sphereContext.SaveChangesAsync(ct);

            return await Task.FromResult(true);
        }

        /// <summary>
        /// Распространить документ в другой домен
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="domainUid"></param>
        /// <param name="authorUid"></param>
        /// <returns></returns>
        public async Task<int?> DocDomainExpanding(Guid userUid, Guid domainUid, Guid authorUid, CancellationToken ct)
        {
            var user = await _sphereContext.SecUsers.SingleOrDefaultAsync(s => s.UserUID == userUid, cancellationToken: ct);

            var domain = await _sphereContext.AppDomains.SingleOrDefaultAsync(s => s.DomainUid == domainUid);

            // The author uid is looked up both as an organisation and as a person. The
            // organisation match wins. A person match records TypeId 3, while the organisation
            // branch leaves TypeId at its default. If neither matches, nothing is saved and null
            // is returned. The domain and user are dereferenced with the null-forgiving operator,
            // so an unknown domain or user throws NullReferenceException.
            var author = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == authorUid);
            var person = await _sphereContext.PrsVersions.SingleOrDefaultAsync(s => s.prs_uid == authorUid);

            if (author != null)
            {
                var addNew = new DocDocumentDocDomainAdding
                {
                    AuthorId = author.org_id,
                    DomainId = domain!.DomainId,
                    UserUid = user!.UserID
                };

                _sphereContext.DocDocumentDocDomainAddings.Add(addNew);
                await _sphereContext.SaveChangesAsync(ct);

                // The Id is read after SaveChangesAsync, when the database-generated key has been
                // filled in.
                return addNew.Id;
            }
            else if (person != null)
            {
                var addNew = new DocDocumentDocDomainAdding
                {
                    AuthorId = person.prs_id,
                    TypeId = 3,
                    DomainId = domain!.DomainId,
                    UserUid = user!.UserID
                };

                _sphereContext.DocDocumentDocDomainAddings.Add(addNew);
                await _sphereContext.SaveChangesAsync(ct);

                return addNew.Id;
            }

            return null;
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetFilteredDocuments(LazyLoadArgs args, CancellationToken ct)
        {
            // The rules here match the other lazy lists: filters are ANDed, the query is built
            // only if at least one filter exists, sorting is by property name and only when a
            // column is given, and paging is zero-based.
            IQueryable<DocDocumentVersionState>? query = null;

            if (args.Filters.Count > 0)
                foreach (var filter in args.Filters)
                {
                    var filterResult = await filter.GetFilter(_substitutionsService);

                    if (query == null)
                    {
                        query = _sphereContext.DocDocumentVersionStates
                             .Where(filterResult!)
                             .Select(s => s);
                    }
                    else
                    {
                        query = query
                            .Where(filterResult!)
                            .Select(s => s);
                    }
                }

            if (query != null)
            {
                if (!string.IsNullOrEmpty(args.SortingColumn))
                {
                    if (args.SortingType == SortingType.Ascending)
                        query = query.OrderBy(args.SortingColumn, args.SortingDesc);
                    else if (query != null)
                        query = query.OrderByDescending(args.SortingColumn, args.SortingDesc);
                }

                var select = await query
                    .Skip(args.PageNum * args.PageSize)
                    .Take(args.PageSize)

                    .Include(s => s.Document.RefDCKind)
                    .Include(s => s.Document.RefMeaning)
                    .Include(s => s.DocVersion.Author)
                    .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                    .ToArrayAsync(ct);

                return select;
            }

            return Array.Empty<DocDocumentVersionViewBase>();
        }

        public async Task<int?> GetDocumentsCountAsync(CancellationToken ct)
        {
            // Counts all published versions (DocVerState != null) across all documents, with no
            // filter applied.
            return await _sphereContext.DocDocumentVersions.Where(s => s.DocVerState != null).CountAsync(ct);
        }

        public async Task<int?> GetDocumentsFilteredCount(LazyLoadArgs args, CancellationToken ct)
        {
            // The count uses the same filter chain as GetFilteredDocuments, so page totals match
            // that list. With no filters it returns null rather than zero. Sorting has no effect
            // on the count.
            IQueryable<DocDocumentVersionState>? query = null;

            if (args.Filters.Count > 0)
                foreach (var filter in args.Filters)
                {
                    var filterResult = await filter.GetFilter(_substitutionsService);

                    if (query == null)
                    {
                        query = _sphereContext.DocDocumentVersionStates
                             .Where(filterResult!)
                             .Select(s => s);
                    }
                    else
                    {
                        query = query.Where(filterResult!).Select(s => s);
                    }
                }

            if (query != null)
            {
                if (!string.IsNullOrEmpty(args.SortingColumn))
                {
                    if (args.SortingType == SortingType.Ascending)
                        query = query.OrderBy(args.SortingColumn, args.SortingDesc);
                    else if (query != null)
                        query = query.OrderByDescending(args.SortingColumn, args.SortingDesc);
                }

                return await query.CountAsync(ct);
            }

            return null;
        }

        public async Task<bool> SetRatState(Guid docUid, int? ratState, CancellationToken ct)
        {
            var doc = await _sphereContext.DocDocuments.SingleOrDefaultAsync(s => s.DocUID == docUid, ct);

            if (doc != null)
            {
                // The resend time is always ten minutes after the send time. For example, if a
                // send is stamped 14:00, the resend is 14:10. Both times are local time from
                // DateTime.Now.
                doc.RAT_STATE = ratState;
                doc.LAST_TIME_SEND_TO_RAT = DateTime.Now;
                doc.LAST_TIME_RESEND_TO_RAT = doc.LAST_TIME_SEND_TO_RAT.AddMinutes(10);
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }

            return false;
        }

        public async Task<bool> UpdateOrganization(Guid docUid, Guid orgUid, Guid newOrgUid, CancellationToken ct)
        {
            var version = await _sphereContext.DocDocumentVersions.SingleOrDefaultAsync(s => s.DocVerUID == docUid, ct);
            var orgcard = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == orgUid, ct);
            var org = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == newOrgUid, ct);

            if (version != null && orgcard != null && org != null)
            {
                version.Author = orgcard;

                return true;
            }

            return false;
        }

        public async Task<bool> UpdateOrganizationWithPerson(Guid docUid, Guid orgUid, Guid newOrgUid, Guid? newPersonUid, CancellationToken ct)
        {
            var version = await _sphereContext.DocDocumentVersions.SingleOrDefaultAsync(s => s.DocVerUID == docUid, ct);
            var orgcard = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == orgUid, ct);
            var org = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == newOrgUid, ct);

            // All three lookups and a person uid are required. The person becomes the author only
            // if they exist and the Any check is false, and only in that case are the changes
            // saved.
            if (version != null && orgcard != null && org != null && newPersonUid != null)
            {
                var personV = await _sphereContext.PrsVersions.SingleOrDefaultAsync(s => s.prs_uid == newPersonUid.Value, ct);

                version.Author = orgcard;

                var the = _sphereContext.PrsVersions.Any(s => s.prs_uid == newPersonUid.Value && s.opv_uid == newOrgUid && s.prs_uid == (version.AuthorPersonUid ?? Guid.Empty));

                if (personV != null && the == false)
                {
                    version.AuthorPersonUid = personV.prs_uid;

                    await _sphereContext.SaveChangesAsync(ct);

                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Links

        public async Task<IEnumerable<DocDocumentDocumentLinkView>> GetDocsLinks(Guid docUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentDocumentLinks
                .Where(s => s.DocDocument_DocVersion!.Document.DocUID == docUid)
                .Select(s => new DocDocumentDocumentLinkView() { Link = s, })
                .ToArrayAsync(ct);
        }

        public async Task<DocDocumentDocumentLinkView?> AddDocLink(Guid pDocUid, Guid cDocUid, int linkTypeId, CancellationToken ct)
        {
            var type = await _sphereContext.DocDocumentDocumentLinkTypes.SingleOrDefaultAsync(s => s.LinkTypeId == linkTypeId, ct);
            // FirstOrDefaultAsync with no ordering picks an arbitrary version of each document.
            var pDoc = await _sphereContext.DocDocumentVersions.Where(s => s.Document!.DocUID == pDocUid).FirstOrDefaultAsync(ct);
            var cDoc = await _sphereContext.DocDocumentVersions.Where(s => s.Document!.DocUID == cDocUid).FirstOrDefaultAsync(ct);
            if (pDoc != null && cDoc != null)
            {
                // Both link rows share the same link type and creation time and are saved in one
                // SaveChangesAsync call. Only the first row is returned to the caller.
                var link = new DocDocumentDocumentLink()
                {
                    CreateDate = DateTime.Now,
                    DocDocument_DocVersion = pDoc,
                    DocDocument_DocVersionUid = pDoc.DocVersUID,
                    LinkType = type,
                    LinkTypeId = (int)linkTypeId
                };

                var link2 = new DocDocumentDocumentLink()
                {
                    CreateDate = DateTime.Now,
                    DocDocument_DocVersion = pDoc,
                    DocDocument_DocVersionUid = cDoc.DocVersUID,
                    LinkType = type,
                    LinkTypeId = (int)linkTypeId
                };

                _sphereContext.DocDocumentDocumentLinks.Add(link);

                _sphereContext.DocDocumentDocumentLinks.Add(link2);

                await _sphereContext.SaveChangesAsync(ct);

                return new DocDocumentDocumentLinkView() { Link = link };
            }

            return null;
        }

        public async Task<bool> RemoveDocLink(Guid pDocUid, Guid cDocUid, int linkTypeId, CancellationToken ct)
        {
            var query = await _sphereContext.DocDocumentDocumentLinks
                .Include(s => s.DocDocument_DocVersion).ThenInclude(s => s.Document)
                .Where(s => s.DocDocument_DocVersion!.Document.DocUID == pDocUid && s.LinkTypeId == linkTypeId)
                .Where(s => s.DocDocument_DocVersion!.Document.DocUID == cDocUid && s.LinkTypeId == linkTypeId)
                .ToArrayAsync(ct);

            foreach (var link in query)
            {
                _sphereContext.DocDocumentDocumentLinks.Remove(link);
            }

            await _sphereContext.SaveChangesAsync(ct);

            return await Task.FromResult(true);
        }

        public async Task<IEnumerable<DocDocumentProjectView>> GetProjectsLinks(Guid docUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentProjects
                .Where(s => s.DocUID == docUid)
                .Select(s => new DocDocumentProjectView() { ProjectLink = s, })
                .ToArrayAsync(ct);
        }

        public async Task<DocDocumentProjectView?> GetProjectByUid(Guid projUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentProjects
                .Where(s => s.ProjUID == projUid)
                .Select(s => new DocDocumentProjectView() { ProjectLink = s, })
                .SingleOrDefaultAsync(ct);
        }
        /// <summary>
        /// There is no filter or ordering, so the page contents depend on the database's row order.
        /// Paging is zero-based: PageNum times PageSize rows are skipped.
        /// </summary>
        public async Task<IEnumerable<DocDocumentProjectView>> GetProjectsLinksLazy(LazyLoadArgs args)
        {
            return await _sphereContext.DocDocumentProjects
                .Skip(args.PageNum * args.PageSize)
                .Take(args.PageSize)
                .Select(s => new DocDocumentProjectView() { ProjectLink = s, })
                .ToArrayAsync();
        }

        public async Task<DocDocumentProjectView?> AddProjectLink(Guid docUid, Guid projUid, CancellationToken ct)
        {
            // The document version is matched by its version uid, while RemoveProjectLink matches
            // by DocUID.
            var doc = await _sphereContext.DocDocumentVersions.SingleOrDefaultAsync(s => s.DocVersUID == docUid, ct);
            var proj = await _sphereContext.AppProjects.SingleOrDefaultAsync(s => s.ProjUid == projUid, ct);
            if (doc != null && proj != null)
            {
                var link = new DocDocumentProject()
                {
                    CreateDate = DateTime.Now,
                    DocVersion = doc,
                    PrjProject = proj,
                };

                _sphereContext.DocDocumentProjects.Add(link);
                await _sphereContext.SaveChangesAsync(ct);

                return new DocDocumentProjectView() { ProjectLink = link };

            }

            return null;
        }
        public async Task<bool> RemoveProjectLink(Guid docUid, Guid projUid, CancellationToken ct)
        {
            var query = await _sphereContext.DocDocumentProjects
                .Where(s => s.DocUID == docUid)
                .Where(s => s.ProjUID == projUid)
                .ToArrayAsync(ct);

            foreach (var link in query)
            {
                _sphereContext.DocDocumentProjects.Remove(link);
            }

            await _sphereContext.SaveChangesAsync(ct);

            return await Task.FromResult(true);
        }

        #endregion

        #region Delivery

        public async Task<IEnumerable<DocDocumentVersionDelivery>> GetVersionDelivery(Guid docVersUid, CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersionDeliveries
                .Where(s => s.DocVersion.DocVersUID == docVersUid)
                .Include(s => s.DocVersion)
                .ToArrayAsync(ct);
        }


        public async Task<DocDocumentVersionDelivery> AddVersionDelivery(DocDocumentVersionDelivery delivery, CancellationToken ct)
        {
            // The delivery object passed in is tracked and returned with its generated values
            // filled in after saving.
            _sphereContext.DocDocumentVersionDeliveries.Add(delivery);
            await _sphereContext.SaveChangesAsync(ct);

            return delivery;

        }

        public async Task<bool> RemoveVersionDelivery(int deliveryId, CancellationToken ct)
        {
            // Looking up by id returns at most one row, and the method returns true even when
            // nothing was removed.
            var query = await _sphereContext.DocDocumentVersionDeliveries
                .Where(s => s.Id == deliveryId)
                .ToArrayAsync(ct);

            foreach (var link in query)
            {
                _sphereContext.DocDocumentVersionDeliveries.Remove(link);
            }

            await _sphereContext.SaveChangesAsync(ct);

            return await Task.FromResult(true);
        }
        #endregion

    }
}
