/*
 * Writes a parser error onto an existing parser action's comment, updating only that column, and
 * logs rather than throws if anything fails.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ProductionPlanning;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.IdentityModel.Tokens;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class ProductionPlanningRepository
    {
        public async Task LogParserError(int actionId, string message, Exception exception = null)
        {
            try
            {
                if (await _sphereContext.PpParserAction.AnyAsync(x => x.Id == actionId))
                {
                    // A key-only stub is attached instead of loading the row, so no select query
                    // runs.
                    var pac = new PpParserAction {Id = actionId};
                    _sphereContext.PpParserAction.Attach(pac);
                    // With a null exception the comment becomes the message plus a trailing space.
                    pac.Comment = message + " " + exception?.Message;
                    // Only Comment is flagged, so the update leaves the stub's default-valued
                    // columns alone.
                    _sphereContext.Entry(pac).Property(x => x.Comment).IsModified = true;
                    await _sphereContext.SaveChangesAsync();
                    // Detaching frees the key, so a later call with the same id can attach again.
                    _sphereContext.Entry(pac).State = EntityState.Detached;
                }
            }
            catch (Exception e)
            {
                // Every failure is swallowed here, so callers never learn the update failed.
                _logger.LogError(e, "Ошибка добавления лога ошибки ({message}) к действию {actionId}", message,
                    actionId);
            }
        }
    }
}
