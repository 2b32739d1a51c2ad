/*
 * Copies an existing ratification process into a new one bound to a new document version. The
 * source process and its responsible lists are loaded untracked and given fresh keys. Its type-1
 * steps, admonitions, file links and comments are repointed to the new process uid. Everything is
 * written by one SaveChangesAsync call, and only then are next-step notifications sent and the new
 * process read back from RatProcView. Any exception is logged and yields null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    public partial class RatificationRepository
    {
        /// <summary>
        /// Восстановление процесса никем не отклонённого
        /// </summary>
        /// <param name="procUid">процесс, который нужно возобновить</param>
        /// <param name="docVersUid">версия документа для нового процесса</param>
        /// <param name="objUid">документ, к которому привязывается процесс</param>
        /// <param name="userUid">пользователь, перезапустивший процесс</param>
        /// <param name="ct"></param>
        public async Task<RatProcView> ReRunNonVetoProc(Guid procUid, Guid docVersUid, Guid objUid, Guid userUid, CancellationToken ct)
        {
            // Any failure, including FirstAsync throwing when no process has procUid, is caught
            // below and turns into a null return.
            try
            {
                //память не кишит связанными данными?
                var proc = await _sphereContext.RatProcess
                    .AsNoTracking()
                    .Include(s => s.RatProcessXtResponsiblelist)
                    .FirstAsync(p => p.Uid == procUid, ct);

                // The copy keeps a link to its source through PrevProcUid, set here before Uid is
                // overwritten.
                proc.PrevProcUid = procUid;
                // Id is zeroed so the database assigns a new key on insert.
                proc.Id = 0;
                proc.Uid = Guid.NewGuid();
                proc.DateAdd = DateTime.Now;
                proc.StateId = 1; // в работе
                proc.IsArchive = 0;
                proc.DocVersionUid = docVersUid;
                // If GetUser returns null, the null-conditional leaves this field null instead of
                // throwing.
                proc.UserRestartedContinuedProcess = (await _usersService.GetUser(userUid, ct))?.Displaytxt;
                foreach (var respList in proc.RatProcessXtResponsiblelist)
                {
                    respList.Uid = Guid.NewGuid();
                    respList.ProcUid = proc.Uid!.Value;
                }

                // Binds the new process to the document objUid with TypeId 2.
                var tag = new RatProcessObject
                {
                    ObjUid = objUid, // тэг - это документ
                    ProcUid = proc.Uid.Value,
                    TypeId = 2
                };
                await _sphereContext.RatProcessObject.AddAsync(tag, ct);

                // Only steps with TypeId 1 are copied; other steps of the source process are not
                // carried over.
                var steps = await _sphereContext.RatProcessStep
                    .AsNoTracking()
                    .Include(s => s.RatProcessStepXtResponsiblelist)
                    .Where(s => s.ProcUid == procUid && s.TypeId == 1).ToArrayAsync(ct);

                // Each step restarts as freshly received: new keys, state 1, and every resolution,
                // reading, closing and handler field cleared.
                foreach (var step in steps)
                {
                    step.Uid = Guid.NewGuid();
                    step.Id = 0;
                    step.ProcUid = proc.Uid;
                    step.DateAdd = DateTime.Now;
                    step.StateId = 1; // поступивший
                    step.Resolution = null;
                    step.DateClose = null;
                    step.AcceptorUid = null;
                    step.DateRead = null;
                    step.DateEnd = null;
                    step.ActualUserHandledUid = null;
                    step.DateStepReceived = null;

                    // Step responsible users get new Uids, point to the new step, and none is left
                    // marked as currently in work.
                    foreach (var userOfAssignedStepList in step.RatProcessStepXtResponsiblelist)
                    {
                        userOfAssignedStepList.Uid = Guid.NewGuid();
                        userOfAssignedStepList.StepUid = step.Uid.Value;
                        userOfAssignedStepList.IsCurrentlyInWork = false;
                    }
                }

                await _sphereContext.RatProcessStep.AddRangeAsync(steps, ct);


                // Admonitions keep their content and only get new keys and the new process uid.
                var admonitions = await _sphereContext.RatProcessAdmonition
                    .AsNoTracking()
                    .Where(a => a.ProcUid == procUid).ToArrayAsync(ct);

                foreach (var ratProcessAdmonition in admonitions)
                {
                    ratProcessAdmonition.Id = 0;
                    ratProcessAdmonition.Uid = Guid.NewGuid();
                    ratProcessAdmonition.ProcUid = proc.Uid;
                }

                await _sphereContext.RatProcessAdmonition.AddRangeAsync(admonitions, ct);

                var appFiles = await _sphereContext.AppObjectFile
                    .AsNoTracking()
                    .Where(f => f.ObjectUid == procUid).ToArrayAsync(ct);

                // Files are matched by ObjectUid equal to the process uid.
                foreach (var appFile in appFiles)
                {
                    appFile.Id = 0;
                    // The copy keeps its FileUid (the same file) and points to the new process
                    // instead of the source one.
                    appFile.ObjectUid = proc.Uid;
                }

                await _sphereContext.AppObjectFile.AddRangeAsync(appFiles, ct);

                // Comments are matched by DocUid equal to the process uid, so these are the
                // process's own comments.
                var comments = await _sphereContext.DocDocumentComment
                    .AsNoTracking()
                    .Where(c => c.DocUid == procUid).ToArrayAsync(ct);

                foreach (var comment in comments)
                {
                    comment.Id = 0;
                    comment.DocUid = proc.Uid;
                }

                await _sphereContext.DocDocumentComment.AddRangeAsync(comments, ct);

                // Nothing reaches the database until the single SaveChangesAsync below, which
                // writes the process, tag, steps, admonitions, files and comments together.
                await _sphereContext.RatProcess.AddAsync(proc, ct);
                await _sphereContext.SaveChangesAsync(ct);

                // notify
                await AddNextStepNotifications(steps, proc.Name, ct);

                // The result is read back from RatProcView by the new Uid rather than taken from
                // proc.
                var retVal = await _sphereContext.RatProcView
                    .AsNoTracking()
                    .Include(r => r.RatProcessXtResponsiblelist)
                    .FirstAsync(r => r.Uid == proc.Uid, ct);

                return retVal;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка перезапуска процесса согласования {procUid}");
                // Callers get null for every failure and must check for it.
                return null;
            }
        }
    }
}
