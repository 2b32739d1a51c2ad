using System.Linq.Expressions;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.DataExtensions;

using Pelrinor.Sphere.Api.Main.Hubs;
using Pelrinor.Sphere.Api.Main.Services.Ai;
using Pelrinor.Sphere.Api.Main.Services.Data;
using Pelrinor.Sphere.Api.Main.Services.ProTasks.ViewModels;
using Pelrinor.Sphere.Api.Main.Services.ExchangeHq.FilesRepository;
using Pelrinor.Sphere.Api.Main.Services.ExchangeHq.Actions;
using Pelrinor.Sphere.Api.ActionsQueue;


namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {

        #region Service Objects Or Task Relations Methods

        public async Task<ProTaskRelation?> AddRelation(ProTaskRelation relation, CancellationToken ct)
        {
            try
            {
                // Id is zeroed so the database assigns a new key instead of inserting the caller's
                // value.
                relation.Id = 0;
                _sphereContext.ProTaskRelation.Add(relation);
                await _sphereContext.SaveChangesAsync(ct);
                // Detached so the returned object is not tracked by this long-lived context and
                // later saves do not touch it.
                _sphereContext.Entry(relation).State = EntityState.Detached;

                return relation;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as null rather than thrown.
                _logger.LogError(ex, "Ошибка добавления связи задач");
                return null;
            }
        }


        public async Task<bool> RemoveRelation(int relationId, CancellationToken ct)
        {
            try
            {
                // The link is read before the delete so its task ids are still available for the
                // workflow cleanup and the flag reset; a missing id yields null here and the
                // failure is caught below.
                var delRel = _sphereContext.ProTaskRelationView.AsNoTracking().FirstOrDefault(x => x.Id == relationId)!;

                // Wf
                await RemoveWfTaskRelation(delRel, _wfProc.WfMessageQueue, _wfProc.CancelWfCommandTokenSource.Token);

                // удаляем
                var res = _sphereContext.Database.ExecuteSqlInterpolated($"DELETE FROM ProTaskRelation WHERE Id = {relationId}");

                // The dependent task is only updated when a row was actually deleted.
                if (res > 0)
                {
                    var dbTask = _sphereContext.ProTask.FirstOrDefault(x => x.Id == delRel.HasTaskId)!;
                    dbTask.IsWf = false;
                    dbTask.EditDate = DateTime.Now;
                }

                // Raw SQL already ran on its own; this save persists only the task flag and edit
                // time.
                await _sphereContext.SaveChangesAsync(ct);
                return res > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка удаления связи объекта БД с задачей");
                return false;
            }

        }

        #endregion
    }
}
