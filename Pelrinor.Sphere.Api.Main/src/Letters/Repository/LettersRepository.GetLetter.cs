using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

/// <summary>
/// Репозиторий для работы с документами и их версиями  
/// </summary>
[SphereService(lifetime: ServiceLifetime.Scoped)]
public partial class LettersRepository
{
    /// <summary>
    /// Поиск существующих писем по переданным данным
    /// </summary>
    /// <param name="letterDirection">Направление письма</param>
    /// <param name="letterNum">Номер письма</param>
    /// <param name="dateCreate">Дата создания/отправки/регистрации письма</param>
    /// <param name="senderOrgUid">Идентификатор организации-отправителя НМ письма</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="docType">Вид документа</param>
    /// <returns>Найденное письмо или null</returns>
    public async Task<IEnumerable<DocLetterView>?> GetLetterByRegParams(int letterDirection, string letterNum,
        DateTime dateCreate, Guid? senderOrgUid, int? docType, CancellationToken ct)
    {
        try
        {
            // Numbers written as "no number" in any of these spellings are never matched, so the
            // search returns an empty list rather than null.
            if (letterNum.ToLower() is "бн" or "б/н" or "б-н")
                return Array.Empty<DocLetterView>();

            int letterType;

            // Without an explicit document type, only Native letters are searched.
            if (docType == null)
                letterType = (int) DocumentTypeEnum.Letter;
            else
                letterType = docType.Value;

            // Only the actual version of each letter counts, and both the permanent and the
            // temporary send number are compared; the date matches by day, so time of day is
            // ignored and letters without a send date are excluded.
            var docsByNumber = _sphereContext.DocLetterView
                .AsNoTracking()
                .Where(docVersions => docVersions.TypeId == letterType
                                      && docVersions.VersId == docVersions.ActualVersionId
                                      && docVersions.LetterDirection == letterDirection
                                      && (docVersions.NumberSend == letterNum ||
                                          docVersions.TempNumberSend == letterNum)
                                      && docVersions.DateSend != null &&
                                      docVersions.DateSend.Value.Date == dateCreate.Date);

            //Если исходящее, дополнительно ищем по отправителю
            if (letterDirection == (int) LetterTypeEnum.Outgoing && senderOrgUid.HasValue && senderOrgUid != Guid.Empty)
            {
                // The inner join keeps only letters that have a Sender participant from the given
                // organisation; a letter with several matching sender rows can appear more than
                // once here.
                docsByNumber = docsByNumber
                    .Join(_sphereContext.DocLetterParticipant.AsNoTracking(),
                        letters => letters.VersUid,
                        participants => participants.LetterUid,
                        (letters, participants) => new { letters, participants }
                        )
                    .Where(x => x.participants.RoleTypeId == (int)ParticipantRoleType.Sender &&
                                x.participants.OrgUid == senderOrgUid)
                    .Select(x => x.letters);
            }

            // Only the Id column is projected; the query stays unexecuted and is composed into the
            // actual-version lookup below.
            var notFilteredIds = docsByNumber.Select(x => x.Id);

            var existingLetter = await FilterBuilder.GetActualVersionsForLetters(_sphereContext.DocLetterView, notFilteredIds, ct);

            var result = await FillLetterData(existingLetter, ct);

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged and turned into null, so callers must
            // tell null (error) from an empty list (nothing found).
            _logger.Log(LogLevel.Error, ex, "Ошибка при поиске существующих писем");
            return null;
        }
    }

    /// <summary>
    /// Получение актуальной версии письма по идентификатору исходного письма
    /// </summary>
    /// <param name="letterId">Идентификатор исходного письма</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="forUserUid">Идентификатор пользователя отсылающего запрос (для даты прочтения)</param>
    /// <returns>DocLetterView с заполненными данными</returns>
    public async Task<DocLetterView?> GetLetterById(int letterId, CancellationToken ct, Guid? forUserUid = null)
    {
        try
        {
            // Only the actual version is read; when no row matches, null is passed on to
            // FillLetterData.
            var docLetterVersion = await _sphereContext.DocLetterView
                .AsNoTracking()
                .Where(x => x.Id == letterId && x.VersId == x.ActualVersionId)
                .FirstOrDefaultAsync(ct);

            var docVersionInfo = await FillLetterData(docLetterVersion, ct, forUserUid);

            return docVersionInfo;
        }
        catch (Exception ex)
        {
            // A null result means either a failure or, depending on FillLetterData, a letter that
            // was not found.
            _logger.Log(LogLevel.Error, ex, $"Ошибка получения актуальной версии письма {letterId}");
            return null;
        }
    }

    /// <summary>
    /// Получение актуальной версии письма по идентификатору НМ
    /// </summary>
    /// <param name="letterUid">Идентификатор НМ письма</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="forUserUid">Идентификатор пользователя отсылающего запрос (для даты прочтения)</param>
    /// <returns>DocLetterView с заполненными данными</returns>
    public async Task<DocLetterView?> GetLetterByUid(Guid letterUid, CancellationToken ct, Guid? forUserUid = null)
    {
        try
        {
            // Only the actual version is read; when no row matches, null is passed on to
            // FillLetterData.
            var docLetterVersion = await _sphereContext.DocLetterView
                .AsNoTracking()
                .Where(x => x.Uid == letterUid && x.VersId == x.ActualVersionId)
                .FirstOrDefaultAsync(ct);

            var docVersionInfo = await FillLetterData(docLetterVersion, ct, forUserUid);

            return docVersionInfo;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, $"Ошибка получения актуальной версии письма {letterUid}");
            return null;
        }
    }

    /// <summary>
    /// Получения письма с его версиями
    /// </summary>
    /// <param name="letterId">Идентификатор письма</param>
    /// <param name="filter">Фильтр, условия поиска</param>
    /// <param name="userUid">Идентификатор пользователя, отправившего запрос</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Письмо с версиями</returns>
    public async Task<IEnumerable<DocLetterView>?> GetLetterWithAllVersions(int letterId, DocLetterFilter filter, Guid userUid, CancellationToken ct)
    {
        try
        {
            var viewData = _sphereContext.DocLetterView
                .AsNoTracking();

            viewData = ApplyFilterForLetterVersions(viewData, filter);

            // Every version of the letter that passes the filter is returned, not only the actual
            // one.
            var letterVersions = await viewData.Where(x => x.Id == letterId).ToListAsync(ct);
            
            // The result of FillLetterData is discarded; the list is returned as loaded and
            // changed only if FillLetterData modifies its items in place.
            await FillLetterData(letterVersions, ct);

            return letterVersions;
        }
        catch (Exception ex)
        {
            // Failures here are logged with the same message as in GetLetterByRegParams.
            _logger.Log(LogLevel.Error, ex, "Ошибка при поиске существующих писем");
            return null;
        }
    }

    public async Task<IEnumerable<DocLetterView>?> GetLettersByFilter(DocLetterFilter filter, Guid userUid, CancellationToken ct)
    {
        try
        {
            var viewData = _sphereContext.DocLetterView
                .AsNoTracking();

            viewData = ApplyFilterForLetterVersions(viewData, filter);
            
            // Versions are returned without FillLetterData, so related data stays unfilled.
            return await viewData.ToListAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, ex, "Ошибка при поиске писем");
            return null;
        }
    }
}
