/*
 * Finds existing non-template contracts that match an offer on procurement id, contract date,
 * contract number and contractor organization, then loads their view rows and passes them through
 * FillContractData. Missing input or any failure returns null instead of a collection.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Transactions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
    /// <summary>
    /// Проверка оферты (предварительный поиск в контрактах поставщика оферты)
    /// </summary>
    /// <param name="offer">Оферта</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<IEnumerable<DocContractView>?> GetOfferAsync(
        DocContractView offer,
        CancellationToken ct
    )
    {
        // Both the contract date and a non-blank contract number are required, so an empty or
        // whitespace number gives null rather than an empty result.
        if (
            !(
                offer.Contractor.ContractDate.HasValue
                && !string.IsNullOrWhiteSpace(offer.Contractor.ContractNumber)
            )
        )
        {
            _logger.LogWarning(
                "Попытка поиска оферт по неуказанной дате и/или номеру договора"
            );
            return null;
        }

        try
        {
            // All five conditions must hold, so a matching number with a different date or
            // organization is not found.
            var retIds = FilterBuilder.Execute(
                CreateContractsQuery()
                    .Where(x =>
                        x.docContract.StateId != (int)ContractState.Template
                        && x.docContract.ZakupEPId == offer.ZakupEPId
                        && x.contractor.ContractDate == offer.Contractor.ContractDate
                        && x.contractor.ContractNumber == offer.Contractor.ContractNumber
                        && x.contractor.OrgUid == offer.Contractor.OrgUid
                    ),
                0,
                0
            );

            // Matched ids are compared with VersId, and rows are read without change tracking.
            var ret2 = await (
                from v in _sphereContext.DocContractView.AsNoTracking()
                where retIds.Contains(v.VersId)
                select v
            ).ToArrayAsync(ct);

            var ret3 = await FillContractData(ret2, ct);

            return ret3;
        }
        catch (Exception e)
        {
            // Because the exception is swallowed, callers get the same null as for missing input.
            _logger.LogError(e, $"Ошибка проверки оферты {offer.Uid}");
            return null;
        }
    }
}
