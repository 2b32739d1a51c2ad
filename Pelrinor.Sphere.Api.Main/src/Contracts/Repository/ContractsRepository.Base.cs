using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

// The collection query that GetOfferAsync (.Offer.cs) and GetPriceByOkpdAsync (.Prices.cs) call and no piece holds.
public partial class ContractsRepository
{
    /// <summary>
    /// Актуальные версии договоров (кроме удаленных) с контрагентом, заказчиком и номенклатурой
    /// </summary>
    private IQueryable<ContractFilterAggregator> CreateContractsQuery()
        => from docContract in _sphereContext.DocContractView.AsNoTracking()
            where docContract.VersId == docContract.ActualVersionId && docContract.StateId != 16
            from contractor in _sphereContext.DocContractPartyView.AsNoTracking()
                .Where(x => x.Uid == docContract.ContractorUid).DefaultIfEmpty()
            from customer in _sphereContext.DocContractPartyView.AsNoTracking()
                .Where(x => x.Uid == docContract.CustomerUid).DefaultIfEmpty()
            from nomenclature in _sphereContext.DocContractNomenclatureView.AsNoTracking()
                .Where(x => x.ContractUid == docContract.VersUid).DefaultIfEmpty()
            select new ContractFilterAggregator
            {
                docContract = docContract, contractor = contractor, customer = customer, nomenclature = nomenclature
            };
}
