using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Transactions;
using Pelrinor.Sphere.Api.ActionsQueue;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Exceptions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Handlers;
using Pelrinor.Sphere.Api.Main.Handlers.Contracts;
using Pelrinor.Sphere.Api.Main.Helpers;
using Pelrinor.Sphere.Api.Main.Interfaces;
using Microsoft.EntityFrameworkCore;
using OpenXmlExtensions=Pelrinor.Sphere.Api.DataProtection.Algorithms.OpenXmlExtensions;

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
        // A search needs both a contract date and a non-blank contract number. If either is
        // missing, a warning is logged and null is returned without querying.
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
            // Matches contracts on the offer's procurement, contract date, contract number and
            // supplier organisation. Contracts in the Template state are excluded, so templates
            // never count as existing contracts.
            var retIds = FilterBuilder.Execute(
                CreateContractsQuery()
                    .Where(x =>
                        x.docContract.StateId != (int)ContractState.Template
                        && x.docContract.ZakupEPId == offer.ZakupEPId
                        && x.contractor.ContractDate == offer.Contractor.ContractDate
                        && x.contractor.ContractNumber == offer.ContractNumber
                        && x.contractor.OrgUid == offer.Contractor.OrgUid
                    ),
                0,
                0
            );

            // Loads the full views for the matched version ids. The query is read-only, so change
            // tracking is skipped.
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
            _logger.LogError(e, $"Ошибка проверки оферты {offer.Uid}");
            return null;
        }
    }

    /// <summary>
    /// Records a notification as a new document version. It copies the contract, its extra files
    /// and the contracting party into that version. Every insert runs inside one transaction. If
    /// anything throws before the commit, disposing the transaction rolls all of it back.
    /// </summary>
    public async Task<DocContractView> CreateNotification(
        SecUser creator,
        DocContractView contract,
        CancellationToken ct
    )
    {
        await using var transaction = await _sphereContext.Database.BeginTransactionAsync(
            cancellationToken: ct
        );

        // The version takes the contract's current state and the Notification data type. It always
        // uses the default approval state machine.
        var res = new DocDocumentVersion
        {
            Uid = Guid.NewGuid(),
            StateMachineId = (int)StateGroupApproval.Default,
            StateId = contract.StateId,
            CreateDate = DateTime.UtcNow,
            CreatorId = creator.Id,
            DataTypeId = (int)DataType.Notification,
        };

        await _sphereContext.DocDocumentVersion.AddAsync(res, cancellationToken: ct);

        // The notes document is regenerated unless the existing one is already Ready. The new
        // contract reuses this document.
        if (contract.NotesDocument is not { Status: DocumentStatus.Ready })
            contract.NotesDocument = await CreateNotesDocument(contract, creator.Id, true, ct);

        // Extra files whose binary object is not loaded are fetched by FileId, so the new contract
        // carries the file entities. A null file list counts as empty.
        foreach (var file in contract.ContractExtraFiles ?? Array.Empty<ContractExtraFile>())
            file.File ??= await _sphereContext.CommonBinaryObject.FirstOrDefaultAsync(
                f => f.Id == file.FileId,
                cancellationToken: ct
            );

        #region Договор

        // The copy keeps the contract's Uid and sets ParentVersId to the source version. This
        // links the notification back to the version it came from. Creator and creation date are
        // set from the current call rather than copied.
        var newContract = new DocContract
        {
            VersId = res.Id,
            Uid = contract.Uid,
            ParentVersId = contract.VersId,
            EavcUid = contract.EavcUid,
            Number = contract.Number,
            IsInventory = contract.IsInventory,
            IsExternal = contract.IsExternal,
            SophiaIndex = contract.SophiaIndex,
            SubdivisionId = contract.SubdivisionId,
            Version = contract.Version,
            Bic = contract.Bic,
            DocStatus = contract.DocStatus,
            CreatorId = creator.Id,
            CreateDate = DateTime.UtcNow,
            NotesDocument = contract.NotesDocument,
            ContractExtraFiles = contract.ContractExtraFiles,
            ContractConclusionDate = contract.ContractConclusionDate,
            ContractCurrency = contract.ContractCurrency,
            ContractDate = contract.Contractor.ContractDate,
            ContractfoundationDocument = contract.ContractfoundationDocument,
            ContractNumber = contract.ContractNumber,
            ContractPaymentDeferment = contract.ContractPaymentDeferment,
            ContractPrice = contract.ContractPrice,
            ContractType = contract.ContractType,
            ContragentBossDuty = contract.ContragentBossDuty,
            ContragentBossFName = contract.ContragentBossFName,
            ContragentBossMName = contract.ContragentBossMName,
            ContragentBossSName = contract.ContragentBossSName,
            CustomerBossDuty = contract.CustomerBossDuty,
            CustomerBossFName = contract.CustomerBossFName,
            CustomerBossMName = contract.CustomerBossMName,
            CustomerBossNameTranslit = contract.CustomerBossNameTranslit,
            CustomerBossPerson = contract.CustomerBossPerson,
            CustomerBossSName = contract.CustomerBossSName,
            ExecutionDate = contract.ExecutionDate,
            Explanation = contract.Explanation,
            FCDocumentUid = contract.FCDocumentUid,
            IsSigned = contract.IsSigned,
            PaymentTerms = contract.PaymentTerms,
            ProcedureUid = contract.ProcedureUid,
            PurchaseTypeCode = contract.PurchaseTypeCode,
            PurchaseUid = contract.PurchaseUid,
            Reason = contract.Reason,
            StartDate = contract.StartDate,
            TransferTerms = contract.TransferTerms,
            ViDocument = contract.ViDocument,
            ZakupEPId = contract.ZakupEPId,
            ZakupEPLotId = contract.ZakupEPLotId,
            ApprovalId = contract.ApprovalId,
            CustomerAssetManager = contract.CustomerAssetManager,
            MinistryOfEducationAndScience = contract.MinistryOfEducationAndScience,
            StateId = contract.StateId,
            SourceRequestDocumentUid = contract.SourceRequestDocumentUid,
        };

        await _sphereContext.DocContract.AddAsync(newContract, ct);

        #endregion

        #region Участник

        // The contracting party is copied from the source Contractor and attached to the new
        // version.
        var party = new DocContractParty
        {
            ContractDate = contract.Contractor.ContractDate,
            ContractNumber = contract.Contractor.ContractNumber,
            DocflowOrgUid = contract.Contractor.DocflowOrgUid,
            IsBuyer = contract.Contractor.IsBuyer,
            Name = contract.Contractor.Name,
            NameTranslit = contract.Contractor.NameTranslit,
            OrgUid = contract.Contractor.OrgUid,
            PersonRoleUid = contract.Contractor.PersonRoleUid,
            PowerAttorneyDate = contract.Contractor.PowerAttorneyDate,
            PowerAttorneyNum = contract.Contractor.PowerAttorneyNum,
            RoleName = contract.Contractor.RoleName,
            ThisOrg = contract.Contractor.ThisOrg,
            ContractPersonRole = contract.Contractor.ContractPersonRole,
            CreatorId = creator.Id,
            CreateDate = DateTime.UtcNow,
            ContractId = res.Id,
        };

        await _sphereContext.DocContractParty.AddAsync(party, ct);
        // A single SaveChanges writes the version, contract and party together. Nothing is
        // persisted before this point.
        await _sphereContext.SaveChangesAsync(ct);

        #endregion

        await transaction.CommitAsync(ct);

        // The caller gets back the input contract. Its NotesDocument and file objects may have
        // been filled in above.
        return contract;
    }
}
