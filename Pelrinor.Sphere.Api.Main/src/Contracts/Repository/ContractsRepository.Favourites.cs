/*
 * Reads a user's favourite contracts. Each method builds a query of the uids of that user's
 * favourites of object type 1 or 2 that have a non-null uid. It uses that query as a subquery to
 * load, without tracking, only the actual versions of the matching contract views. It then marks
 * them as favourites and either enriches them through FillContractData or counts them. Any
 * exception is logged and returned as null, so callers can tell a failure from an empty result.
 */
#pragma warning disable CS1998

using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    /// <summary>
    /// Получить список избранных договоров для пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    public async Task<IEnumerable<DocContractView>?> GetFavouritesContractsAsync(Guid userUid, CancellationToken ct)
    {
        try
        {
            // This query is not run here; EF Core folds it into the contracts query below as a
            // subquery, so one database round trip serves both.
            var uids = _sphereContext.Favourites
                .AsNoTracking()
                .Where(x => x.UserUid == userUid && (x.ObjType == 1 || x.ObjType == 2) && x.ObjUid != null)
                .Select(x => x.ObjUid);

            // Contains is a membership test, so a contract favourited under both type 1 and type 2
            // still appears once; the version check drops rows that are not the actual version.
            var contracts = await _sphereContext.DocContractView
                .AsNoTracking()
                .Where(x => uids.Contains(x.Uid) && x.VersId == x.ActualVersionId)
                .ToArrayAsync(ct);

            // Rows are untracked, so this flag exists only on the returned objects and is never
            // written back.
            contracts.AsParallel().ForAll(x => x.IsFavorite = true);

            return await FillContractData(contracts, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка избранных договоров для пользователя {userUid}",
                Array.Empty<object>());
            // Null, unlike an empty collection, means the read failed.
            return null;
        }
    }

    /// <summary>
    /// Получить количество избранных договоров для пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    public async Task<int?> GetFavouritesContractsCountAsync(Guid userUid, CancellationToken ct)
    {
        try
        {
            var uids = _sphereContext.Favourites
                .AsNoTracking()
                .Where(x => x.UserUid == userUid && (x.ObjType == 1 || x.ObjType == 2) && x.ObjUid != null)
                .Select(x => x.ObjUid);

            var contracts = await _sphereContext.DocContractView
                .AsNoTracking()
                .Where(x => uids.Contains(x.Uid) && x.VersId == x.ActualVersionId)
                .ToArrayAsync(ct);

            contracts.AsParallel().ForAll(x => x.IsFavorite = true);

            // The count is the number of actual-version rows loaded, so favourites without such a
            // row are not counted.
            return contracts.Count();
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка избранных договоров для пользователя {userUid}",
                Array.Empty<object>());
            return null;
        }
    }

    /// <summary>
    /// Получить список избранных договоров для пользователя с ленивой загрузкой
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="args">Аргументы ленивой загрузки</param>
    public async Task<IEnumerable<DocContractView>?> GetFavouritesContractsAsync(Guid userUid, LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            var uids = _sphereContext.Favourites
                .AsNoTracking()
                .Where(x => x.UserUid == userUid && (x.ObjType == 1 || x.ObjType == 2) && x.ObjUid != null)
                .Select(x => x.ObjUid);

            // HandleLazyArgs shapes only the user's actual contracts, after the favourites filter.
            var contracts = await _sphereContext.DocContractView
                .AsNoTracking()
                .Where(x => uids.Contains(x.Uid) && x.VersId == x.ActualVersionId)
                .HandleLazyArgs(args)
                .ToArrayAsync(ct);

            // HandleLazyArgs ran in the query, so only the current page is flagged and enriched
            // here.
            contracts.AsParallel().ForAll(x => x.IsFavorite = true);

            return await FillContractData(contracts, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка избранных договоров для пользователя {userUid}",
                Array.Empty<object>());
            return null;
        }
    }
}
