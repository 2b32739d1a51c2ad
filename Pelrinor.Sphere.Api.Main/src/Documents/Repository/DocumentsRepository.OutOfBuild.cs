// Members of DocumentsRepository's main piece written against another data model than sphereContext's:
// sets of versions keyed DocVersID/DocVerUID with states (DocDocumentVersionStates), journals, filter
// versions, favourites (DocFavoris), domains with DomainId and ObjectTypeId, org cards and persons,
// link types and projects of another schema, and view rows that wrap an entity (Version, Link,
// ProjectLink). They stay out of the build (the project's Compile Remove list, README); the pieces do
// the same jobs over sphereContext (GetDocVersion, GetDocLastVersion, GetActualVersion, Publish,
// UnpublishDocument, AddDocumentDocumentLinkAsync, AddDocumentToProject, the deliveries, ...).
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
    public partial class DocumentsRepository
    {
        #region Versions

        /// <summary>
        /// Получение версии по Id
        /// </summary>
        /// <param name="docVersId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetVersion(int docVersId, CancellationToken ct)
        {
            // SingleOrDefaultAsync gives null when no version has this id and throws if more than
            // one matches; the view carries only the version entity, with no VersionState or
            // flags.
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
            // Same lookup keyed by the version's DocVersUID instead of its numeric id, with the
            // same null-on-missing and throw-on-duplicate rules.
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
            // Last means highest DocVersID: versions are sorted ascending by id and the final one
            // is taken, so for ids 4, 7 and 9 the view wraps version 9, and a document with no
            // versions gives null.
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
            // Same as the id overload, but the document is matched through the version's Document
            // navigation by DocUID.
            return await _sphereContext.DocDocumentVersions
                .Where(s => s.Document!.DocUID == docUid)
                .Select(s => new DocDocumentVersionViewBase() { Version = s })
                .OrderBy(s => s.Version!.DocVersID)
                .LastOrDefaultAsync(ct);
        }

        /// <summary>
        /// Получение актуальной версии по Uid
        /// </summary>
        /// <param name="docUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocDocumentVersionViewBase?> GetActualVersion(Guid docUid, CancellationToken ct)
        {
            // The actual version is the one whose state row is still open, that is has a null
            // DateValue; SingleOrDefaultAsync gives null when no row is open and throws when two
            // are, so publishing code must close the old open row before adding a new one. The
            // Include chains name the version's files with their cached file, kind and type.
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
            // Only versions that carry a DocVerState are listed, each with that state in
            // VersionState; a document without such versions, or an unknown uid, gives an empty
            // array.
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
            // Counts the same versions that GetVersions lists, those with a DocVerState; an
            // unknown id gives 0, since CountAsync yields an int even though the return type
            // allows null.
            return await _sphereContext.DocDocumentVersions.Where(s => s.DocID == docId && s.DocVerState != null).CountAsync(ct);
        }

        /// <summary>
        /// Получает количество версий для конкретного документа
        /// </summary>
        /// <param name="docUid">Uid документа</param>
        /// <returns></returns>
        public async Task<int?> GetVersionsCount(Guid docUid, CancellationToken ct)
        {
            // Uid variant of the count above, matching the document through its DocUID.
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
            // Rows are picked by filter name and by the requesting user; ParamUid and PersonUid
            // narrow the set further only when they have a value, so a filter with neither returns
            // every row of that name for the user.
            var query = _sphereContext.DocFilterVersions
                .Where(s => s.FILTER == filter.FilterName)
                .Where(s => s.UID_USER == userUid);

            if (filter.ParamUid.HasValue)
                query = query.Where(s => s.PARAM_UID == filter.ParamUid);

            if (filter.PersonUid.HasValue)
                query = query.Where(s => s.PERSON == filter.PersonUid);

            // Each permission column is compared with true, so a null column becomes false.
            // OrgcardUid falls back to the filter's PersonUid when the row has no org card.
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
            // 42. The second query lists a page of the objects of type 51 in those domains (offset
            // rows skipped, at most limit taken). An organisation with no domains yields an empty array.
            var versions = await _sphereContext.AppObjectDomains
                .Where(s => s.ObjectUid == orgUid && s.ObjectTypeId == 42)
                .Select(s => s.DomainId)
                .ToArrayAsync(cancellationToken: ct);

            // Paging applies to the domain-object rows before they are expanded into state rows,
            // so one page can give more or fewer views than limit. Each object adds up to 10 open
            // state rows, or none if it has no open row; with limit 20 and one open row per
            // object, at most 20 views come back.
            return await _sphereContext.AppObjectDomains
                .Where(s => versions.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Skip(offset).Take(limit)
                .Select(s => s.ObjectUid)
                .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null).Take(10))
                .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                .ToArrayAsync(ct);
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetVersionsForOrgazationLazy(Guid orgUid, LazyLoadArgs args, CancellationToken ct)
        {
            // The organisation's domain ids are gathered first, as in GetVersionsForOrgazation,
            // with object type 42; the array is then used in Contains inside each filtered query.
            var versions = await _sphereContext.AppObjectDomains
                .Where(s => s.ObjectUid == orgUid && s.ObjectTypeId == 42)
                .Select(s => s.DomainId)
                .ToArrayAsync(cancellationToken: ct);

            IQueryable<AppObjectDomain>? query = null;

            // Each filter becomes a predicate through its GetFilter, using the substitutions
            // service, and is chained with Where; the domain and type-51 conditions are added
            // again on every pass, so all filters combine with AND over the same objects.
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
                        query = query
                            .Where(s => versions.Contains(s.DomainId) && s.ObjectTypeId == 51)
                            .Where(filterResult!)
                            .Select(s => s);
                    }
                }

            // With no filters the query stays null and an empty array is returned, so this method
            // lists nothing unless at least one filter is given.
            if (query != null)
            {
                // These are the string-column OrderBy and OrderByDescending overloads, taking the
                // column name and args.SortingDesc; an empty SortingColumn leaves the order to the
                // database.
                if (!string.IsNullOrEmpty(args.SortingColumn))
                {
                    if (args.SortingType == SortingType.Ascending)
                        query = query.OrderBy(args.SortingColumn, args.SortingDesc);
                    else
                        query = query.OrderByDescending(args.SortingColumn, args.SortingDesc);
                }

                // PageNum counts from zero: PageNum 2 with PageSize 25 skips 50 object rows and
                // takes the next 25, each then expanded into its open state rows with the
                // document's kind, meaning and the version's author named for loading.
                var select = await query
                    .Skip(args.PageNum * args.PageSize)
                    .Take(args.PageSize)
                    .Select(s => s.ObjectUid)
                    .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null)
                        .Include(s => s.Document.RefDCKind)
                        .Include(s => s.Document.RefMeaning)
                        .Include(s => s.DocVersion.Author))
                    .Select(s => new DocDocumentVersionViewBase() { Version = s.DocVersion, Flags = new ApiDocumentFlags(s.IsDraft == true, s.IsArchive == true, s.IsExpired == true) })
                    .ToArrayAsync(ct);

                return select;
            }

            return await Task.FromResult(Array.Empty<DocDocumentVersionViewBase>());
        }

        /// <summary>
        /// Counts open state rows over the same objects as GetVersionsForOrgazation, but without
        /// paging and without the cap of 10 rows per object, so the total can exceed what the paged
        /// list would show.
        /// </summary>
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
                .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null))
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
            // related domains are listed too, a page at a time (offset rows skipped, at most limit
            // taken). Because the list is changed with AddRange and Add, GetChildsForDomain must
            // return a list the caller is allowed to modify.
            var docs = _domainsService.GetChildsForDomain(domainUid);
            docs.AddRange(_domainsService.GetParentsForDomain(domainUid));
            docs.Add(domainUid);

            // A domain that turns up in more than one of the three sets does no harm, since the
            // list is used only in Contains. As in GetVersionsForOrgazation, object rows of type
            // 51 are paged first and each is then expanded into at most 10 open state rows.
            return await _sphereContext.AppObjectDomains
                .Where(s => docs.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Skip(offset).Take(limit)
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
            // Builds the same domain set as GetVersionsForDomain, so the count covers the same
            // objects, but it has no paging and no cap of 10 rows per object.
            var docs = _domainsService.GetChildsForDomain(domainUid);
            docs.AddRange(_domainsService.GetParentsForDomain(domainUid));
            docs.Add(domainUid);

            return await _sphereContext.AppObjectDomains
                .Where(s => docs.Contains(s.DomainId))
                .Where(s => s.ObjectTypeId == 51)
                .Select(s => s.ObjectUid)
                .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null))
                .CountAsync();
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionsForDomainLazy(Guid domainUid, LazyLoadArgs args, CancellationToken ct)
        {
            // Same domain set as GetVersionsForDomain: the children, the parents and the domain
            // itself, added to the list returned by GetChildsForDomain.
            var docs = _domainsService.GetChildsForDomain(domainUid);
            docs.AddRange(_domainsService.GetParentsForDomain(domainUid));
            docs.Add(domainUid);

            IQueryable<AppObjectDomain>? query = null;

            // Filters chain exactly as in GetVersionsForOrgazationLazy, each one repeating the
            // domain and type-51 conditions, so all of them must hold for an object to stay.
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

            // As in the organisation variant, no filters leaves query null and the method returns
            // an empty array.
            if (query != null)
            {
                if (!string.IsNullOrEmpty(args.SortingColumn))
                {
                    if (args.SortingType == SortingType.Ascending)
                        query = query.OrderBy(args.SortingColumn, args.SortingDesc);
                    else if (query != null)
                        query = query.OrderByDescending(args.SortingColumn, args.SortingDesc);
                }

                // Paging counts from zero over object rows before their expansion into open state
                // rows; PageNum 0 with PageSize 10 takes the first 10 objects in the chosen order.
                var select = await query
                    .Skip(args.PageNum * args.PageSize)
                    .Take(args.PageSize)

                    .Select(s => s.ObjectUid)
                    .SelectMany(key => _sphereContext.DocDocumentVersionStates.Where(ddv => ddv.DocVerUID == key && ddv.DateValue == null)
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
            // Only favourites whose document has at least one version with a DocVerState are kept.
            // For each one, the first such version (no ordering is applied) is matched to its open
            // state row, and at most one state row is taken, so each favourite gives at most one
            // view.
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
            // The version found for docVersionId must exist. It is then read again through
            // GetVersion by its own DocVersID, and that tracked entity is the one edited below, so
            // SaveChangesAsync stores the changes.
            var documentVersion = await GetActualVersion(docVersionId, ct);

            if (documentVersion == null || documentVersion.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            var document = await GetVersion(documentVersion.Version.DocVersID, ct);

            if (document == null || document.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            // A version that already has a DocVerState counts as published and is refused with a
            // validation error; only a version whose state is null goes on to publishing.
            if (document.Version.DocVerState != null)
            {
                throw new RestException(HandlersExceptions.HttpCode.Validation, $"Версия уже опубликована");
            }
            else
            {
                // This takes the open state row of type 1002 for the same document and closes it
                // by setting its DateValue, to now when no publish date is given. The null-forgiving
                // accesses below throw NullReferenceException if the document has no such row yet.
                // Closing it matters because GetActualVersion picks the row whose DateValue is null
                // with SingleOrDefaultAsync, which throws if more than one open row exists.
                var goodState = await _sphereContext.DocDocumentVersionStates.FirstOrDefaultAsync(s => s.TypeValueEnumId == 1002 && s.DocID == documentVersion.Version.DocID && s.DateValue == null, ct);
                goodState!.DateValue = publishDate ?? DateTime.Now;
                goodState!.UID_UserValue = publisher.UserID;

                // A new open state row of type 1002 is added for the version being published; once
                // the earlier row is closed above, it is the document's only row with a null
                // DateValue, which GetActualVersion needs.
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

                // The version gets state 2 and its document state 1. The state rows, these values
                // and the journal entry are all stored by the single SaveChangesAsync below.
                document.Version.DocVerState = 2;
                document.Version.Document!.DocState = 1;

                // In silent mode no journal entry is written; otherwise one entry links the
                // document and version to the publisher's user id.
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

                // The version is read again after saving so the returned view reflects the stored
                // values; the null-forgiving operator relies on the version still existing at that
                // point.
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
            // The same two-step lookup as PublishDocument: the version found for docVersionId,
            // then its entity read again through GetVersion by DocVersID.
            var documentVersion = await GetActualVersion(docVersionId, ct);

            if (documentVersion == null || documentVersion.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            var document = await GetVersion(documentVersion.Version.DocVersID, ct);

            if (document == null || document.Version == null)
                throw new RestException(System.Net.HttpStatusCode.NotFound, $"Документ с ИД {docVersionId} не найден");

            // Unpublishing needs a version with a DocVerState; a null state means it is not
            // published and gives a validation error.
            if (document.Version.DocVerState == null)
            {
                throw new RestException(HandlersExceptions.HttpCode.Validation, $"Версия уже не опубликована");
            }
            else
            {
                // Clearing DocVerState also drops the version from GetVersions and the version
                // counts, which only take versions with a state; the document state becomes 3.
                document.Version.DocVerState = null;
                document.Version.Document!.DocState = 3;

                // The query runs when the foreach enumerates it. Each type-1002 state row of the
                // document that belongs to another version is closed with the current time, while
                // the row of this version keeps its DateValue.
                var states = _sphereContext.DocDocumentVersionStates.Where(s => s.DocID == document.Version.DocID && s.TypeValueEnumId == 1002);

                foreach (var state in states)
                {
                    if (state.DocVersion.DocVerUID != document.Version.DocVerUID)
                        state.DateValue = DateTime.Now;
                }

                // Unlike PublishDocument there is no silent mode here, so a journal entry is
                // always written together with the state changes in one save.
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
        /// Распространить документ в другой домен
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="domainUid"></param>
        /// <param name="authorUid"></param>
        /// <returns></returns>
        public async Task<int?> DocDomainExpanding(Guid userUid, Guid domainUid, Guid authorUid, CancellationToken ct)
        {
            // The author uid is looked up both as an organisation card and as a person. When both
            // match, the organisation branch wins; the person branch runs only when no card has
            // this uid.
            var user = await _sphereContext.SecUsers.SingleOrDefaultAsync(s => s.UserUID == userUid, cancellationToken: ct);

            var domain = await _sphereContext.AppDomains.SingleOrDefaultAsync(s => s.DomainUid == domainUid);

            var author = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == authorUid);
            var person = await _sphereContext.PrsVersions.SingleOrDefaultAsync(s => s.prs_uid == authorUid);

            if (author != null)
            {
                // An organisation author is stored by its org_id with no TypeId set. The domain
                // and user are dereferenced with the null-forgiving operator, so an unknown domain
                // or user uid throws here.
                var addNew = new DocDocumentDocDomainAdding
                {
                    AuthorId = author.org_id,
                    DomainId = domain!.DomainId,
                    UserUid = user!.UserID
                };

                _sphereContext.DocDocumentDocDomainAddings.Add(addNew);
                await _sphereContext.SaveChangesAsync(ct);

                return addNew.Id;
            }
            else if (person != null)
            {
                // A person author is stored by its prs_id with TypeId 3, which is what tells it
                // apart from an organisation author in the same column.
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

            // Null means neither an organisation card nor a person has authorUid, and nothing is
            // saved.
            return null;
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetFilteredDocuments(LazyLoadArgs args, CancellationToken ct)
        {
            // Filters chain straight over DocDocumentVersionStates, without the domain or type-51
            // conditions of the lazy domain and organisation lists; with no filters the result is
            // an empty array.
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

                // Paging applies to state rows, so PageNum 0 with PageSize 10 gives the first 10
                // rows that match every filter, in the chosen order when SortingColumn is set.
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

        /// <summary>
        /// Counts versions that have a DocVerState over all documents, with no filter; this is the
        /// same rule GetVersionsCount uses per document.
        /// </summary>
        public async Task<int?> GetDocumentsCountAsync(CancellationToken ct)
        {
            return await _sphereContext.DocDocumentVersions.Where(s => s.DocVerState != null).CountAsync(ct);
        }

        /// <summary>
        /// Builds the same filter chain as GetFilteredDocuments, so the count matches its unpaged
        /// result; sorting does not change the number. No filters gives null rather than 0.
        /// </summary>
        public async Task<int?> GetDocumentsFilteredCount(LazyLoadArgs args, CancellationToken ct)
        {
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
            // The send time is now and the resend time ten minutes later, so a send at 12:00 gets
            // a resend at 12:10. A null ratState is stored as null, and an unknown DocUID returns
            // false without saving.
            var doc = await _sphereContext.DocDocuments.SingleOrDefaultAsync(s => s.DocUID == docUid, ct);

            if (doc != null)
            {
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
            // The version is matched by DocVerUID against docUid. All three rows must exist; the
            // card of orgUid is only checked for existence, and the version's Author becomes the
            // card of newOrgUid.
            var version = await _sphereContext.DocDocumentVersions.SingleOrDefaultAsync(s => s.DocVerUID == docUid, ct);
            var orgcard = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == orgUid, ct);
            var org = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == newOrgUid, ct);

            if (version != null && orgcard != null && org != null)
            {
                version.Author = org;
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }

            return false;
        }

        public async Task<bool> UpdateOrganizationWithPerson(Guid docUid, Guid orgUid, Guid newOrgUid, Guid? newPersonUid, CancellationToken ct)
        {
            var version = await _sphereContext.DocDocumentVersions.SingleOrDefaultAsync(s => s.DocVerUID == docUid, ct);
            var orgcard = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == orgUid, ct);
            var org = await _sphereContext.OrgGrossCards.SingleOrDefaultAsync(s => s.org_uid == newOrgUid, ct);

            // Besides the three rows checked in UpdateOrganization, newPersonUid must be given;
            // without it false is returned and nothing is saved.
            if (version != null && orgcard != null && org != null && newPersonUid != null)
            {
                var personV = await _sphereContext.PrsVersions.SingleOrDefaultAsync(s => s.prs_uid == newPersonUid.Value, ct);

                // Author is set before the person check but is stored only when the person branch
                // calls SaveChangesAsync; when false is returned the change stays in the tracked
                // context unsaved.
                version.Author = org;

                // The check is true only when the version's current AuthorPersonUid already equals
                // newPersonUid and that person row has opv_uid newOrgUid. Only if it is false and
                // the person exists is AuthorPersonUid replaced and saved.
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
            // Links are found through the version on each link's DocDocument_DocVersion side, so
            // every link row whose version belongs to the document is listed.
            return await _sphereContext.DocDocumentDocumentLinks
                .Where(s => s.DocDocument_DocVersion!.Document.DocUID == docUid)
                .Select(s => new DocDocumentDocumentLinkView() { Link = s, })
                .ToArrayAsync(ct);
        }

        public async Task<DocDocumentDocumentLinkView?> AddDocLink(Guid pDocUid, Guid cDocUid, int linkTypeId, CancellationToken ct)
        {
            // The link type is not required to exist and is used even when null; pDoc and cDoc are
            // the first version found for each document, with no ordering applied.
            var type = await _sphereContext.DocDocumentDocumentLinkTypes.SingleOrDefaultAsync(s => s.LinkTypeId == linkTypeId, ct);
            var pDoc = await _sphereContext.DocDocumentVersions.Where(s => s.Document!.DocUID == pDocUid).FirstOrDefaultAsync(ct);
            var cDoc = await _sphereContext.DocDocumentVersions.Where(s => s.Document!.DocUID == cDocUid).FirstOrDefaultAsync(ct);
            if (pDoc != null && cDoc != null)
            {
                // Two rows are written, one on the version of each document, with the same type
                // and each with its own creation time; only the parent's row is returned in the
                // view.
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
                    DocDocument_DocVersion = cDoc,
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

            // True is returned whether or not any row was found and removed.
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
            // SingleOrDefaultAsync gives null for an unknown project uid and throws if more than
            // one link row carries it.
            return await _sphereContext.DocDocumentProjects
                .Where(s => s.ProjUID == projUid)
                .Select(s => new DocDocumentProjectView() { ProjectLink = s, })
                .SingleOrDefaultAsync(ct);
        }
        /// <summary>
        /// Pages over all project links with no filter and no ordering; PageNum 1 with PageSize 20
        /// skips 20 rows and takes the next 20.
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
            // docUid is matched against the version's DocVersUID, so a version uid is expected
            // here; both the version and the project must exist, otherwise null is returned and
            // nothing is saved.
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
            // Every link row for this document and project pair is removed, duplicates included;
            // true comes back even when none matched.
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
            // Deliveries are matched through their version's DocVersUID and come back with that
            // version loaded.
            return await _sphereContext.DocDocumentVersionDeliveries
                .Where(s => s.DocVersion.DocVersUID == docVersUid)
                .Include(s => s.DocVersion)
                .ToArrayAsync(ct);
        }


        public async Task<DocDocumentVersionDelivery> AddVersionDelivery(DocDocumentVersionDelivery delivery, CancellationToken ct)
        {
            _sphereContext.DocDocumentVersionDeliveries.Add(delivery);
            await _sphereContext.SaveChangesAsync(ct);

            return delivery;

        }

        /// <summary>
        /// All rows with this id are removed in one save; true is returned even for an unknown id.
        /// </summary>
        public async Task<bool> RemoveVersionDelivery(int deliveryId, CancellationToken ct)
        {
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

        // From DocumentsRepository.VersionViewBase.cs: documents by a filter of domains, domain types, subjects, series,
        // inventory and document numbers, responsible persons and places, and links by the versions of
        // their documents, which neither DocFilter nor the views of sphereContext hold.
        /// <summary>
        /// Получение списка версий документов после фильтрации.
        /// </summary>
        /// <param name="filter">Фильтр.</param>
        /// <param name="userUid">Идентификатор пользователя, выполнившего запрос.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Список версий документов после фильтрации.</returns>
        public async Task<IEnumerable<DocDocumentVersionViewBase>?> GetDocDocumentVersionViewBaseFirstVersionsByFilterAsync(DocFilter filter, Guid userUid, CancellationToken ct = default)
        {
            // Each filter part is applied only when it is set, and all parts combine with AND; an
            // empty filter returns every row of the view ordered by Id. Errors are caught and
            // logged, and null is returned.
            try
            {
                // The view is read with AsNoTracking, so the returned rows are not tracked and
                // edits to them would not be saved by this context.
                IQueryable<DocDocumentVersionViewBase> query = _sphereContext.DocDocumentVersionViewBase
                    .AsNoTracking();

                // A document passes the domain filter if it is placed directly in one of the
                // domains or is a document object in a collection of one of them; Union merges
                // both uid sets into an array that then narrows the view by Uid.
                if(filter.DomainUids.Any())
                {
                    var docUids = await _sphereContext.AppObjectDomain.AsNoTracking()
                        .Where(x => filter.DomainUids.Contains(x.DomainUid.Value))
                        .Select(x => x.ObjectUid)
                        .Distinct()
                        .Union(_sphereContext.AppObjectCollection
                            .Where(x => filter.DomainUids.Contains(x.DomainUid.Value))
                            .SelectMany(c => c.Objects)
                            .Where(x => x.ObjectType == AppObjectTypeEnumeration.DocDocument)
                            .Select(x => x.ObjectUid)
                            .Distinct())
                        .ToArrayAsync(ct);

                    query = query.Where(x => docUids.Contains(x.Uid));
                }

                // Same two-source lookup keyed by domain type id; when both domain filters are
                // set, a document must appear in both uid sets.
                if(filter.DomainTypeIds.Any())
                {
                    var docUids = await _sphereContext.AppObjectDomain.AsNoTracking()
                        .Where(x => filter.DomainTypeIds.Contains(x.DomainTypeId.Value))
                        .Select(x => x.ObjectUid)
                        .Distinct()
                        .Union(_sphereContext.AppObjectCollection
                            .Where(x => filter.DomainTypeIds.Contains(x.DomainTypeId.Value))
                            .SelectMany(c => c.Objects)
                            .Where(x => x.ObjectType == AppObjectTypeEnumeration.DocDocument)
                            .Select(x => x.ObjectUid)
                            .Distinct())
                        .ToArrayAsync(ct);

                    query = query.Where(x => docUids.Contains(x.Uid));
                }

                if(filter.DocumentSubjectIds.Any()) 
                    query = query.Where(x => filter.DocumentSubjectIds.Contains(x.DocumentSubjectId.Value));

                if(filter.DocumentSeries.Any())
                    query = query.Where(x => filter.DocumentSeries.Contains(x.Series));

                if(filter.InventoryNums.Any())
                    query = query.Where(x => filter.InventoryNums.Contains(x.InventoryNum));

                if(filter.DocumentNums.Any())
                    query = query.Where(x => filter.DocumentNums.Contains(x.DocNum));

                // Date bounds are inclusive at both ends, and each bound may be given alone to
                // leave the other side open.
                if(filter.CreateDateFrom.HasValue)
                    query = query.Where(x => x.CreateDate >= filter.CreateDateFrom);

                if(filter.CreateDateTo.HasValue)
                    query = query.Where(x => x.CreateDate <= filter.CreateDateTo);

                if(filter.DocumentDateFrom.HasValue)
                    query = query.Where(x => x.DocDate >= filter.DocumentDateFrom);

                if(filter.DocumentDateTo.HasValue)
                    query = query.Where(x => x.DocDate <= filter.DocumentDateTo);

                // A person matches a document if they are its responsible executor, manager or
                // unloader; any one of the three is enough.
                if(filter.Persons.Any())
                    query = query
                        .Where(x => filter.Persons.Contains(x.ResponsibleExecutor)
                                    || filter.Persons.Contains(x.ResponsibleManager)
                                    || filter.Persons.Contains(x.ResponsibleUnloader));

                // A place matches if it is the document's placement place or its current placement
                // place.
                if(filter.Places.Any())
                    query = query.Where(x => filter.Places.Contains(x.PlacementPlace)
                                              || filter.Places.Contains(x.PlacementPlaceCurrent));

                // Ordering by Id gives callers a stable order of the filtered rows.
                query = query.OrderBy(x => x.Id);

                return await query.ToArrayAsync(ct);
            }
            catch(Exception ex)
            {
                // Ошибку пишем в логгер
                _logger.LogError(ex, "Ошибка получения количества прочитанных документов");

                // Null, not an empty list, signals the failure, so callers must tell null apart
                // from a filter that matched nothing.
                return null;
            }
        }

        /// <summary>
        /// Получение списка связанных документов для  первой версии указанного документа.
        /// </summary>
        /// <param name="docUid">Идентификатор документа.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Список связанных документов для первой версии указанного документа.</returns>
        public async Task<IEnumerable<DocDocumentDocumentLinkView>> GetDocDocumentDocumentLinkViewsByDocUidAsync(Guid docUid, CancellationToken ct = default)
        {
            try
            {
                // The first version is the one with the smallest VersId; Min runs at once and
                // synchronously, before the async link query.
                var firstVersionId = _sphereContext.DocDocumentVersionViewBase
                    .Where(docVersion => docVersion.Uid == docUid)
                    .Min(docVersion => docVersion.VersId);

                // Only links not marked deleted whose first side is this document's first version
                // are returned; links of later versions are left out.
                return await _sphereContext.DocDocumentDocumentLinkView
                    .AsNoTracking()
                    .Where(docLink => docLink.Document1Uid == docUid && 
                                      docLink.Document1VersId == firstVersionId && 
                                      !docLink.IsDeleted)
                    .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                // Ошибку пишем в логгер
                _logger.LogError(ex, $"Ошибка получения связанных документов для первой версии указанного документа {docUid}");

                // Errors here give an empty list, unlike the filter method above, which gives
                // null.
                return Enumerable.Empty<DocDocumentDocumentLinkView>();
            }
        }

        // From DocumentsRepository.RestrictedByDomain.cs: the versions of an organisation (AppObjectOrganization) and the
        // publication through workflow stages, form elements, work plans and repositories of versions,
        // access rights and actions that sphereContext and this program do not hold; Publish
        // (DocumentsRepository.Publish.cs) publishes a version.
        /// <inheritdoc/>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionListRestrictedByUser(Guid orgUid, int limit = 0,
            int offset = 0, CancellationToken ct = default)
        {
            try
            {
                // Each version row is joined to the organisation-object rows of its document uid,
                // keeping rows for orgUid whose VersId equals ActualVersionId, so only each
                // document's actual version is listed. Distinct drops repeats when a document has
                // several rows for the organisation; limit and offset default to 0.
                var result = await _sphereContext.DocDocumentVersionViewBase
                                                    .AsNoTracking()
                                                    .Join(_sphereContext.AppObjectOrganization
                                                        .AsNoTracking(), docVersion => docVersion.Uid, domain => domain.ObjectUid, (docVersion, domain) => new { docVersion, domain })
                                                    .Where(pair => pair.domain.OrgUid == orgUid && pair.docVersion.VersId == pair.docVersion.ActualVersionId)
                                                    .Select(pair => pair.docVersion)
                                                    .Distinct()
                                                    .PaginationOptional(limit, offset)
                                                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка актуальных версий для области {orgUid}");
                // After logging, the error is reported to the caller as a null result.
                return null;
            }
        }

        /// <summary>
        /// Публикация версии
        /// </summary>
        /// <param name="docVersionId">Идентификатор версии документа</param>
        /// <param name="publisher">Пользователь, опубликовавший документ</param>
        /// <param name="publishDate">Реквизит даты публикации версии документа</param>
        /// <param name="silent">тихий режим (без доп. проверок при public)</param>
        /// <param name="ct">Токен отмены задачи</param>
        public async Task<DocDocumentVersionViewBase> PublishVersion(Int32 docVersionId, SecUser publisher = null, Boolean silent = false,
            DateTime? publishDate = null, CancellationToken ct = default)
        {
            // Stage code of publishing; the active stage with this code is looked up in the workflow
            // of the document's kind (FormUid equal to its VId).
            const Int32 publishedStageCode = 5;

            // Поиск версии
            var searchVersion = await _sphereContext.DocDocument.FirstAsync(x => x.Uid == docVersionId, ct);

            // Поиск этапа публикации вида документов
            var vId = searchVersion.VId;
            // SingleOrDefaultAsync throws if the kind has more than one active publishing stage; no
            // active stage gives null, which leaves stageId and skipApprove null as well.
            var formStage = await _sphereContext.FormWorkflowStage.SingleOrDefaultAsync(w => w.FormUid == vId && w.StageId == publishedStageCode && w.Activity, ct);
            // Since the stage was matched on publishedStageCode, stageId is 5 whenever a stage was
            // found and null otherwise.
            var stageId = formStage != null ? formStage.StageId : (Int32?)null;
            // skipApprove is null without a stage, and the approval branch below tests for false,
            // so an approval task can be made only when a stage exists and its SkipApprove is
            // false.
            var skipApprove = formStage?.SkipApprove;

            var version = await _docVersionsRepository.GetVersion(docVersionId, ct);

            // LastVersionUid is captured before SetApproved and SetPublished run, so the reference
            // replacement further down uses the value the version had before publishing.
            var oldVersionId = version.LastVersionUid;

            // A version with Searchable false is refused with ArgumentException before any
            // transaction is opened.
            if (version.Searchable == false)
            {
                throw new ArgumentException("Документ является служебным");
            }

            // Everything below runs in one database transaction; the catch rolls it back and
            // returns null, so a failed publish shows up to callers only as a null result.
            using var transaction = (await _sphereContext.Database.BeginTransactionAsync(ct)).GetDbTransaction();
            try
            {
                #region Валидация настроек метода

                // Access rights are checked only outside silent mode. In silent mode publisher may
                // be null, and the code after this check reads it with ?. or a null test.
                if (silent == false)
                {
                    _ = await _accessRightsRepository.ValidateAndThrow(docVersionId, publisher.UserUid, methodUid: AccessRightsRepositoryMethodPublicUid, cancellationToken: ct);
                }

                #endregion Валидация настроек метода

                #region Отпрапка уведомлений

                // Поиск пользователей с атрибутом уведомления документы на подпись и сразу их собираем в массив
                var signingNotifyUids = await (from formElem in _sphereContext.FormElement
                                       join formValue in _sphereContext.FormElementValue on formElem.FormElementId equals formValue.FormElementId
                                       where formValue.HasValueBool.Value == true && formElem.TypeId == FormularyHelper.PropertyFormElementType && formElem.ElementCode == FormLibLinkConstants.InformationDocsToSigning
                                       select formValue.ObjectPropertyUid).ToArrayAsync(ct);
                // The tasks collected here are awaited only near the end with Task.WhenAll; a
                // failure among them is thrown there and reaches the catch, which rolls back.
                List<Task> SendMessageTasks = new List<Task>();

                // Если есть хоть один пользователь с атрибутом уведомления отправляем каждому уведомление
                if (signingNotifyUids.Length > 0)
                {
                    // Сначала получаем данные по документу и по вставителю, чтоб не дублировать запрос к БД
                    var document = await _sphereContext.DocDocumentVersionView.FirstAsync(x => x.VersId == docVersionId, ct);

                    // A user may map to several person rows; organisation names are joined and
                    // de-duplicated, while positions are joined without de-duplication.
                    // Without a publisher (a silent publish) no person is found.
                    var publisherUid = publisher?.UserUid;
                    var persons = await _sphereContext.SecUser.Where(x => x.UserUid == publisherUid).Select(s => s.Person).ToArrayAsync(ct);

                    // For two person rows with short name X and version 2, orgName is "X 2" once,
                    // while two rows with the same position P give positions "P, P".
                    var orgName = String.Join(", ",
                        persons.Select(persons => persons.OrgShortName + " " + persons.OrgVersion)
                            .Where(persons => !string.IsNullOrWhiteSpace(persons))
                            .Distinct());
                    var positions = String.Join(", ", persons.Select(person => person.PositionName));
                    // One message per user uid found with the signing notification attribute, each
                    // passing the same document, publisher name, orgName and positions.
                    foreach (var formSiging in signingNotifyUids)
                    {
                        SendMessageTasks.Add(AllActionsForSentMessages.CreateMessageDocumentIsPublished(document, publisher?.Person?.ShortFullName, orgName, positions, _messageSender, formSiging, ct));
                    }
                }

                #endregion Отпрапка уведомлений

                #region CreateTask

                // Создаем задачу на запрос согласования документа, если документ не был согласован, файл change
                DocExecControl currentTask = null;
                SecUser approver = null;
                if (skipApprove == false)
                {
                    // The version's current publish task is read, and a new task with code
                    // Published is added only while that task has no DatePlanEnd.
                    currentTask = await _docVersionsRepository.GetTaskForPublishVersion(docVersionId, ct);
                    if (currentTask.DatePlanEnd == null)
                    {
                        // The superuser's person id is the fallback performer and controller when
                        // the current task lacks an author or controller.
                        var defaultControllerId = await _sphereContext.SecUser.Where(x => x.UserUid == SecUser.SuperuserUid).Select(x => x.PersonId).FirstAsync(ct);

                        approver = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.UserUid == currentTask.UserPerformer, ct);
                        var approverName = approver?.Person?.ShortFullName;
                        // Roles swap from the current task: its performer (or else its author)
                        // becomes the new author, and its author (or else the superuser's person)
                        // becomes the performer. DatePlanEnd is always now here, since this branch
                        // runs only when the current task's is null.
                        await _sphereContext.DocExecControl.AddAsync(new DocExecControl()
                        {
                            DocUid = version.VersId,
                            ControlCode = DocDocumentVersionStageTaskCodes.Published,
                            ControlTitle = $"{DocDocumentVersionStageTaskCodes.PublishedTitle}{(approverName != null ? $" {approverName}" : "")}",
                            DatePlanEnd = currentTask.DatePlanEnd == null ? DateTime.Now : currentTask.DatePlanEnd,
                            UserAuthor = currentTask.UserPerformer != null ? currentTask.UserPerformer : currentTask.UserAuthor,
                            UserPerformer = currentTask.UserAuthor != null ? currentTask.UserAuthor : defaultControllerId,
                            UserController = currentTask.UserController != null ? currentTask.UserController : defaultControllerId,
                            ControlResult = true,
                            Direct = false
                        },
                        ct);
                        // Saving here, inside the transaction, stores the new task before the
                        // version is marked approved and published.
                        await _sphereContext.SaveChangesAsync(ct);
                    }
                }

                #endregion CreateTask

                #region изменение метаданных версии

                // The version is marked approved before it is marked published; both steps go
                // through the version repository within the open transaction.
                await _docVersionsRepository.SetApproved(docVersionId, ct);

                await _docVersionsRepository.SetPublished(docVersionId, ct);

                #endregion изменение метаданных версии

                #region Обработка замены в справочнике ссылок на документы

                // Only a version with a successor triggers the replacement, which moves references
                // from the uid captured before publishing to SuccessorUid.
                if (version.SuccessorUid != null)
                {
                    await _docVersionsRepository.ReplaceReferenceLinks(oldVersionId, version.SuccessorUid.Value, ct);
                }

                #endregion Обработка замены в справочнике ссылок на документы

                #region Поиск и завершение задач этапа на подпись

                // Для завершения задачи на подпись:
                // ControlCode у задачи - WorkPlan.Sign или WorkPlan.Edit
                // Список карточек заданий fk_wp_task_id = список fk_control_id задачи на подпись
                // Нам нужен флаг в задании: completed = 1, и дата фактического исполнения данного задания - fact_date_end
                // Сгенерировать отчет по заданию с типом [WorkPlan.TimestampSigning]
                if (formStage != null && stageId != null)
                {
                    // The stage task is the first work-plan task of this version for the
                    // publishing stage; the sign and edit tasks whose FkWpTaskId equals its
                    // ControlId are the ones closed below.
                    var workplanTask = await _sphereContext.WpWorkPlanTask.Where(x => x.ObjectUid == version.VersId && x.StageId == stageId).FirstOrDefaultAsync(ct);
                    if (workplanTask != null)
                    {
                        var signTasks = await _sphereContext.WpWorkPlanTask.Where(x => x.ControlCode == WorkPlanTaskCodes.Sign || x.ControlCode == WorkPlanTaskCodes.Edit).Where(x => x.FkWpTaskId == workplanTask.ControlId).ToArrayAsync(ct);
                        foreach (var signTask in signTasks)
                        {
                            // workplanTask is reused for each sign task in turn, so after the loop
                            // it refers to the last one processed.
                            workplanTask = signTask;
                            workplanTask.Complited = true;
                            workplanTask.FactDateEnd = DateTime.Now;
                            workplanTask.ResultText = "Автоматически исполнено в соответствии с настройками 'Без согласования'";

                            // The report definition is looked up once per sign task, inside the
                            // loop; without a definition the task is still completed, but no
                            // report is added.
                            var signReportDef = await _sphereContext.WpWorkPlanReportDef.Where(x => x.FormUid == WorkPlanTaskCodes.TimestampSigningUid).FirstOrDefaultAsync(ct);
                            if (signReportDef != null)
                            {
                                var signReport = new WpWorkPlanReport()
                                {
                                    ReportDefId = signReportDef.RepDefId,
                                    ControlId = signTask.ControlId,
                                    UserUid = publisher?.UserUid,
                                    ReportItemText = "ЭП проставлена автоматически в соответствии с настройками 'Без согласования'",
                                };
                                await _sphereContext.WpWorkPlanReport.AddAsync(signReport, ct);
                            }
                        }
                    }
                }

                #endregion Поиск и завершение задач этапа на подпись

                #region Хранение копии документа перед отправкой в опубликованные

                // Формируем журнал метаданных/[Этапы обработки]
                // documentName = doc_document.short_name
                // documentLocalId = doc_document.document_version
                // documentGuid = doc_document.doc_uid
                // documentFileName = либо файл оригинала, либо отсканированный
                // path=doc_version_content.file_path
                // hash=doc_version_content.publish_hash или content_hash

                AppActionParams copyDocBeforePublish = new AppActionParams()
                {
                    ActionGroupUids = [new() { ActionUid = AppActionConstants.DocumentEditing, Silent = true }],
                    ActionArgs = new Dictionary<string, string?>()
                    {
                        ["documentName"] = version.VersShortName,
                        ["documentLocalId"] = version.VersionNumber,
                        ["documentGuid"] = version.VersId.ToString(),
                        ["path"] = _fileStorageService.TryCleanNodePath(version.EffectiveFilePath, FileStorageMode.Static),
                        ["hash"] = version.VersionFilePublishHash ?? version.VersionFileContentHash,
                        ["type"] = "1", // тип документа (реестровая запись)
                        ["category"] = "02", // Классификатор документов (т.е. Сведения об объекте)
                        ["change-type"] = "01", // Этап обработки документа
                        ["change-category"] = "15", // Записать копии документа перед публикацией.
                        ["note"] = "Формирование копии в соответствии с настройкой 'Хранить копии документов перед переводом в опубликованные'",
                        ["force"] = "true"
                    }
                };
                // The copy is recorded through the action repository with Silent set on its action
                // group; the path is the version's effective file path cleaned for static storage,
                // and the hash prefers the publish hash over the content hash.
                await _actionRepository.RunAction(copyDocBeforePublish, ct);

                #endregion Хранение копии документа перед отправкой в опубликованные

                #region Логгирование

                // The log records the publish with the version id as both the original and the
                // current record; the organisation and department lookups run only when there is a
                // publisher, and their results are written as strings.
                AppActionParams logActionData = new AppActionParams()
                {
                    ActionGroupUids = [new() { ActionUid = AppActionConstants.DocumentActions }],
                    ActionArgs = new Dictionary<string, string?>()
                    {               // Тип события в журнале действий пользователей
                        ["type"] = ActionLoggerService.LoggerActionTypeConstants.DocumentPublish,
                        // Объекты
                        ["recordOriginalModelUid"] = version.VersId.ToString(),
                        ["recordModelUid"] = version.VersId.ToString(),
                        // Инициатор
                        ["subjectUid"] = publisher?.UserUid.ToString(),
                        ["userPosition"] = publisher?.Person?.ShortFullName,
                        ["subjectOrgUid"] = publisher == null ? null : (await _systemRepository.GetUserOrgUid(publisher.UserUid, ct)).ToString(),
                        ["subjectDepUid"] = publisher == null ? null : (await _systemRepository.GetUserDepUid(publisher.UserUid, ct)).ToString()
                    }
                };
                await _actionRepository.RunAction(logActionData, ct);

                #endregion Логгирование

                #region Поиск пользователей и отправка им уведомлений

                // УВЕДОМЛЕНИЕ
                // Если изменился текущий документ, то уведомить:
                //    -руководителей организаций пользователей, которые имели жесткие ограничения по прошлой версии ? групповая рассылка
                //    -руководителей организаций и пользователей через ссылки ? групповая рассылка
                if (approver == null)
                {
                    // Falls back to the publisher when no approval task was created or its
                    // performer was not found. A silent publish without a publisher then sends
                    // the message without a user.
                    approver = publisher;
                }
                // The change message is sent with default instead of ct, so cancelling the request
                // does not cancel this send.
                await _messageSender.SendMessageAsync(
                                 MessageSenderConstants.Consumers.Name.Sphere,
                                 new MessageDocumentVersionIsChange(version.VersId, approver?.UserUid), default);

                // All signing notifications must finish before the commit; if any fails, the
                // transaction is rolled back and null is returned.
                await Task.WhenAll(SendMessageTasks);

                #endregion Поиск пользователей и отправка им уведомлений

                await transaction.CommitAsync(ct);

                return version;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при публикации документа");
                await transaction.RollbackAsync(ct);
                // Null on failure, after the rollback; the catch also covers exceptions thrown by
                // the access check and by the notification tasks.
                return null;
            }
        }

        // From DocumentsRepository.Publish.cs: the link of documents kept on their obligation (PDocUid,
        // LinkTypeId), which OblObligation does not hold.
        /// <summary>
        /// Публикация связи между документами по Uid документов
        /// </summary>
        /// <param name="pDocUid">Uid документа - родителя</param>
        /// <param name="cDocUid">Uid документа - ребёнка</param>
        /// <param name="linkTypeId">Id типа связи</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns></returns>
        public async Task<bool> PublishLink(Guid pDocUid, Guid cDocUid, int linkTypeId, CancellationToken ct)
        {
            try
            {
                // The obligation row is found by the child document's uid; the parent uid and link
                // type are set on it, or a new row is added when none exists.
                var obl = await _sphereContext.OblObligation.FirstOrDefaultAsync(x => x.DocUid == cDocUid, ct);
                if (obl is not null)
                {
                    obl.PDocUid = pDocUid;
                    obl.LinkTypeId = linkTypeId;
                    _sphereContext.Entry(obl).State = EntityState.Detached;
                }
                else
                {
                    _sphereContext.OblObligation.Add(new OblObligation
                    {
                        DocUid = cDocUid,
                        PDocUid = pDocUid,
                        LinkTypeId = linkTypeId
                    });
                }
                // True only when the save wrote at least one row.
                int res = await _sphereContext.SaveChangesAsync(ct);
                return res > 0;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка публикации связи документов {p} {c}", pDocUid, cDocUid);
                return false;
            }
        }

        // From DocumentsRepository.Unpublish.cs: the contractor of contracts over references, relations and
        // cached object ids that sphereContext does not hold.
        /// <summary>
        /// Replaces orgUid with newOrgUid in the contract's parties and in the participants of its
        /// linked letters. It returns false on any exception.
        /// </summary>
        public async Task<bool> ChangeContractor(
            Guid docUid,
            Guid orgUid,
            Guid newOrgUid,
            CancellationToken ct)
        {
            try
            {
                dk<Guid, int>[] newIds =
                    await this._refCachedService.GetUuidsArrByOids(new List<int> { newOrgUid.ToOid() }, ct);

                // Parties of contract docUid that are orgUid, and whose contract version has a
                // relation targeting orgUid, are rebuilt as new DocContractParty objects with
                // newOrgUid, keeping the contract and role; Distinct drops repeats caused by
                // several matching relations.
                DocContractParty[] contractParties =
                    await (from cont in this._sphereContext.DocContract
                        join part in this._sphereContext.DocContractParty on cont.ReferenceId equals part.ContractId
                        join vers in this._sphereContext.DocDocumentVersion on cont.ReferenceId equals vers.ReferenceId
                        join rels in this._sphereContext.DocDocumentVersion on vers.Id equals rels.SourceId
                        where cont.ReferenceUid == docUid
                              && part.PartyUid == orgUid
                              && rels.TargetReferenceUid == orgUid
                        select new DocContractParty(part.ContractId, newOrgUid, newIds.First().K2, part.PartyRoleName))
                    .Distinct()
                    .ToArrayAsync(ct);

                // Letter participants are found through the contract's letter links under the same
                // relation condition and are rebuilt with newOrgUid and their old role code.
                DocLetterParticipant[] letterPartcipants =
                    await (from cont in this._sphereContext.DocContract
                        join link in this._sphereContext.DocLetterContractLink on cont.ReferenceId equals link.ContractId
                        join vers in this._sphereContext.DocDocumentVersion on cont.ReferenceId equals vers.ReferenceId
                        join rels in this._sphereContext.DocDocumentVersion on vers.Id equals rels.SourceId
                        join part in this._sphereContext.DocLetterParticipant
                            on link.LetterId equals part.LetterId
                        where cont.ReferenceUid == docUid
                              && part.Uid == orgUid
                              && rels.TargetReferenceUid == orgUid
                        select new DocLetterParticipant(link.LetterId, newOrgUid, part.RoleCode!))
                    .Distinct()
                    .ToArrayAsync(ct);

                this._sphereContext.RemoveRange(contractParties);
                this._sphereContext.RemoveRange(letterPartcipants);
                await this._sphereContext.AddRangeAsync(contractParties, ct);
                await this._sphereContext.AddRangeAsync(letterPartcipants, ct);
                int n = await this._sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                this._logger.LogError(e,
                    "Ошибка при смене подрядчиков");
                return false;
            }
        }
    }
}
