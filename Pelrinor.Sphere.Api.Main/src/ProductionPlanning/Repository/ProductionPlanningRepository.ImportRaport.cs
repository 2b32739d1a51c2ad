/*
 * Imports a parsed report of incoming parts into production planning inside one database
 * transaction. For each order addition, sender workshops are translated to plan workshops,
 * incoming lines are grouped by part code and workshop, and the order's kit components for each
 * code are filled in kit-number order. Each kit component receives a daily report row of up to its
 * outstanding need. Whatever no kit absorbs is stored as raw report rows. All rows are saved
 * together and committed; any exception is logged and recorded against the action id, and the
 * method returns false.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository;

public partial class ProductionPlanningRepository
{
    public async Task<bool> ImportRaportAsync(int actionId, Raport raport, CancellationToken ct)
    {
        try
        {
            // Disposing the transaction without reaching CommitAsync leaves nothing committed, so
            // a failure partway through writes no partial report.
            await using var t = await _sphereContext.Database.BeginTransactionAsync(ct);
            foreach (var orderAddition in raport.Additions)
            {
                // Only mappings for senders that appear in this addition are loaded. A duplicated
                // ParserManufactory would make ToDictionaryAsync throw into the catch.
                var manufactories = await _sphereContext.PpManufactoryComprasion
                    .Where(x => orderAddition.Components.Select(y => y.CehSender).Contains(x.ParserManufactory))
                    .ToDictionaryAsync(x => x.ParserManufactory, x => x.PlanManufactory, ct);
                // Entries are grouped by code, then keyed by the plan's workshop of the sender (as
                // PpManufactoryComprasion maps it, else the sender itself). A repeated workshop
                // within one code makes ToDictionary throw, which the catch below logs, returning
                // false.
                var additionComponents = orderAddition.Components
                    .GroupBy(x => x.Code)
                    .ToDictionary(x => x.Key, x => x.ToDictionary(y => manufactories.GetValueOrDefault(y.CehSender, y.CehSender)));
                foreach (var additionComponent in additionComponents)
                {
                    // Codes and order numbers are matched case-insensitively with ILike. Ordering
                    // by kit number means lower-numbered kits are filled before later ones. The
                    // sums give what is already reported and corrected for each component.
                    // AsNoTracking is used because these rows are only read.
                    var kitComponents = await _sphereContext.PpProdPlanKitComponent
                        .AsNoTracking()
                        .Where(x => EF.Functions.ILike(x.Kit.ProdPlan.OrderNumber, orderAddition.OrderNumber)
                            && EF.Functions.ILike(x.Product.Code, additionComponent.Key) && !x.IsDeleted)
                        .OrderBy(x => x.Kit.Number)
                        .Select(x => new
                        {
                            x.Id,
                            Code = additionComponent.Key,
                            x.ResponsibleManufacturing,
                            AllNeedest = x.UnitCount * x.UnitCountPerNode,
                            ExistsCount = x.PpDailyRaport.Select(y => y.Count).Sum(),
                            Corrections = x.PpCorrection.Select(x => x.Count).Sum(),
                        })
                        .ToArrayAsync(ct);
                    foreach (var kitComponent in kitComponents)
                    {
                        // Once every workshop entry for a code is used up, the code is removed
                        // below, so the remaining kits for it are not scanned.
                        if (!additionComponents.ContainsKey(kitComponent.Code))
                            break;
                        // A kit component only takes parts from the entry whose workshop equals
                        // its ResponsibleManufacturing.
                        if (additionComponents[kitComponent.Code].ContainsKey(kitComponent.ResponsibleManufacturing))
                        {
                            var manufactoryNeed = 0;
                            // Outstanding need is the required quantity plus corrections minus
                            // what is already reported. For example, 4 units × 3 per node = 12,
                            // plus 2 corrections, minus 10 reported, gives 4.
                            var need = kitComponent.AllNeedest + kitComponent.Corrections - kitComponent.ExistsCount - manufactoryNeed;
                            if (need > 0)
                            {
                                var addition = additionComponents[kitComponent.Code][kitComponent.ResponsibleManufacturing];
                                // The allocation never exceeds what arrived. With a need of 4 and
                                // 10 incoming, 4 are recorded and 6 stay available for later kits.
                                var allocation = Math.Min(need, addition.Count);
                                var pdr = new PpDailyRaport
                                {
                                    KitCompId = kitComponent.Id,
                                    CehSender = addition.CehSender,
                                    Count = allocation,
                                    Date = DateOnly.FromDateTime(addition.DateArrival),
                                    PlmOrderCode = addition.PLMOrderCode,
                                    Transit = addition.Transit,
                                    DocNum = addition.DocNum,
                                    CehRecepient = addition.CehRecepient,
                                    StorageRoom = addition.StorageRoom,
                                    DateApproval = DateOnly.FromDateTime(addition.DateApproval),
                                    DateDocument = DateOnly.FromDateTime(addition.DateDocument),
                                };
                                // Rows are only queued here and written by the single
                                // SaveChangesAsync after all additions.
                                _sphereContext.PpDailyRaport.Add(pdr);
                                addition.Count -= allocation;
                                // Fully consumed entries are removed so the leftover loop below
                                // skips them. A code with no workshops left is dropped entirely.
                                if (addition.Count == 0)
                                {
                                    additionComponents[kitComponent.Code].Remove(kitComponent.ResponsibleManufacturing);
                                    if (additionComponents[kitComponent.Code].Count == 0)
                                    {
                                        additionComponents.Remove(kitComponent.Code);
                                    }
                                }
                            }
                        }
                    }
                }
                // The remaining entries are codes with no matching kit component, workshops that
                // no kit is responsible for, and quantities beyond every kit's need. Each is kept
                // as a raw row under the order number, with its reduced count.
                foreach (var item in additionComponents.Values)
                {
                    foreach (var comp in item.Values)
                    {
                        var raw = new PpRawRaport()
                        {
                            Code = comp.Code,
                            Count = comp.Count,
                            СehSender = comp.CehSender,
                            Name = comp.Name,
                            OrderNum = orderAddition.OrderNumber,
                            Date = DateOnly.FromDateTime(comp.DateArrival),
                            PlmOrderCode = comp.PLMOrderCode,
                            Transit = comp.Transit,
                            DocNum = comp.DocNum,
                            CehRecepient = comp.CehRecepient,
                            StorageRoom = comp.StorageRoom,
                            DateApproval = DateOnly.FromDateTime(comp.DateApproval),
                            DateDocument = DateOnly.FromDateTime(comp.DateDocument),
                        };
                        _sphereContext.PpRawRaport.Add(raw);
                    }
                }
            }
            // A single save covers every addition, so the whole report is stored or none of it is.
            await _sphereContext.SaveChangesAsync(ct);
            await t.CommitAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось записать рапорт");
            // Besides the log, the failure is recorded against actionId before false is returned
            // to the caller.
            await LogParserError(actionId, "Не удалось записать рапорт", ex);
            return false;
        }
    }
}
