/*
 * Fills a batch of contract view rows with their customer and contractor parties, nomenclature
 * lines and, when a user id is given, a favourite flag, changing the passed objects in place.
 * Parties and nomenclature are each loaded by one query filtered on the documents' version uids,
 * grouped in memory, then matched to each document. Cancellation is checked after each query and
 * for every document.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    public async Task<IEnumerable<DocContractView>> FillContractData(IEnumerable<DocContractView> docs, CancellationToken ct, Guid? isFavoritesForUser = null)
    {
        // Null or empty input is returned as is, with no database query.
        if (docs != null && docs.Any())
        {
            IQueryable<Favourites>? opt = null;

            if (isFavoritesForUser.HasValue)
            {
                // Only this user's favourites of object types 1 and 2 are selected; the query runs
                // later, after it is narrowed to the documents' uids.
                opt = _sphereContext.Favourites
                    .AsNoTracking()
                    .Where(x => x.UserUid == isFavoritesForUser && (x.ObjType == 1 || x.ObjType == 2));
            }

            // This projection becomes an IN filter on the contract Uid, so parties and
            // nomenclature are keyed by contract version, not document uid.
            var versUids = docs.Select(x => x.VersUid);

            // A null ContractUid groups under Guid.Empty; for example, two parties of version A
            // and one of B give a two-entry dictionary.
            var parties = (await _sphereContext.DocContract
                    .AsNoTracking()
                    .Join(_sphereContext.DocContractPartyView.AsNoTracking(),
                        contract => contract.Uid,
                        party => party.ContractUid,
                        (contract, party) => new { contract, party })
                    .Where(x => versUids.Contains(x.contract.Uid))
                    .Select(x => x.party)
                    .ToArrayAsync(ct))
                .GroupBy(x => x.ContractUid.GetValueOrDefault())
                .Select(x => new { x.Key, Elems = x })
                .ToDictionary(x => x.Key, x => x.Elems);

            ct.ThrowIfCancellationRequested();

            var nomenclature = (await _sphereContext.DocContract
                    .AsNoTracking()
                    .Join(_sphereContext.DocContractNomenclatureView.AsNoTracking(),
                        contract => contract.Uid,
                        nomenclature => nomenclature.ContractUid,
                        (contract, nomenclature) => new { contract, nomenclature })
                    .Where(x => versUids.Contains(x.contract.Uid))
                    .Select(x => x.nomenclature)
                    .ToArrayAsync(ct))
                .GroupBy(x => x.ContractUid.GetValueOrDefault())
                .Select(x => new { x.Key, Elems = x })
                .ToDictionary(x => x.Key, x => x.Elems);

            ct.ThrowIfCancellationRequested();

            // favIds stays null without a user, so IsFavorite is then never set.
            var favIds = (opt == null) ? null : new HashSet<Guid>((await opt
                .Where(x => docs.Select(x => x.Uid).Contains(x.ObjUid))
                .Select(x => x.ObjUid.GetValueOrDefault())
                .Distinct()
                .ToArrayAsync(ct)));

            ct.ThrowIfCancellationRequested();

            foreach (var doc in docs)
            {
                ct.ThrowIfCancellationRequested();

                // A document with a null VersUid looks up Guid.Empty.
                if (parties.ContainsKey(doc.VersUid.GetValueOrDefault()))
                {
                    var str = parties[doc.VersUid.GetValueOrDefault()];

                    // Customer and Contractor stay unchanged when the version has no parties.
                    doc.Customer = str.FirstOrDefault(x => doc.CustomerUid == x.Uid);
                    doc.Contractor = str.FirstOrDefault(x => doc.ContractorUid == x.Uid);
                }

                if (nomenclature.ContainsKey(doc.VersUid.GetValueOrDefault()))
                {
                    // The group is copied into a new list for the document.
                    doc.Nomenclature = nomenclature[doc.VersUid.GetValueOrDefault()].ToList();
                }

                // Favourites match on doc.Uid with ObjType 1 or 2, unlike parties and nomenclature,
                // which match on VersUid.
                if (favIds != null && favIds.Contains(doc.Uid.GetValueOrDefault()))
                {
                    doc.IsFavorite = true;
                }
            }

            return docs;
        }

        return docs;
    }
}
