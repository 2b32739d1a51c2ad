/*
 * Brings a stored approval process in line with an incoming view. It loads the tracked process
 * with its responsible links and steps and copies scalar values over it. It then compares the
 * responsible list and the step list by Uid, removing rows that are absent, updating rows that
 * match and adding new ones. For matched steps it also compares each step's responsible links the
 * same way. A single SaveChangesAsync commits everything, the result is re-read untracked from the
 * view, and any exception becomes a logged null result.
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

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

public partial class RatificationRepository
{
    /// <summary>
    /// Обновление согласования
    /// </summary>
    public async Task<RatProcView> UpdateRatProcess(RatProcView process, bool isAdminEdit, CancellationToken ct)
    {
        try
        {
            // FirstAsync throws when no process has this Uid, so a missing process ends in the
            // catch block and returns null.
            var oldProc = await _sphereContext.RatProcess
                .Include(p => p.RatProcessXtResponsiblelist)
                .Include(p => p.RatProcessStep)
                .Where(p => p.Uid == process.Uid)
                .FirstAsync(cancellationToken: ct);

            // SetValues copies only matching scalar properties; the collections are reconciled by
            // the loops below.
            _sphereContext.Entry(oldProc).CurrentValues.SetValues((RatProcess)process);

            // Найдем все записи ответственных и удалим их
            foreach (var responsible in oldProc.RatProcessXtResponsiblelist.ToList())
            {
                // A stored responsible is deleted when no incoming item carries its Uid.
                if (!process.RatProcessXtResponsiblelist.Any(c => c.Uid == responsible.Uid))
                {
                    _sphereContext.RatProcessXtResponsiblelist.Remove(responsible);
                }
            }

            // Обновим ответственных
            foreach (var responsible in process.RatProcessXtResponsiblelist)
            {
                // The Guid.Empty check stops an incoming item with an empty Uid from matching a
                // stored row. Items that match nothing are inserted below.
                var rat = oldProc.RatProcessXtResponsiblelist.SingleOrDefault(r =>
                    r.Uid == responsible.Uid && r.Uid != Guid.Empty);

                if (rat != null)
                {
                    _sphereContext.Entry(rat)
                        .CurrentValues.SetValues(responsible);

                    continue;
                }

                // A new row always gets a fresh Uid, so any Uid sent by the client is not kept. A
                // null ResponsibleUid or process Uid is stored as Guid.Empty.
                rat = new RatProcessXtResponsiblelist
                {
                    DisplayTxt = responsible.DisplayTxt,
                    ResponsibleUid = responsible.ResponsibleUid ?? default,
                    Uid = Guid.NewGuid(),
                    IsNotify = responsible.IsNotify,
                    ProcUid = process.Uid ?? default
                };

                await _sphereContext.RatProcessXtResponsiblelist.AddAsync(rat, ct);
            }

            // Обновим шаги
            if (process.RatProcessSteps != null)
            {
                // Найдем все записи шагов и удалим их
                foreach (var step in oldProc.RatProcessStep.ToList())
                {
                    // An absent step is deleted only if it is type 1, or type 2 when isAdminEdit
                    // is set. Any other absent step stays in the database.
                    if (!process.RatProcessSteps.Any(s => s.Uid == step.Uid)
                        // оставляем подэтап в заявках, т.к. у них адмистратору можно менять подэтапы
                        && (step.TypeId == 1 || (step.TypeId == 2 && isAdminEdit)))
                    {
                        // The deletion targets a database query, so child steps whose
                        // ParentStepUid points at this step are removed along with it.
                        _sphereContext.RatProcessStep.RemoveRange(_sphereContext.RatProcessStep.Where(s =>
                            s.Uid == step.Uid || s.ParentStepUid == step.Uid));
                    }
                }

                // Обновим шаги
                foreach (var step in process.RatProcessSteps)
                {
                    var dbStep =
                        oldProc.RatProcessStep.SingleOrDefault(s =>
                            s.Uid == step.Uid);
                    if (dbStep != null)
                    {
                        // A matched incoming step with Id 0 is skipped entirely: neither its
                        // values nor its responsible links are updated.
                        if (step.Id == 0)
                        {
                            continue;
                        }

                        var trackedStep = await _sphereContext.RatProcessStep
                            .Where(s => s.Uid == step.Uid)
                            .FirstAsync(cancellationToken: ct);

                        // Step responsibles are read from the database by StepUid, not from a
                        // navigation property, and are then compared by Uid against
                        // step.StepResponsibleList.
                        var dbResponsibles =
                            await _sphereContext.RatProcessStepXtResponsiblelist
                                .Where(x => x.StepUid == step.Uid)
                                .ToArrayAsync(cancellationToken: ct);

                        _sphereContext.Entry(trackedStep).CurrentValues.SetValues(step);

                        foreach (var responsible in dbResponsibles)
                        {
                            // Same rule as for process responsibles: a stored link with no
                            // incoming Uid match is deleted.
                            if (!step.StepResponsibleList.Any(c => c.Uid == responsible.Uid))
                            {
                                _sphereContext.RatProcessStepXtResponsiblelist.Remove(responsible);
                            }
                        }

                        // Сохранение связи шагов с ответственными
                        foreach (var responsible in step.StepResponsibleList)
                        {
                            // An empty Uid never matches, so an incoming link with an empty Uid is
                            // always added as a new row.
                            var rp =
                                dbResponsibles.SingleOrDefault(r =>
                                    r.Uid == responsible.Uid && r.Uid != Guid.Empty);

                            if (rp != null)
                            {
                                _sphereContext.Entry(rp)
                                    .CurrentValues.SetValues(responsible);

                                continue;
                            }

                            rp = new RatProcessStepXtResponsiblelist()
                            {
                                DaysToRespond = responsible.DaysToRespond,
                                DisplayTxt = responsible.DisplayTxt,
                                HoursToRespond = responsible.HoursToRespond,
                                IsCurrentlyInWork = responsible.IsCurrentlyInWork,
                                ResponsibleUid = responsible.ResponsibleUid ?? default,
                                StepUid = step.Uid ?? default,
                                SubOrderFlow = responsible.SubOrderFlow,
                                TimeToRespond = responsible.TimeToRespond
                            };

                            await _sphereContext.RatProcessStepXtResponsiblelist.AddAsync(rp, ct);
                        }
                    }
                    else
                    {
                        // A step with no stored match is inserted as new. Resetting Id and
                        // assigning a fresh Uid means the incoming identifiers are discarded, and
                        // the step is bound to this process.
                        step.Id = 0; // Для очистки id 
                        step.DateAdd = DateTime.Now;
                        step.ProcUid = process.Uid;
                        step.Uid = Guid.NewGuid();

                        await _sphereContext.RatProcessStep.AddAsync((RatProcessStep)step, ct);
                    }
                }
            }

            // All the removals, updates and inserts queued above are committed together in this
            // one call.
            await _sphereContext.SaveChangesAsync(ct);

            // The view is read untracked and includes only the process responsibles, not the
            // steps.
            var newProc = await _sphereContext.RatProcView
                .Include(r => r.RatProcessXtResponsiblelist)
                .AsNoTracking()
                .Where(r => r.Uid == oldProc.Uid)
                .FirstAsync(cancellationToken: ct);


            return newProc;
        }
        catch (Exception ex)
        {
            // Every failure is swallowed here, including cancellation, so callers must treat null
            // as "update failed".
            _logger.LogError(ex, $"Ошибка обновления процесса {process.Uid}");
            return null;
        }
    }
}
