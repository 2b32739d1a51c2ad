/*
 * Two repository methods over the Sphere database context. The first checks whether a document
 * version is both the actual version and ready. The second copies an existing action into a new
 * row, optionally closing the source first inside the same transaction. It then reads the new row
 * back from a view and may notify its responsible party. Both methods log failures and return
 * false or null rather than throw.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.RabbitMq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

public partial class ActionsRepository
{
    /// <summary>
    /// Проверка задачи на наличие актуальных распоряжений
    /// </summary>
    public async Task<bool> CheckNeedPublishAsync(int docVersId)
    {
        try
        {
            // True only if the row for this id is its own ActualVersionId and IsReady is true; no
            // matching row gives false.
            return await _sphereContext.DocDocumentVersionViewBase.Where(x => x.VersId == docVersId && x.ActualVersionId == x.VersId && x.IsReady == true).AnyAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка проверки статуса публикации документа {docVersId}");
            // A query failure also gives false, so callers cannot tell it apart from "nothing to
            // publish".
            return false;
        }
    }

    /// <summary>
    /// Создание поручения по копии из другой версии документа или того же самого
    /// </summary>
    /// <param name="closeOld">Закрыть старое поручение</param>
    /// <param name="dateEnd">Дата исполнения</param>
    /// <param name="comment">Текст поручения</param>
    /// <param name="notify">Отправить уведомление на email</param>
    public async Task<DocVersionActionView?> CopyAction( int actionId, bool closeOld, DateTime? dateEnd, string? comment, bool notify, CancellationToken ct)
    {
        try
        {
            // Loaded untracked so the same object can be attached for closing and later re-added
            // as the copy.
            var fromAct = await _sphereContext.DocDocumentVersionAction
                .AsNoTracking()
                .Where(x => x.Id == actionId)
                .FirstOrDefaultAsync(ct);
            // An unknown id returns null before any transaction is opened.
            if (fromAct == null)
                return null;

            using (var transaction = _sphereContext.Database.BeginTransaction())
            {
                try
                {
                    if (closeOld)
                    {
                        // Attaching and flagging only these three properties limits the UPDATE to
                        // IsDone, IsReady and DateDone.
                        _sphereContext.DocDocumentVersionAction.Attach(fromAct);
                        fromAct.IsDone = true;
                        _sphereContext.Entry(fromAct).Property(x => x.IsDone).IsModified = true;

                        fromAct.IsReady = true;
                        _sphereContext.Entry(fromAct).Property(x => x.IsReady).IsModified = true;
                        fromAct.DateDone = DateTime.Now;
                        _sphereContext.Entry(fromAct).Property(x => x.DateDone).IsModified = true;
                        await _sphereContext.SaveChangesAsync(ct);
                        // Detaching is required because the same instance is added again below;
                        // left tracked, resetting Id would clash with the tracked key.
                        _sphereContext.Entry(fromAct).State = EntityState.Detached;
                    }

                    // Id 0 lets the database assign a new key on Add; fields not reset here, such
                    // as the document version, carry over from the source.
                    fromAct.Id = 0;
                    fromAct.Uid = null;
                    fromAct.IsRead = false;
                    fromAct.DateRead = null;
                    fromAct.IsDone = false;
                    fromAct.DateDone = null;
                    fromAct.IsReady = false;
                    fromAct.DateReady = null;
                    fromAct.CommentReady = null;
                    fromAct.DateSaved = DateTime.Now;
                    fromAct.DateBegin = DateTime.Now;

                    fromAct.DateEnd = dateEnd;
                    fromAct.Comment = comment;

                    fromAct.AcceptorUid = null;
                    _sphereContext.DocDocumentVersionAction.Add(fromAct);

                    // Both saves share one transaction, so a failed insert also undoes the closing
                    // of the source when the transaction is disposed uncommitted.
                    await _sphereContext.SaveChangesAsync(ct);

                    await transaction.CommitAsync(ct);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception,"Ошибка транзакции при создании копии поручения");
                    return null;
                }
            }
            
            // After SaveChanges, fromAct.Id holds the generated key of the new row.
            var nAct = await _sphereContext.DocVersionActionView
                .AsNoTracking()
                .Where(x => x.Id == fromAct!.Id)
                .FirstOrDefaultAsync();
            // DateBegin was just set to now, so a found row normally passes this check when notify
            // is true.
            if (notify && nAct is { DateBegin: not null } && nAct.DateBegin.Value.Date <= DateTime.Now.Date) 
                await NotifyAddActionResponsible(nAct);
            return nAct;
        }
        catch (Exception exception)
        {
            // Errors here, including from notification, return null even though the copy may
            // already be committed.
            _logger.LogError(exception, "Ошибка создания копии поручения");
            return null;
        }
    }
}
