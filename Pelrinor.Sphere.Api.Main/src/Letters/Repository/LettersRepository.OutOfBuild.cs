// Members of LettersRepository's main piece written against another data model than sphereContext's:
// a DocLetterViews set of letter rows with IdDoc, LetterUid, IsDeleted, DateChangeVers and task data,
// DocVersions, SecPosts, DocReads, DocActions, DocLetterDefects, TreesDepartments and views of expired,
// approved, favourite and registration-mark letters, read through SQL Server procedures
// ([sec].[GetAvaibleLetterVersions], [dbo].[CopyDocLetter]) that PostgreSQL does not hold.
// They stay out of the build (the project's Compile Remove list); LettersService reaches the jobs
// that the other pieces do over sphereContext (README, "Left out of the build").
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Exceptions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Services;
using Pelrinor.Sphere.Api.Main.Commands.Letters;
using Pelrinor.Sphere.Api.Main.Models.Letters;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    public partial class LettersRepository
    {
        /// <summary>
        /// Получить версии письма
        /// </summary>
        public async Task<IEnumerable<DocLetterView>> GetVersionsForLetter(Guid letterUid, CancellationToken ct)
        {
            var letters = await _sphereContext.DocLetterViews
                .Where(c => c.LetterUid == letterUid && c.IsDeleted == false)
                .GroupBy(c => c.IdDoc)
                .Select(c => c.OrderByDescending(v => v.DateChangeVers).FirstOrDefault())
                .TagWith(LogTagHelper.GetTag(this))
                .ToArrayAsyncSafe(ct);

            return letters;
        }

        /// <summary>
        /// Получить письмо вместе со всеми задачами и резолюциями, ссылками, поручениями и т.п.
        /// </summary>
        /// <param name="letterVersId">ИД версии письма</param>
        /// <returns>Представление БД "документ"</returns>
        public async Task<DocLetterView> GetLetterVersion(int letterVersId, CancellationToken ct)
        {
            var letter = await _sphereContext.DocLetterViews
                .Where(x => x.IdDocVersion == letterVersId)
                .TagWith(LogTagHelper.GetTag(this))
                .FirstOrDefaultAsyncSafe(ct);

            return letter;
        }

        public async Task<DocLetterView> GetLetterVersion(Guid letterVersUid, CancellationToken ct)
        {
            var letter = await _sphereContext.DocLetterViews
                .Where(x => x.LetterVersUid == letterVersUid)
                .TagWith(LogTagHelper.GetTag(this))
                .SingleOrDefaultAsyncSafe(ct);

            return letter;
        }

        /// <summary>
        /// Получить последнюю версию письма
        /// </summary>
        public async Task<DocLetterView> GetActualVersionForLetter(int letterId, CancellationToken ct, Guid? forUserUid = null)
        {
            var toBeChanged = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {forUserUid}");

            if (forUserUid.HasValue)
            {
                toBeChanged = toBeChanged.Distinct().Where(v => v.IsActualVersion && !v.IsDeleted && (v.IsAvailable && v.UserUid == forUserUid
                || v.IsInitiator));
            }

            var letter = await toBeChanged
                .Where(v => v.IdDoc == letterId)
                .OrderByDescending(v => v.DateChangeVers)
                .Take(1)
                .TagWith(LogTagHelper.GetTag(this))
                .FirstOrDefaultAsyncSafe(ct);

            return letter;
        }

        public async Task<DocLetterView> GetActualVersionForLetter(Guid letterUid, CancellationToken ct, Guid? forUserUid = null)
        {
            var toBeChanged = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {forUserUid}");

            if (forUserUid.HasValue)
            {
                toBeChanged = toBeChanged.Distinct().Where(v => v.IsActualVersion && !v.IsDeleted && (v.IsAvailable && v.UserUid == forUserUid
                || v.IsInitiator));
            }

            var letter = await toBeChanged
                .Where(v => v.LetterUid == letterUid)
                .OrderByDescending(v => v.DateChangeVers)
                .Take(1)
                .TagWith(LogTagHelper.GetTag(this))
                .FirstOrDefaultAsyncSafe(ct);

            return letter;
        }

        /// <summary>
        /// Создать новую версию письма
        /// </summary>
        public async Task<DocLetterView> CreateNewVersion(DocLetterView letter, SecUser creator, CancellationToken ct)
        {
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

            var cloned = CloneHelper.DeepCopy(letter);

            int newVersionVersionNumber = 0;
            
            var lastDoc = await _sphereContext.DocVersions
                   .Where(v => v.IdDoc == cloned.IdDoc && v.IsLastVersion == true)
                   .OrderByDescending(v => v.DateChangeVers)
                   .Take(1)
                   .TagWith(LogTagHelper.GetTag(this))
                   .FirstOrDefaultAsyncSafe(ct);

            if (lastDoc == null) throw new BusinessException("Не найден последний документ");

            newVersionVersionNumber = lastDoc.VersionNumber + 1;

            cloned.IdDocVersion = 0;
            cloned.VersionNumber = newVersionVersionNumber;
            cloned.DateChangeVers = DateTime.Now;
            cloned.IsLastVersion = true;
            cloned.IsActualVersion = true;
            cloned.AddonHtml = null;
            cloned.VersionUidChanged = null;
            cloned.DateChangeVersLetter = null;
            
            var newVersion = CloneHelper.DeepCopy(cloned);
            _sphereContext.DocVersions.Add(newVersion);
            await _sphereContext.SaveChangesAsyncSafe(ct);
            cloned.IdDocVersion = newVersion.IdDocVersion;
            var versionId = cloned.IdDocVersion;
            _logger.LogDebug(@"Создана новая версия письма {versionId}", versionId);

            //Сделать не последней письмо,с которого копируем свойства 
            var lastDocs = await _sphereContext.DocVersions.Where(c => c.IdDoc == letter.IdDoc && c.IsLastVersion == true).ToListAsync(ct);
            foreach (var lastDocLetter in lastDocs.Where(c => c.IdDocVersion != versionId))
            {
                lastDocLetter.IsLastVersion = false;
                _sphereContext.DocVersions.Update(lastDocLetter);
                _sphereContext.SaveChanges();
            }

            await _sphereContext.Database.ExecuteSqlInterpolatedAsync($"EXEC [dbo].[CopyDocLetter] {letter.IdDocVersion}, {cloned.IdDocVersion}", ct);
            _logger.LogDebug(@"Создана копия письма {letter.IdDocVersion} новая {versionId}", letter.IdDocVersion, versionId);

            await _sphereContext.Database.ExecuteSqlRawAsync(
            "EXEC [dbo].[CopyDocLetterTask] {0}, {1}, {2}",
            new object[] { letter.IdDocVersion, cloned.IdDocVersion, creator.UserUid }, ct);
            _logger.LogDebug(@"Создана копия задач письма {letter.IdDocVersion} новая {versionId}", letter.IdDocVersion, versionId);

            await transaction.CommitAsync(ct);

            return await _sphereContext.DocLetterViews.AsNoTracking().FirstOrDefaultAsyncSafe(e => e.IdDocVersion == cloned.IdDocVersion, ct);
        }

        /// <summary>
        /// Выбрать список писем для выбранного пользователя в соответствии с фильтром
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="isDone">Выполнен</param>
        /// <param name="isRead">Прочитан</param>
        /// <returns>Список представлений БД "документ" без разбивки на страницы</returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForUser(DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct)
        {
            var posts = await _sphereContext.SecPosts.Where(x => x.IsActual == 1 && x.IsDeleted == false && !x.IsRole && x.UserUid == userUid)
              .AsNoTracking()
              .ToListAsyncSafe(ct);

            var postsGroup = await _sphereContext.SecPosts.Where(x => x.IsActual == 1 && x.IsDeleted == false && x.IsRole)
                .AsNoTracking()
                .ToListAsyncSafe(ct);

            var groups = new List<(Guid groupUid, bool withChild)>();

            foreach (var fromGroup in postsGroup)
            {
                if (posts.Any(x => x.SecUserGroupUid == fromGroup.SecUserGroupUid))
                {
                    groups.Add((fromGroup.PostUid, (bool)fromGroup.WithChild));
                }
            }

            var usersAvailable = new List<Guid>();
            usersAvailable.Add(userUid);

            foreach (var group in groups)
            {
                if (group.withChild)
                {
                    var userGroups = await _sphereContext.SecPosts.Where(x => x.IsActual == 1 && x.IsDeleted == false && !x.IsRole)
                        .Where(c => c.PostPath.Contains(group.groupUid.ToString()))
                        .Select(c => c.UserUid)
                        .AsNoTracking()
                        .ToListAsyncSafe(ct);

                    usersAvailable.AddRange(userGroups);
                }
                else
                {
                    usersAvailable.Add(group.groupUid);
                }
            }

            var letters = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

            if (isDone != null)
            {
                letters = letters.Distinct().Where(x => x.LetterDone == isDone);
            }

            if (isRead != null)
            {
                var readDocsQuery = _sphereContext.DocReads.Where(x => x.UserUid == userUid)
                    .Select(x => x.DocUid);
                
                if (isRead == true)
                {
                    letters = letters.Distinct().Where(x => readDocsQuery.Contains((Guid)x.LetterUid));
                }
                else
                {
                    letters = letters.Distinct().Where(x => !readDocsQuery.Contains((Guid)x.LetterUid));
                }
            }

            letters = letters.Distinct().Include(x => x.DocLetters)
                .Where(x => usersAvailable.Any(y => y == x.UserUid));

            if (filter == null) return letters;

            letters = letters.Distinct().Where(filter);
            
            return letters;
        }

        /// <summary>
        /// Выбрать список писем без разбивки на страницы с учетом параметров ленивой выгрузки
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="isDone">Выполнен</param>
        /// <param name="isRead">Прочитан</param>
        /// <returns>Список представлений БД "документ"</returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForUserLazy(LazyLoadArgs args, DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct)
        {
            var query = await GetLettersForUser(filter, userUid, isDone, isRead, ct);
            return await query.LazyLoad(args, ct);
        }

        /// <summary>
        /// Подсчет количества писем без разбивки на страницы
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="isDone">Выполнен</param>
        /// <param name="isRead">Прочитан</param>
        /// <returns>Количество записей</returns>
        public async Task<int?> GetLettersForUserCount(DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct)
        {
            var query = await GetLettersForUser(filter, userUid, isDone, isRead, ct);
            return await query.AsQueryable().CountAsyncSafe(ct);
        }

        /// <summary>
        /// Выбрать список просроченных писем для выбранного пользователя
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="limit">Кол-во документов на странице</param>
        /// <param name="offset">Страница при пагинации </param>
        public async Task<IEnumerable<DocLetterView>> GetExpiredLettersForUser(Guid userUid, int limit, int offset, CancellationToken ct)
        {
            var result = await _sphereContext.ExpiredLettersViews.Where(v => v.UserUid == userUid).Skip(offset * limit).Take(limit).ToListAsyncSafe(ct);
            return result; 
        }

        /// <summary>
        /// Выбрать список неназначенных писем для выбранного пользователя в соответствии с фильтром
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        public async Task<IEnumerable<DocLetterView>> GetUnassignedLettersForUser(Guid userUid, DocLetterFilter filter, CancellationToken ct)
        {
            var docLetters = await GetLettersForUser(filter, userUid, null, null, ct);
            return docLetters;
        }

        /// <summary>
        /// Выбрать список неназначенных писем для выбранного пользователя без разбивки на страницы с учетом параметров ленивой выгрузки
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <returns>Список представлений БД "документ"</returns>
        public async Task<IEnumerable<DocLetterView>> GetUnassignedLettersForUserLazy(LazyLoadArgs args, Guid userUid, DocLetterFilter filter, CancellationToken ct)
        {
            var query = await GetUnassignedLettersForUser(userUid, filter, ct);
            var result = await query.LazyLoad(args, ct);

            return result;
        }

        /// <summary>
        /// Подсчет количества неназначенных писем для выбранного пользователя
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <returns>Количество записей</returns>
        public async Task<int?> GetUnassignedLettersForUserCount(Guid userUid, DocLetterFilter filter, CancellationToken ct)
        {
            var query = await GetUnassignedLettersForUser(userUid, filter, ct);
            var result = await query.AsQueryable().CountAsyncSafe(ct);

            return result;
        }

        /// <summary>
        /// Выбрать список писем, находящихся на контроле
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        public async Task<IEnumerable<DocLetterView>> GetOnControlLettersForUser(Guid userUid, DocLetterFilter filter, CancellationToken ct)
        {
            var docLetters = await GetLettersForUser(filter, userUid, false, null, ct) ;
            var result = docLetters.Where(v => v.OnControl);

            return result;
        }

        /// <summary>
        /// Выбрать список писем без разбивки на страницы, находящихся на контроле
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <returns>Список представлений БД "документ"</returns>
        public async Task<IEnumerable<DocLetterView>> GetOnControlLettersForUserLazy(LazyLoadArgs args, Guid userUid, DocLetterFilter filter, CancellationToken ct)
        {
            var query = await GetOnControlLettersForUser(userUid, filter, ct);
            var result = await query.LazyLoad(args, ct);

            return result;
        }

        /// <summary>
        /// Подсчет количества писем, находящихся на контроле
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <returns>Количество записей</returns>
        public async Task<int?> GetOnControlLettersForUserCount(Guid userUid, DocLetterFilter filter, CancellationToken ct)
        {
            var query = await GetOnControlLettersForUser(userUid, filter, ct);
            var result = await query.AsQueryable().CountAsyncSafe(ct);

            return result;
        }

        /// <summary>
        /// Выбрать список писем, которые готовы к подписанию от имени выбранного пользователя, в порядке приоритета
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="directiveType">Тип документа</param>
        /// <param name="limit">Кол-во документов на странице</param>
        /// <param name="offset">Страница при пагинации </param>
        public async Task<IEnumerable<DocLetterView>> GetReadyLettersForUser(Guid userUid, int? directiveType, int limit, int offset, CancellationToken ct)
        {
            var git = await _sphereContext.LettersApprovalViews.Where(c => c.IsReady == true && c.Done == false)
                     .Where(c => c.UserUid == userUid && (directiveType == null || c.LetterTypeDoc == directiveType))
                     .Skip(offset * limit).Take(limit)
                     .ToListAsyncSafe(ct);

            return git.ToList();
        }

        /// <summary>
        /// Выбрать список писем для конкретного пользователя в соответствии с фильтром
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="directiveType">Тип документа</param>
        /// <param name="isDone">Выполнено</param>
        /// <param name="onControl">На контроле</param>
        public async Task<IEnumerable<DocLetterView>> GetLettersFromUser(Guid userUid, DocLetterFilter filter, int? directiveType, bool? isDone, 
            bool? onControl, CancellationToken ct)
        {
            var availableVersions =
                _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

            var userLettersQuery = availableVersions
                .Distinct().Where(v =>
                (v.UserUid == userUid || v.InitialAssignedUserUid == userUid) &&
                v.InitialAssignedUserUid == userUid);

            if (directiveType != null)
            {
                userLettersQuery = userLettersQuery.Where(x => x.LetterTypeDoc == directiveType);
            }

            if (isDone != null)
            {
                userLettersQuery = userLettersQuery.Where(x => x.LetterDone == isDone);
            }

            if (onControl != null)
            {
                userLettersQuery = userLettersQuery.Where(x => x.HaveTask == onControl);
            }

            if (filter == null) return userLettersQuery;

            userLettersQuery = userLettersQuery.Distinct().Where(filter);
            return userLettersQuery;
        }

        /// <summary>
        /// Выбрать список писем без разбивки на страницы для конкретного пользователя в соответствии с фильтром
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="directiveType">Тип документа</param>
        /// <param name="isDone">Выполнено</param>
        /// <param name="onControl">На контроле</param>
        /// <returns>Список представлений БД "документ"</returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersFromUserLazy(LazyLoadArgs args, Guid userUid, DocLetterFilter filter, 
            int? directiveType, bool? isDone, bool? onControl, CancellationToken ct)
        {
            var query = await GetLettersFromUser(userUid, filter, directiveType, isDone, onControl, ct);
            return await query.LazyLoad(args, ct);
        }

        /// <summary>
        /// Подсчет количества писем для конкретного пользователя в соответствии с фильтром
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="directiveType">Тип документа</param>
        /// <param name="isDone">Выполнено</param>
        /// <param name="onControl">На контроле</param>
        /// <returns>Количество записей</returns>
        public async Task<int?> GetLettersFromUserCount(Guid userUid, DocLetterFilter filter, int? directiveType, bool? isDone, 
            bool? onControl, CancellationToken ct)
        {
            var query = await GetLettersFromUser(userUid, filter, directiveType, isDone, onControl, ct);

            return await query.AsQueryable().CountAsyncSafe(ct);
        }

        /// <summary>
        /// Выбрать список просроченных писем для выбранного пользователя
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="directiveType">Тип документа</param>
        /// <param name="onControl">На контроле</param>
        /// <param name="limit">Кол-во документов на странице</param>
        /// <param name="offset">Страница при пагинации </param>
        public async Task<IEnumerable<DocLetterView>> GetExpiredLettersFromUser(Guid userUid, int? directiveType, 
            bool? onControl, int limit, int offset, CancellationToken ct)
        {
            var result = await _sphereContext.ExpiredLettersFromUserViews
                .Where(v => v.InitialAssignedUserUid == userUid && (directiveType == null || v.LetterTypeDoc == directiveType) && (onControl == null || v.HaveTask == onControl))
                .Skip(offset * limit).Take(limit).ToListAsyncSafe(ct);
            return result;
        }

        /// <summary>
        /// Выбрать список писем, которые готовы к подписанию от имени выбранного пользователя, в порядке приоритета
        /// </summary>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        /// <param name="directiveType">Тип документа</param>
        /// <param name="limit">Кол-во документов на странице</param>
        /// <param name="offset">Страница при пагинации </param>
        public async Task<IEnumerable<DocLetterView>> GetReadyLettersFromUser(Guid userUid, int? directiveType, 
            int limit, int offset, CancellationToken ct)
        {
            var result = await _sphereContext.LettersApprovalViews.Where(c => c.IsReady == true && c.Done == false)
                     .Where(c => c.InitialAssignedUserUid == userUid && (directiveType == null || c.LetterTypeDoc == directiveType))
                     .Skip(offset * limit).Take(limit)
                     .ToListAsyncSafe(ct);

            return result.ToList();
        }

        /// <summary>
        /// Выбор писем для упрощенного фильтра
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        public async Task<IEnumerable<DocLetterView>> GetLettersForSimpleFilter(DocLetterFilter filter, CancellationToken ct, Guid? userUid = null)
        {
            if (await _domainsService.DomainUserIsInGroup(filter.DomainUserUid, "Канцелярия", ct) || await _domainsService.DomainUserIsInGroup(filter.DomainUserUid, "СуперАдминистраторы", ct))
            {
                var letters = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

                letters = letters.Distinct().Where(x => x.TreeDepartmentUid == filter.TreeDepartmentUid);

                if (filter == null) return letters;

                letters = letters.Distinct().Where(filter);

                return letters;
            }
            else if (await _domainsService.DomainUserIsInGroup(filter.DomainUserUid, "Руководители", ct))
            {
                var tree = await _sphereContext.TreesDepartments.Where(x => x.Uid == filter.TreeDepartmentUid).FirstOrDefaultAsyncSafe(ct);

                // Letters carry the tree node of their department, so the node uids of the subtree are collected.
                var departments = new List<Guid>();
                departments.Add(tree.Uid);

                var currentTrees = await _sphereContext.TreesDepartments.Where(v => v.ParentUid == tree.Uid)
                    .ToListAsync(ct);
                departments.AddRange(currentTrees.Select(v => v.Uid));

                do
                {
                    var temp = new List<TreesDepartment>();
                    foreach (var t in currentTrees)
                    {
                        var newTree = await _sphereContext.TreesDepartments.Where(v => v.ParentUid == t.Uid)
                            .ToListAsync(ct);

                        if (newTree.Count > 0)
                        {
                            var ww = newTree.Select(v => v.Uid).ToList();
                            departments.AddRange(ww);

                            temp.AddRange(newTree);
                        }
                    }

                    currentTrees.Clear();
                    currentTrees.AddRange(temp);
                } while (currentTrees.Count > 0);

                var letters = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

                letters = letters.Distinct().Where(x => departments.Any(y => y == x.TreeDepartmentUid));

                if (filter == null) return letters;

                letters = letters.Distinct().Where(filter);

                return letters;
            }
            else
            {
                var tree = await _sphereContext.TreesDepartments.Where(x => x.Uid == filter.TreeDepartmentUid).FirstOrDefaultAsyncSafe(ct);
                var departments = new List<TreesDepartment>();
                departments.Add(tree);

                var currentTrees = await _sphereContext.TreesDepartments.Where(v => v.ParentUid == tree.Uid)
                    .ToListAsync(ct);
                departments.AddRange(currentTrees);

                do
                {
                    var temp = new List<TreesDepartment>();
                    foreach (var t in currentTrees)
                    {
                        var newTree = await _sphereContext.TreesDepartments.Where(v => v.ParentUid == t.Uid)
                            .ToListAsync(ct);

                        if (newTree.Count > 0)
                        {
                            departments.AddRange(newTree);
                            temp.AddRange(newTree);
                        }
                    }

                    currentTrees.Clear();
                    currentTrees.AddRange(temp);
                } while (currentTrees.Count > 0);

                var letters_simple = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

                var departmentUids = departments.Select(y => y.Uid).ToList();
                letters_simple = letters_simple.Distinct().Where(x => departmentUids.Contains((Guid)x.TreeDepartmentUid));

                if (filter == null) return letters_simple;

                letters_simple = letters_simple.Distinct().Where(filter);

                return letters_simple;
            }
        }

        /// <summary>
        /// Выбрать список писем для расширенного фильтра с учетом замещения
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        public async Task<IEnumerable<DocLetterView>> GetLettersForSimpleFilterWithSubs(DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            var letters = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

            letters = letters.Distinct().Where(x => x.TreeDepartmentUid == filter.TreeDepartmentUid);

            if (filter == null) return letters;

            letters = letters.Distinct().Where(filter);

            return letters;
        }

        /// <summary>
        /// Выбрать список писем без разбивки на страницы для расширенного фильтра с учетом взаимодействия и параметров ленивой выгрузки
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        public async Task<IEnumerable<DocLetterView>> GetLettersForSimpleFilterWithSubsLazy(LazyLoadArgs args, 
            DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            var query = await GetLettersForSimpleFilterWithSubs(filter, userUid, ct);
            return await query.LazyLoad(args, ct);
        }

        /// <summary>
        /// Подсчет количества писем для расширенного фильтра с учетом взаимодействия и параметров ленивой выгрузки
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        public async Task<int?> GetLettersForSimpleFilterWithSubsCount(DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            var query = await GetLettersForSimpleFilterWithSubs(filter, userUid, ct);
            return await query.AsQueryable().CountAsyncSafe(ct);
        }

        /// <summary>
        /// Выбрать список писем для полнотекстового поиска
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        public async Task<IEnumerable<DocLetterView>> GetLettersForFilter(DocLetterFilter filter, CancellationToken ct, Guid? userUid = null)
        {
            var letters = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

            if (filter == null) return letters;

            if (filter.LetterDirection == null)
            {
                letters = letters.Where(c => c.LetterDirection != null);
            }

            if (filter.IsActual == true)
            {
                letters = letters.Where(c => c.IsActualVersion == true);
            }
            else if (filter.IsActual == false)
            {
                letters = letters.Where(c => c.IsActualVersion == false);
            }

            if (filter.Stage == true)
            {
                letters = letters.Where(c => c.LetterDone == false);
            }
            else if (filter.Stage == false)
            {
                letters = letters.Where(c => c.LetterDone == true); ;
            }

            letters = letters.Distinct().Where(filter);

            return letters;
        }

        /// <summary>
        /// Выбрать список писем для администратора с учетом замещения
        /// </summary>
        /// <param name="filter">Административный фильтр</param>
        public async Task<IEnumerable<DocLetterView>> GetLettersForAdminFilter(DocLetterAdminFilter filter, CancellationToken ct)
        {
            var letters = _sphereContext.DocLetterViews.Where(x => x.IsActualVersion == true);

            return letters;
        }

        /// <summary>
        /// Выбрать информацию о письме по идентификатору действия над письмом
        /// </summary>
        /// <param name="actionId">Идентификатор действия над письмом</param>
        public async Task<DocLetterView> GetLetterByAction(int actionId, CancellationToken ct)
        {
            var act = await _sphereContext.DocActions
                .Where(x => x.IdDocActionType != 21)
                .Where(x => x.IdDocAction == actionId)
                .TagWith(LogTagHelper.GetTag(this))
                .FirstOrDefaultAsyncSafe(ct);

            var result = await _sphereContext.DocLetterViews.Where(x => x.IdDocVersion == act.IdDocVersion)
                .FirstOrDefaultAsyncSafe(ct);

            return result;
        }

        /// <summary>
        /// Выбрать список писем, которые имеют информацию о дефектах для выбранного пользователя в соответствии с фильтром
        /// </summary>
        /// <param name="filter">Фильтр для выборки писем</param>
        /// <param name="userUid">Пользователь, для которого применяется фильтр</param>
        public async Task<IEnumerable<DocLetterView>> GetDefectiveLetters(DocLetterFilter filter, Guid userUid, CancellationToken ct)
        {
            var posts = await _sphereContext.SecPosts.Where(x => x.IsActual == 1 && x.IsDeleted == false && !x.IsRole && x.UserUid == userUid)
                    .AsNoTracking()
                    .ToListAsyncSafe(ct);

            var postsGroup = await _sphereContext.SecPosts.Where(x => x.IsActual == 1 && x.IsDeleted == false && x.IsRole)
                .AsNoTracking()
                .ToListAsyncSafe(ct);

            var groups = new List<(Guid groupUid, bool withChild)>();

            foreach (var fromGroup in postsGroup)
            {
                if (posts.Any(x => x.SecUserGroupUid == fromGroup.SecUserGroupUid))
                {
                    groups.Add((fromGroup.PostUid, (bool)fromGroup.WithChild));
                }
            }

            var usersAvailable = new List<Guid>();
            usersAvailable.Add(userUid);

            foreach (var group in groups)
            {
                if (group.withChild)
                {
                    var userGroups = await _sphereContext.SecPosts.Where(x => x.IsActual == 1 && x.IsDeleted == false && !x.IsRole)
                        .Where(c => c.PostPath.Contains(group.groupUid.ToString()))
                        .Select(c => c.UserUid)
                        .AsNoTracking()
                        .ToListAsyncSafe(ct);

                    usersAvailable.AddRange(userGroups);
                }
                else
                {
                    usersAvailable.Add(group.groupUid);
                }
            }

            var letters = _sphereContext.DocLetterViews
                .FromSqlInterpolated($"EXEC [sec].[GetAvaibleLetterVersions] {userUid}");

            letters = letters.Distinct().Where(x => usersAvailable.Any(y => y == x.UserUid));
            letters = letters.Where(x =>
                    x.LetterDone == false &&
                    _sphereContext.DocLetterDefects.Any(y => y.DocVersionUid == x.DocVersionUid));

            var result = letters;

            if (filter == null) return result;

            result = result.Distinct().Where(filter);
            return result;
        }

        /// <summary>
        /// Выбрать список писем без разбивки на страницы для упрощенного фильтра с учетом параметров ленивой выгрузки
        /// </summary>
        /// <param name="args">Аргументы ленивой выгрузки</param>
        public async Task<IEnumerable<DocLetterView>> GetSimpleFilteredDocuments(LazyLoadArgs args, CancellationToken ct)
        {
            IQueryable<DocLetterView> query = _sphereContext.DocLetterViews;

            if (args.Filter.IsTypeDoc)
            {
                query = query.Where(c => c.IdTypeDoc == args.Filter.IdTypeDoc);
            }
            else if (args.Filter.IdDocType == 2)
            {
                query = query.Where(c => c.IsOrderDocType == true);
            }
            else if (args.Filter.IdDocType == 10)
            {
                query = query.Where(c => c.IsTaskDocType == true);
            }
            else if (args.Filter.IdDocType == 9)
            {
                query = query.Where(c => c.IsPromDocType == true);
            }

            var result = await query.LazyLoad(args, ct);

            return result;
        }

        /// <summary>
        /// Проверить наличие существующих писем
        /// </summary>
        /// <param name="docType">Тип документа</param>
        /// <param name="letterDirection">Тип письма</param>
        /// <param name="letterNum">Исходящий номер</param>
        /// <param name="dateCreate">Дата создания</param>
        /// <param name="senderOrgUid">Организация-отправитель</param>
        public async Task<IEnumerable<DocLetterView>> GetExistsLetters(int? docType, int letterDirection,
            string letterNum, DateTime dateCreate, Guid? senderOrgUid, CancellationToken ct)
        {
            if (docType == null || Equals(letterDirection, default(int))
                || string.IsNullOrWhiteSpace(letterNum) || dateCreate == default(DateTime) || senderOrgUid == null || senderOrgUid == Guid.Empty)
            {
                throw new BusinessException($"Недостаточно данных для проверки исходящего номера");
            }

            return await _sphereContext.DocLetterViews.Where(v =>
                    v.IdTypeDoc == docType && v.LetterDirection == letterDirection && v.LetterNum == letterNum
                            && v.DateCreate.Year == dateCreate.Year && v.SenderOrgUid == senderOrgUid
                            && v.IsActualVersion && !v.IsDeleted)
                        .ToListAsyncSafe(ct);
        }

        /// <summary>
        /// Проверить наличие существующих писем в отметках о регистрации
        /// </summary>
        /// <param name="receiveNum">Регистрационный номер</param>
        /// <param name="dateReceive">Дата регистрации</param>
        /// <param name="departmentName">Наименование подразделения</param>
        public async Task<IEnumerable<DocLetterView>> GetExistsLettersForMarks(string receiveNum,
           DateTime dateReceive, string departmentName, CancellationToken ct)
        {
            var zam = _sphereContext.RegistrationMarkOutputViews.Where(c => c.ReceiveNum == receiveNum && c.DateReceive.Year == dateReceive.Year
                             && c.DepartmentName == departmentName
                             && c.IsDeleted == false && c.IsActual == true);
            if (await zam.AnyAsync(ct))
            {
                var docVersUid = await _sphereContext.RegistrationMarkOutputViews.Where(c => c.ReceiveNum == receiveNum && c.DateReceive.Year == dateReceive.Year
                             && c.DepartmentName == departmentName
                             && c.IsDeleted == false && c.IsActual == true).FirstAsync(ct);

                var result1 = _sphereContext.DocLetterViews.Where(c => c.DocVersionUid == docVersUid.Id.Value);
                return result1;
            }

            if (receiveNum == null || receiveNum == default || receiveNum == string.Empty
                || dateReceive == default(DateTime))
            {
                throw new BusinessException($"Недостаточно данных для проверки регистрационного номера");
            }

            var result = await _sphereContext.DocLetterViews.Where(v =>
                    v.ReceiveNum == receiveNum
                            && v.DateReceive.Year == dateReceive.Year
                            && v.IsActualVersion && !v.IsDeleted)
                        .ToListAsyncSafe(ct);

            return result;
        }

        /// <summary>
        /// Выбрать список избранных писем
        /// </summary>
        /// <param name="userUid">Пользователь, для которого выбираются письма</param>
        public async Task<IEnumerable<DocLetterView>> GetFavoriteLettersForUser(Guid userUid, CancellationToken ct)
        {
            var tempList = (await _sphereContext.FavoritesLettersViews
                .Where(v => v.CreatorUserUid == userUid)
                .ToListAsyncSafe(ct))
                .DistinctBy(v => v.DocUid);

            var retList = new List<DocLetterView>();

            foreach (var let in tempList)
            {
                retList.Add(new DocLetterView
                {
                    DocVersionUid = (Guid)let.DocVersionUid,
                    LetterVersUid = let.LetterVersUid,
                    Number = let.Number,
                    Name = let.Name,
                    DateCreate = (DateTime)let.DateCreate,
                    VersionNumber = let.VersionNumber,
                    DateChangeVersLetter = let.DateChangeVersLetter,
                    LetterNum = let.LetterNum,
                    VersionUidChanged = let.VersionUidChanged,
                    DateChangeVers = let.DateChangeVers,
                    IdDocVersion = (int)let.IdTbl
                });
            }

            return retList;
        }

        // From LettersRepository.NewVersion.cs: the favourites by AppObjectUid, IsFavourites and the approval
        // sets (ForApprovement) that sphereContext does not hold; FillLetterData runs through
        // JoinLettersWithParticipantsAsync (LettersRepository.Join.cs).
        /// <summary>
        /// Fills in favourites, participants, receipt marks and the pending-approval flag on each
        /// view, and returns the same instances. docs is enumerated several times, so a lazy
        /// sequence is evaluated again each time.
        /// </summary>
        public async Task<IEnumerable<DocLetterView>> FillLetterData(IEnumerable<DocLetterView> docs, Guid? isFavoritesForUser, CancellationToken ct)
        {
            // Подготовка избранных писем по документам из выборки
            IQueryable<Favourites>? favourites = isFavoritesForUser.HasValue
                ? _sphereContext.Favourites.AsNoTracking()
                    .Where(x => x.UserUid == isFavoritesForUser
                                && docs.Any(g => x.AppObjectUid == g.VersUid))
                : null;

            // Подготовка участниов писем по документам из выборки
            var docLetterParticipants = docs.Select(x => x.Uid).Distinct().ToArray();
            // Participants for all letters are loaded in one query and grouped by letter. The
            // dictionary stays null when nothing is found, and each lookup below checks for that.
            var letterParticipantsArr = await _sphereContext.DocLetterParticipantView
                .AsNoTracking()
                .Where(x => docLetterParticipants.Contains(x.LetterUid!.Value))
                .ToArrayAsync(ct);
            Dictionary<Guid, IGrouping<Guid, DocLetterParticipantView>>? letterParticipants = letterParticipantsArr
                .Any() ? letterParticipantsArr.GroupBy(x => x.LetterUid!.Value).ToDictionary(x => x.Key, x => x) : null;

            // Подготовка отметок о приеме писем по документам из выборки
            var docLetterReceiveMark = docs.Select(x => x.Uid).Distinct().ToArray();
            // Receive marks use the same one-query-and-group pattern as participants.
            var letterReceiveMarkArr = await _sphereContext.DocLetterReceiveMarkView
                .AsNoTracking()
                .Where(x => docLetterReceiveMark.Contains(x.LetterUid!.Value))
                .ToArrayAsync(ct);
            Dictionary<Guid, IGrouping<Guid, DocLetterReceiveMarkView>>? letterReceiveMarks = letterReceiveMarkArr
                .Any() ? letterReceiveMarkArr.GroupBy(x => x.LetterUid!.Value)
                    .ToDictionary(x => x.Key, x => x) : null;

            // Подготовка состава заявки для согласования

            var forApprovementArr = await _sphereContext.DocDocumentVersion.AsNoTracking()
                .Include(x => x.ForApprovement)
                .Where(x => docs.Any(d => d.Uid == x.Uid)
                            && x.ForApprovement!.FinishDate == null)
                .Select(x => x.Uid)
                .ToArrayAsync(ct);


            // Letters with no participants or no marks keep whatever Sender, Receivers, Approvers
            // and ReceiveMarks they already had. Those fields are not cleared.
            foreach (var docLetterView in docs)
            {
                if (isFavoritesForUser != null)
                {
                    // favourites is a deferred query, so this runs one database query per letter.
                    docLetterView.IsFavourites = favourites?.Any(x => x.AppObjectUid == docLetterView.VersUid) == true;
                }
                if (letterParticipants?.ContainsKey(docLetterView.Uid!.Value) == true)
                {
                    var p = letterParticipants[docLetterView.Uid!.Value];
                    // Only the first sender is taken. Any further sender rows are ignored.
                    docLetterView.Sender = p.FirstOrDefault(x => x.RoleTypeId == (short)DocLetterParticipantRoleTypes.Sender);
                    docLetterView.Receivers = p.Where(x => x.RoleTypeId == (short)DocLetterParticipantRoleTypes.Recipient)
                        .Select(x => (DocLetterParticipantView)x).ToList();
                    docLetterView.Approvers = p.Where(x => x.RoleTypeId == (short)DocLetterParticipantRoleTypes.Approver)
                        .Select(x => (DocLetterParticipantView)x).ToList();
                }
                if (letterReceiveMarks?.ContainsKey(docLetterView.Uid!.Value) == true)
                {
                    docLetterView.ReceiveMarks = letterReceiveMarks[docLetterView.Uid!.Value].Select(x => (DocLetterReceiveMarkView)x).ToList();
                }

                // A letter is flagged when one of its versions has a ForApprovement with no
                // FinishDate, meaning the approval is still open.
                if (docLetterView.Uid.HasValue && forApprovementArr.Contains(docLetterView.Uid.Value))
                {
                    docLetterView.ForApprovementExists = true;
                }
            }

            return docs;
        }

        // From LettersRepository.GetLetter.cs: the letters waiting for a signature, read through
        // FilterBuilder.GetLetterIdsForSign and the participants' InfoChange and DateGetSign, which
        // sphereContext does not hold.
        /// <summary>
        /// Получение писем, ожидающих подписания
        /// </summary>
        /// <param name="userUid">Идентификатор пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <param name="limit">Количество</param>
        /// <param name="offset">Смещение</param>
        /// <returns>Письма, ожидающие подписания</returns>
        public async Task<IEnumerable<DocLetterView>?> GetLettersForSigning(Guid userUid, CancellationToken ct, int limit,
            int offset)
        {
            try
            {
                var lettersForSigning = FilterBuilder.GetLetterIdsForSign(_sphereContext, userUid);

                // Ordering by the participant's change time happens before paging, so offset and limit
                // apply to the newest changes first.
                var letters = await lettersForSigning
                    .Select(l => new {
                        Letter = _sphereContext.DocLetterView.AsNoTracking().First(x => x.Id == l.Id),
                        SignInfo = l.DocLetterParticipant
                    })
                    .OrderByDescending(x => x.SignInfo.InfoChange)
                    .Skip(offset)
                    .Take(limit)
                    .ToListAsync(ct);

                // DateGetSign is copied from the participant row onto the view object after loading,
                // so it is not read from the letter view itself.
                letters.ForEach(x => x.Letter.DateGetSign = x.SignInfo.DateGetSign);

                var result = await FillLetterData(letters.Select(x => x.Letter), ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, ex, "Ошибка получения писем на подпись");
                return null;
            }
        }

        // From LettersRepository.GetAsync.cs: the summary table, over a letter's RegDate, IsRead and IsDone,
        // which DocLetterView does not hold.
        public async Task<IEnumerable<DocLetterView>> Summary(DocLetterFilter filter, Guid userUid, CancellationToken ct, bool? isRead = null, bool? isDone = null)
        {
            try
            {
                var query = CreateLettersQuery();
                query = FilterBuilder.DirectionSearch(query, filter.Direction, filter.SearchOrders, filter.SearchDirectives);
                // The summary filters the period by registration date. The other queries use the
                // default date selector of DateSearch.
                query = FilterBuilder.DateSearch(query, filter.Direction, filter.PeriodDates, ss => (DateTime)ss.docLetter.RegDate);
                var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Letters, ct);
                // Unlike the count and list queries, the summary only matches letters whose
                // preparer is in the substitution list. Authors and role-1 participants are not
                // matched.
                query = query.Where(x => subs.Contains((Guid)x.docLetter.PreparerUserUid));
                var sequence = FilterBuilder.Execute(query, filter.Limit, filter.Offset);
                var actualVersionslist = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, sequence, ct);
                var resultList = await FillLetterData(actualVersionslist, ct, userUid);

                // The read and done filters run in memory after paging, so a page can hold fewer
                // than Limit letters.
                if (isRead != null)
                {
                    resultList = resultList.Where(l => l.IsRead == isRead);
                }

                if (isDone != null)
                {
                    resultList = resultList.Where(l => l.IsDone == isDone);
                }
                return resultList;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения сводной таблицы писем");
                return null;
            }
        }
    }
}
