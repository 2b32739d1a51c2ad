/*
 * Copies a ratification process template and creates a ratification process through the shared
 * `_sphereContext`. The copy loads a template with its steps, step responsibles and responsibles,
 * gives them new identifiers, and inserts them as new rows. Process creation assigns identifiers
 * to the passed-in process, its responsibles and its steps. It then links the process to an
 * object, sets that document's RatState and reloads the stored view. Each method saves once and,
 * on any exception, logs it and returns null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        /// <summary>
        /// Копирование шаблона процесса согласования по уникальному идентификатору
        /// </summary>
        /// <param name="uid">Уникальный идентификатор шаблона</param>
        /// <returns>Скопированная модель шаблона процесса согласования</returns>
        public async Task<RatProcessTemplate> CopyRatProcessTemplate(Guid uid, CancellationToken ct)
        {
            try
            {
                // AsNoTracking leaves the loaded graph detached, so the later Add calls insert it
                // as new rows; FirstAsync throws when no template matches uid with TypeId 1, which
                // ends in the catch.
                RatProcessTemplate templ = await _sphereContext.RatProcessTemplate.AsNoTracking()
                    .Include(t => t.ListOfSteps)
                    .ThenInclude(s => s.StepResponsibleList)
                    .Include(t => t.ResponsibleList)
                    .FirstAsync(t => t.Uid == uid && t.TypeId == 1, ct);
                
                // A zero key counts as unset, so the insert does not reuse the source row's Id.
                templ.Id = 0;
                templ.Uid = Guid.NewGuid();
                // A name "X" becomes "X Копия".
                templ.Name += " Копия";
                
                // The copy's responsibles and steps are the template's rows under new keys.
                var templXtResponsibles = templ.ResponsibleList.Select(rl => (RatProcessTemplateXtResponsiblelist)rl).ToArray();
                // ToArray fixes the cast objects, so the Uid edits below land on the same
                // instances that are added.
                var templXtSteps = templ.ListOfSteps.Select(sl => (RatProcessTemplateXtStep)sl).ToArray();
                foreach (var rl in templXtResponsibles)
                {
                    rl.Uid = Guid.NewGuid();
                    rl.TemplUid = templ.Uid;
                }
                foreach (var sl in templXtSteps)
                {
                    sl.Uid = Guid.NewGuid();
                    sl.TemplUid = templ.Uid;
                    // A null step responsible list is skipped.
                    sl.StepResponsibleList?.ForEach(r => r.Uid = Guid.NewGuid());
                }

                await _sphereContext.RatProcessTemplateXtResponsiblelist.AddRangeAsync(templXtResponsibles, ct);
                await _sphereContext.RatProcessTemplateXtStep.AddRangeAsync(templXtSteps, ct);

                // The children were added on their own above; clearing the navigations keeps the
                // template insert from reaching them again through its graph.
                templ.ResponsibleList = null;
                templ.ListOfSteps = null;
                
                await _sphereContext.RatProcessTemplate.AddAsync(templ, ct);
                // One save commits the template and all child rows together.
                await _sphereContext.SaveChangesAsync(ct);

                return templ;
                
            }
            catch (Exception e)
            {
                // Callers get null on any failure and must check for it.
                _logger.LogError(e, $"Ошибка копирования шаблона процесса {uid}");
                
                return null;
            }
        }

        /// <summary>
        /// Mutates the caller's process object in place before inserting it.
        /// </summary>
        public async Task<RatProcView> CreateProcess(RatProcView process, CancellationToken ct)
        {
            try
            {
                process.DateAdd = DateTime.Now;
                process.Uid = Guid.NewGuid();
                process.Id = 0;
                
                // A null responsible or step list throws here and ends in the catch with null.
                foreach (var responsible in process.RatProcessXtResponsiblelist)
                {
                    responsible.ProcUid = process.Uid;
                    responsible.Uid = Guid.NewGuid();
                }
                foreach (var step in process.RatProcessSteps)
                {
                    step.DateAdd = DateTime.Now;
                    step.ProcUid = process.Uid;
                    step.Uid = Guid.NewGuid();
                    step.Id = 0;

                    if (step.StepResponsibleList != null && step.StepResponsibleList.Any())
                    {
                        foreach (var respStep in step.StepResponsibleList)
                        {
                            respStep.Uid = Guid.Empty;
                        }
                    }
                }

                // The view is cast to the stored entity type; res.Entity supplies the Uid for the
                // reload below.
                var res = await _sphereContext.RatProcess.AddAsync((RatProcess)process, ct);

                var obj = new RatProcessObject()
                {
                    ObjUid = process.RatificationObjectUid,
                    ProcUid = (Guid)process.Uid,
                    TypeId = 2,
                };
                
                await _sphereContext.RatProcessObject.AddAsync(obj, ct);
                
                // FirstAsync throws when no document has this object's Uid, so nothing is saved in
                // that case.
                var doc = await _sphereContext.DocDocument
                    .FirstAsync(d => d.Uid == obj.ObjUid, ct);
                // The tracked document's new state is written by the same save as the process.
                doc.RatState = 1;

                await _sphereContext.SaveChangesAsync(ct);
                
                // FirstOrDefault returns null if the saved process has no row in the view.
                return await _sphereContext.RatProcView.AsNoTracking()
                    .Include(r => r.RatProcessXtResponsiblelist)
                    .FirstOrDefaultAsync(r => r.Uid == res.Entity.Uid, ct);
                
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка создания процесса");
                
                return null;
            }
        }
    }
}
