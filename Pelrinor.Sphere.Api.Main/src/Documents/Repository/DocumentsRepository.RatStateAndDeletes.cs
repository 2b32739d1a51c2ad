using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DocDocument = Pelrinor.Sphere.Api.Data.Models.DocDocument;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    /// <summary>
    /// Репозиторий для работы с документами как OLAP-объектами, с их версиями, блоками и остальными сущностями, связанными с ними.
    /// </summary>
    public partial class DocumentsRepository
    {
        /// <summary>
        /// Удаляет способ доставки по его Id из базы данных.
        /// </summary>
        /// <param name="deliveryId">Id способа.</param>
        /// <param name="ct">Токен отмены асинхронки.</param>
        /// <returns>Удалось ли удалить способ.</returns>
        public async Task<bool> DeleteDocDeliveryById(int deliveryId, CancellationToken ct)
        {
            try
            {
                // Deleting by Id that matches no row is not an error. The save then has nothing to
                // write and the method returns true.
                _sphereContext.DocDocumentVersionDelivery.RemoveRange(_sphereContext.DocDocumentVersionDelivery.Where(x => x.Id == deliveryId));

                // Any database failure or cancellation through ct ends up in the catch below, and
                // the caller gets false instead of an exception.
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }   
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка удаления способа доставки {deliveryId}");
                return false;
            }
        }


        /// <summary>
        /// Удаляет связь документа с проектом, а также связь основания документа с этим проектом.
        /// </summary>
        /// <param name="docUid">Uid документа.</param>
        /// <param name="projUid">Uid проекта.</param>
        /// <param name="ct">Токен отмены асинхронной операции.</param>
        /// <returns>Удалось ли удалить связи.</returns>
        public async Task<bool> DeleteAsDocDocumentProject(Guid docUid, Guid projUid, CancellationToken ct)
        {
            try
            {
                // RemoveRange over a query only marks the matched rows as deleted, and nothing
                // reaches the database until SaveChangesAsync below. If no link matches, nothing
                // is removed and the method still returns true.
                _sphereContext.DocDocumentProject.RemoveRange(_sphereContext.DocDocumentProject.Where(x => x.DocUid == docUid && x.ProUid == projUid));

                // Only the first obligation for the document is taken. The projection builds a
                // bare OblObligation holding just its Uid, so no full row is loaded. AsNoTracking
                // keeps this object out of the change tracker, which means the SaveChangesAsync
                // below never treats it as a change.
                var obl = await _sphereContext.OblObligation.AsNoTracking().Where(obl => obl.DocUid == docUid).Select(obl => new OblObligation(){ Uid = obl.Uid }).FirstOrDefaultAsync(ct);

                // A document with no obligation only loses its project link, and the call still
                // counts as success.
                if (obl is not null)
                    _sphereContext.OblObligationProject.RemoveRange(_sphereContext.OblObligationProject.Where(x => x.ObligationUid == obl.Uid && x.ProjectUid == projUid));

                // Both link removals go through this single SaveChangesAsync call, so the document
                // link and the obligation link are saved together. If the save throws, neither
                // deletion is kept by this call.
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                // The message contains a literal '$' before each Uid because the text already uses
                // interpolation.
                _logger.LogError(ex, $"Ошибка удаления связи документа ${docUid} с проектом ${projUid}");
                return false;
            }
        }

        /// <summary>
        /// Изменяет объекту состояние для ГЦУР СЭД.
        /// </summary>
        /// <param name="docUid">Идентификатор объекта.</param>
        /// <param name="ratState">Состояние из 4-х, которые принимает ГЦУР.</param>
        /// <param name="ct">Токен отмены асинхронной операции.</param>
        /// <returns>Удалось ли изменить состояние объекта для ГЦУР СЭД.</returns>
        public async Task<bool> ChangeDocRatState(Guid docUid, int? ratState, CancellationToken ct)
        {
            try
            {
                // The entity is loaded tracked, so the RatState assignment below is picked up as a
                // change by SaveChangesAsync.
                var doc = await _sphereContext.DocDocument.Where(x => x.Uid == docUid).FirstOrDefaultAsync(ct);

                // An unknown docUid returns false without logging, so callers cannot tell it apart
                // from a failed save.
                if (doc is null)
                    return false;

                // A null ratState clears the stored state. The value is saved as given, with no
                // range check against the four states.
                doc.RatState = ratState;

                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                // The log entry does not include docUid, so the failing document has to be
                // identified from the exception or its context.
                _logger.LogError(ex, $"Ошибка изменения RatState объекта");
                return false;
            }
        }
    }
}
