/*
 * Creates a list owned by the user in the WaitingForProcess state, links it to each given
 * department, and returns the list as read back from LpPmoListView. Both inserts run inside one
 * database transaction. Any exception is logged and turns into a null result.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    public partial class LpPmoRepository
    {
    /// <summary>
    /// Подать списки
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="name"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<LpPmoListView?> SendListAsync(Guid userUid, string? name, IEnumerable<LpDepartment> departments, CancellationToken ct)
    {
        try
        {
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
            var dbList = _sphereContext.LpPmoList.Add(new LpPmoList()
            {
                AuthorUid = userUid,
                Name = name,
                StateId = LpPmoListState.WaitingForProcess,
            }).Entity;
            // This first save makes the database assign dbList.Id, which the department links
            // below need as their ListId.
            await _sphereContext.SaveChangesAsync(ct);
            // An empty departments sequence still produces a committed list, just with no
            // department links.
            foreach (var department in departments)
            {
                _sphereContext.LpPmoListDepartment.Add(new LpPmoListDepartment()
                {
                    ListId = dbList.Id,
                    LpDepartmentId = department.Id,
                });
            }
            await _sphereContext.SaveChangesAsync(ct);
            // Committing makes the list and its links permanent together. If anything throws
            // before this point, disposing the uncommitted transaction rolls back both inserts.
            await transaction.CommitAsync(ct);
            var result = await _sphereContext.LpPmoListView.FirstAsync(x => x.Id == dbList.Id);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при подаче списков");
            return null;
        }
    }
    }
}
