/*
 * Updates ratification process steps and processes through the shared database context, then
 * re-reads the saved row from a view without tracking so the caller gets the stored state. Set
 * copies the step's matching values onto the tracked entity and reconciles its responsible-list
 * rows: missing rows are removed, matching ones updated and the rest inserted, all saved in one
 * SaveChangesAsync call. PartialSet and SetProc copy values only. Any exception is logged and
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        public async Task<RatProcStepView?> Set(RatProcStepView step, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // FirstAsync throws when no step has this Uid, and the catch below turns that into
                // a null result.
                RatProcessStep oldStep = await _sphereContext.RatProcessStep.FirstAsync(s => s.Uid == step.Uid, ct);
                RatProcessStepXtResponsiblelist[] respItems = await _sphereContext.RatProcessStepXtResponsiblelist.Where(x => x.StepUid == step.Uid).ToArrayAsync(ct);

                // SetValues copies only properties whose names match the entity's, so the
                // responsible list is reconciled separately below.
                _sphereContext.Entry(oldStep).CurrentValues.SetValues(step);

                // Удаляем или меняем у существующих записей
                foreach (var item in respItems)
                    if (!step.StepResponsibleList.Any(c => c.Uid == item.Uid))
                    {
                        // Remove only marks the row, and the delete runs at SaveChangesAsync
                        // below.
                        _sphereContext.RatProcessStepXtResponsiblelist.Remove(item);
                    }

                foreach (var item in step.StepResponsibleList)
                {
                    // The Guid.Empty check means an incoming item with an empty Uid never matches
                    // and is inserted as a new row; if two loaded rows matched, SingleOrDefault
                    // would throw and the method returns null.
                    var itemToUpdate = respItems.SingleOrDefault(r => r.Uid == item.Uid && r.Uid != Guid.Empty);
                    if (itemToUpdate != null)
                        _sphereContext.Entry(itemToUpdate).CurrentValues.SetValues(item);
                    else
                    {
                        // The new row's Uid is not set here, and a null ResponsibleUid or step Uid
                        // falls back to Guid.Empty.
                        var newItem = new RatProcessStepXtResponsiblelist()
                        {
                            DaysToRespond = item.DaysToRespond,
                            DisplayTxt = item.DisplayTxt,
                            HoursToRespond = item.HoursToRespond,
                            IsCurrentlyInWork = item.IsCurrentlyInWork,
                            ResponsibleUid = item.ResponsibleUid ?? Guid.Empty,
                            StepUid = step.Uid ?? Guid.Empty,
                            SubOrderFlow = item.SubOrderFlow,
                            TimeToRespond = item.TimeToRespond,
                        };
                        await _sphereContext.RatProcessStepXtResponsiblelist.AddAsync(newItem, ct);
                    }
                }

                await _sphereContext.SaveChangesAsync(ct);

                // AsNoTracking means edits to the returned view are not saved by later calls.
                return await _sphereContext.RatProcStepView.Include(s => s.StepResponsibleList).AsNoTracking().FirstAsync(s => s.Uid == oldStep.Uid, ct);
            }
            catch(Exception ex) { 
                _logger.LogError(ex, $"Ошибка обновления шага {step.Uid}");
                return null;
            }
        }


        public async Task<RatProcStepView?> PartialSet(RatProcStepView step, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var oldStep = await _sphereContext.RatProcessStep.FirstAsync(s => s.Uid == step.Uid, ct);

                // Unlike Set, the responsible-list rows stay as they are.
                _sphereContext.Entry(oldStep).CurrentValues.SetValues(step);

                await _sphereContext.SaveChangesAsync(ct);

                return await _sphereContext.RatProcStepView.Include(s => s.StepResponsibleList).AsNoTracking().FirstAsync(s => s.Uid == oldStep.Uid, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка частичного обновления шага {step.Uid}");
                return null;
            }
        }

        public async Task<RatProcView?> SetProc(RatProcView proc, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                // This lookup is not passed ct, so cancelling does not stop it.
                RatProcess oldProc = await _sphereContext.RatProcess.FirstAsync(s => s.Uid == proc.Uid);

                _sphereContext.Entry(oldProc).CurrentValues.SetValues(proc);

                await _sphereContext.SaveChangesAsync(ct);

                return await _sphereContext.RatProcView.AsNoTracking().FirstAsync(p => p.Uid == oldProc.Uid, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка обновления процесса {proc.Uid}");
                return null;
            }
        }
    }
}
