/*
 * Inserts a task relation as a new row and hands back the saved, untracked entity, or null if
 * saving fails.
 */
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


namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
    public partial class ProTasksRepository
    {

        #region Service Objects Or Task Relations Methods

        public async Task<ProTaskRelation?> AddRelation(ProTaskRelation relation, CancellationToken ct)
        {
            try
            {
                // Clears any caller-supplied Id so the relation is added as a new row and its key
                // is assigned on save.
                relation.Id = 0;
                _sphereContext.ProTaskRelation.Add(relation);
                await _sphereContext.SaveChangesAsync(ct);
                // Detaching stops the shared context from tracking this instance after the save;
                // the returned object still carries its new Id.
                _sphereContext.Entry(relation).State = EntityState.Detached;

                return relation;
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is logged and turned into null.
                _logger.LogError(ex, "Ошибка добавления связи задач");
                return null;
            }
        }


        #endregion
    }
}
