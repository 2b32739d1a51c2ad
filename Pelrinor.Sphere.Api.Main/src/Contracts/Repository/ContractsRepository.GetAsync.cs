/*
 * Both methods read the current versions of contracts from the contract view. Unless domain
 * filtering is switched off, they keep only contracts that a row in AppObjectDomain ties to one of
 * the user's document domains. GetAsync returns the rows through LazyLoadAsync, and GetCountAsync
 * returns their count through LazyGetCountAsync, each passing the same args. A null result means
 * either that the domain service returned no list or that an exception was caught and logged, so
 * callers cannot tell the two apart.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    #region Поиск

    public async Task<IEnumerable<DocContractView>?> GetAsync(bool withoutDomains, Guid userUid, CancellationToken ct, LazyLoadArgs args)
    {
        try
        {
            // Only rows whose version id equals the actual version id pass, so older versions of a
            // contract are left out.
            var query = _sphereContext.DocContractView
                .Include(x => x.Customer)
                .Include(x => x.Contractor)
                .AsNoTracking()
                .Where(x => x.VersId == x.ActualVersionId);

            if (withoutDomains == false)
            {
                var userDomains = await _domainsService.GetDomainsUidsForUser(userUid, SubstitutionTypes.Documents, ct);

                if (userDomains is null)
                    return null;

                // The join yields one row per matching domain link, so a contract in two of the
                // user's domains would appear twice without Distinct. Rows with a null DomainUid
                // are dropped before Value is read.
                query = query
                    .Join(_sphereContext.AppObjectDomain.Where(x => x.DomainUid != default && userDomains.ToArray().Any(y => y == x.DomainUid!.Value)).Select(x => x.ObjectUid), contract => contract.Uid, domains => domains, (contract, domains) => contract)
                    .Distinct();
            }

            return await query.LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка поиска договоров");

            return null;
        }
    }

    public async Task<int?> GetCountAsync(bool withoutDomains, Guid userUid, CancellationToken ct, LazyLoadArgs args)
    {
        try
        {
            var query = _sphereContext.DocContractView
                .AsNoTracking()
                .Where(x => x.VersId == x.ActualVersionId);

            if (withoutDomains == false)
            {
                var userDomains = await _domainsService.GetDomainsUidsForUser(userUid, SubstitutionTypes.Documents, ct);

                if (userDomains is null)
                    return null;

                // Here an Any subquery is used instead of the join, so each contract is counted
                // once without needing Distinct.
                query = query
                    .Where(
                        x => _sphereContext.AppObjectDomain
                                    .Any(
                                        y => y.ObjectUid == x.Uid
                                          && y.DomainUid != default
                                          && userDomains.ToArray().Contains(y.DomainUid!.Value)));
            }

            return await query.LazyGetCountAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка поиска договоров");

            return null;
        }
    }

    #endregion
}
