using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Core.Models.Contract;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Models.Const;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

public partial class ContractsRepository
{
#pragma warning disable CA1031
    /// <summary>
    /// A failure is logged and returned as false instead of thrown. A profitId that matches no row
    /// still returns true.
    /// </summary>
    public async Task<bool> DeleteOblProfitAsync(int profitId, CancellationToken ct)
    {
        try
        {
            _sphereContext.OblProfit.RemoveRange(_sphereContext.OblProfit.Where(x => x.Id == profitId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка удаления записи о факте оплаты {profitId}");
            return false;
        }
    }

    public async Task<DocContractView> UpdateContractAsync(
        DocContractView contract,
        SecUser creator,
        CancellationToken ct
    )
    {
        IDbContextTransaction? transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
        // The artefact is saved before the try block. If that save throws, the transaction opened
        // above is never rolled back here.
        var documentId = await _artefactRepository.SaveArtefactAsync(contract.Document, creator, ct);
        #region Новая модель
        // Line ids and timestamps set here are not written to the database. Only the copies made
        // below, tied to the new version, are inserted.
        var docNomenclatures = contract.Nomenclatures.Select(x => new DocContractNomenclature
        {
            Id = x.Id,
            ServiceId = x.Service.Id,
            Name = x.Name,
            Amount = x.Amount,
            UnitId = x.Unit.Id,
            Vat = x.Vat,
            Price = x.Price,
            UserCreatedId = creator.Id,
            DateCreated = DateTimeOffset.UtcNow,
        }).ToArray();
        #endregion

        try
        {
            var parties = contract.Parties.Select(x => new DocContractPartyLink
            {
                PartyId = x.Id,
                MainParty = x.MainParty,
            }).ToList();

            var document = new DocDocument
            {
                Id = documentId, Number = contract.Document.Number, DateCreated = contract.Document.DateCreated,
                ProductLinks = DocumentTemplateFactory.GetContractsNomenclaturesTemplate().Select(
                    x => new DocProductDocumentLink
                    {
                        ProductId = x.Id, Amount = x.Amount, UnitId = x.Unit.Id, Price = x.Price, VAT = x.Vat,
                    }
                ).ToArray(), Name = contract.Document.Name, TypeId = DocumentType.Dogovor,
            };

            var version = new DocDocumentVersion
            {
                DocId = documentId, Version = 1, CreatorId = creator.Id, Status = 1, DocTypeId = 1,
                StatusInMatrix = 1,
                HtmlData = await FillDocumentTemplateAsync(
                    contract.Parties,
                    DocumentTemplateFactory.GetContractsNomenclaturesTemplate(),
                    ct
                ),
                JsonData = "{}",
                Store = true, DateCreated = DateTimeOffset.UtcNow, IsSaved = false,
            };

            // This is a query that is not run here. It is expanded inside the nomenclature delete
            // below, so it selects the old versions at the moment that delete is saved.
            var oldVersionIds = _sphereContext.DocDocumentVersion
                                              .Where(x => x.DocId == documentId).Select(x => x.Id);

            _sphereContext.DocContractNomenclatures.RemoveRange(
                _sphereContext.DocContractNomenclatures.Where(x => oldVersionIds.Contains(x.VersionId))
            );
            // Every existing version of this document has its number raised by 1000 in the
            // database before the new row with Version = 1 is added, so older versions keep their
            // order and sit above the new one. ExecuteUpdateAsync runs at once and is not held
            // back by the change tracker.
            await _sphereContext.DocDocumentVersion.Where(x => x.Version > 0 && x.DocId == documentId).ExecuteUpdateAsync(
                builder => builder.SetProperty(
                    x => x.Version,
                    x => x.Version + 1000
                ), ct
            );

            await _sphereContext.Document.AddAsync(document, ct);
            // The document has to be saved before the version is added, since the version points
            // at documentId.
            var result = await _sphereContext.SaveChangesAsync(ct);

            await _sphereContext.DocDocumentVersion.AddAsync(version, ct);
            // The version is saved on its own so that version.Id has its database value before it
            // is copied into the party and nomenclature rows.
            result += await _sphereContext.SaveChangesAsync(ct);
            // Party and nomenclature rows are written only when at least one of the two lists has
            // items. With both empty, the version is stored with no links.
            if (parties.Count > 0 || docNomenclatures.Length > 0)
            {
                await _sphereContext.DocContractParties.AddAsync(
                    new DocContractParties { ContractId = documentId, VersionId = version.Id, Parties = parties },
                    ct
                );
                #region Новая модель
                await _sphereContext.DocContractNomenclatures.AddRangeAsync(docNomenclatures.Select(x => new DocContractNomenclature
                {
                    ServiceId = x.ServiceId,
                    Name = x.Name,
                    Amount = x.Amount,
                    UnitId = x.UnitId,
                    Vat = x.Vat,
                    Price = x.Price,
                    UserCreatedId = creator.Id,
                    DateCreated = DateTimeOffset.UtcNow,
                    VersionId = version.Id,
                }));
                #endregion
                result += await _sphereContext.SaveChangesAsync(ct);
            }

            await transaction.CommitAsync(ct);
            contract.Document.Id = document.Id;
            return contract;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка обновления контракта для создателя {creator.Id}");
            // Any failure after the transaction starts rolls back the deletes, the version
            // renumbering and the inserts, and the exception is then thrown again.
            await transaction.RollbackAsync(ct);

            throw;
        }
    }
#pragma warning restore CA1031
}
