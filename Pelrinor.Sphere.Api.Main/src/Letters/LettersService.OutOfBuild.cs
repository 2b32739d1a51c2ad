// Members of LettersService whose only repository copy stays out of the build (README, "Left out of
// the build"): written against another data model than sphereContext's (LettersRepository.OutOfBuild.cs,
// LettersRepository.AddUpdateReplace.cs) - the versions of a letter, the letters of a user with their read and done
// marks, the letters with actions from a user, the defective letters, the simple filter over typed
// documents, the registration-mark check and the replacement of a partner's employee - or not
// compiling (LettersRepository.SubUser.cs) - the simple filter with substitutions.
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Letters
{
    public partial class LettersService
    {
        /// <summary>
        /// Получение списка версий письма
        /// </summary>
        /// <param name="letterUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetVersionsForLetter(Guid letterUid, CancellationToken ct = default)
        {
            // An empty letter Guid returns null rather than an empty sequence, so callers must
            // check for null before enumerating.
            if (letterUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения версий письма без указания Guid письма");
                return null;
            }
            return await _repository.GetVersionsForLetter(letterUid, ct);
        }

        /// <summary>
        /// Получение списка писем с поручениями от пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="directiveType"></param>
        /// <param name="isDone"></param>
        /// <param name="onControl"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersFromUser(Guid userUid, DocLetterFilter filter, int? directiveType, bool? isDone, bool? onControl, CancellationToken ct = default)
        {
            // The nullable directiveType, isDone and onControl values are forwarded as given. Only
            // the user and the filter are validated.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка писем с поручениями от пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersFromUser(userUid, filter, directiveType, isDone, onControl, ct);
        }

        /// <summary>
        /// Получение списка писем с поручениями от пользователя. Ленивая подгрузка
        /// </summary>
        /// <param name="args"></param>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="directiveType"></param>
        /// <param name="isDone"></param>
        /// <param name="onControl"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersFromUserLazy(LazyLoadArgs args, Guid userUid, DocLetterFilter filter, int? directiveType, bool? isDone, bool? onControl, CancellationToken ct = default)
        {
            // The same checks as GetLettersFromUser apply, and args is not checked.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка писем с поручениями от пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersFromUserLazy(args, userUid, filter, directiveType, isDone, onControl, ct);
        }

        /// <summary>
        /// Получение количества писем с поручениями от пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="directiveType"></param>
        /// <param name="isDone"></param>
        /// <param name="onControl"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetLettersFromUserCount(Guid userUid, DocLetterFilter filter, int? directiveType, bool? isDone, bool? onControl, CancellationToken ct = default)
        {
            // The arguments are forwarded unchecked, so the result for a null filter or an empty
            // Guid depends entirely on the repository.
            return await _repository.GetLettersFromUserCount(userUid, filter, directiveType, isDone, onControl, ct);
        }

        /// <summary>
        /// Получение писем - признанных дефективными для пользователя
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetDefectiveLetters(DocLetterFilter filter, Guid userUid, CancellationToken ct = default)
        {
            // Only the filter is checked here. An empty userUid is still passed to the repository.
            if (filter == null)
            {
                _logger.LogInformation("Попытка получения списка документов по несуществующему фильтру");
                return null;
            }

            return await _repository.GetDefectiveLetters(filter, userUid, ct);
        }

        /// <summary>
        /// Получение списка писем по простому фильтру. Ленивая подгрузка
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetSimpleFilteredDocuments(LazyLoadArgs args, CancellationToken ct = default)
        {
            // A null args returns null. Its contents, such as paging values, are not inspected
            // here.
            if (args == null)
            {
                _logger.LogInformation("Попытка получения списка документов 'пройстой поиск'");
                return null;
            }

            return await _repository.GetSimpleFilteredDocuments(args, ct);
        }

        /// <summary>
        /// Получение существующих писем с определенным входящим номером, датой создания и подразделением для отметок о получении
        /// </summary>
        /// <param name="receiveNum"></param>
        /// <param name="dateCreate"></param>
        /// <param name="departmentName"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetExistsLettersForMarks(string receiveNum, DateTime dateCreate, string departmentName = null, CancellationToken ct = default)
        {
            // The same rule as GetExistsLetters applies. receiveNum must be non-empty and
            // dateCreate must not be DateTime.MinValue, and departmentName may stay null.
            if (string.IsNullOrEmpty(receiveNum) || dateCreate == DateTime.MinValue)
            {
                _logger.LogInformation("Попытка поиска существующих писем для отметок о получении без указания необходимых параметров");
                return null;
            }
            return await _repository.GetExistsLettersForMarks(receiveNum, dateCreate, departmentName, ct);
        }

        /// <summary>
        /// Замена сотрудника контрагента в документах
        /// </summary>
        /// <param name="oldUid">Заменяемый сотрудник контрагента</param>
        /// <param name="newUid">На кого заменяемый сотрудник контрагента</param>
        /// <param name="newName">Новое имя сотрудника контрагента</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> ReplacePartnerUser(Guid oldUid, Guid newUid, string newName, CancellationToken ct = default)
        {
            // All three values are required, and on any missing one the method returns false
            // instead of null. oldUid equal to newUid is not rejected here. The log message
            // interpolates all three values, so the rejected input shows up in the log.
            if (oldUid == Guid.Empty || newUid == Guid.Empty || string.IsNullOrEmpty(newName))
            {
                _logger.LogInformation($"Ошибка замены сотрудника контрагента в документах - {oldUid} на {newUid} {newName}. Один из параметров не указан");
                return false;
            }
            return await _repository.ReplacePartnerUser(oldUid, newUid, newName, ct);
        }

        /// <summary>
        /// Получение списка писем
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="isDone"></param>
        /// <param name="isRead"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForUser(DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct = default)
        {
            // A null filter or an empty user Guid returns null, not an empty list.
            if (filter == null || userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем по несуществующему фильтру или без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersForUser(filter, userUid, isDone, isRead, ct);
        }

        /// <summary>
        /// Получение списка писем по простому фильтру. Связанные документы
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForSimpleFilterWithSubs(DocLetterFilter filter, Guid userUid, CancellationToken ct = default)
        {
            // In this overload userUid is a non-nullable Guid, so any value is compared directly
            // and an empty one is rejected.
            if (filter == null || userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка документов по несуществующему фильтру или без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersForSimpleFilterWithSubs(filter, userUid, ct);
        }

        /// <summary>
        /// Получение списка писем по простому фильтру. Связанные документы. Ленивая подгрузка
        /// </summary>
        /// <param name="args"></param>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForSimpleFilterWithSubsLazy(LazyLoadArgs args, DocLetterFilter filter, Guid userUid, CancellationToken ct = default)
        {
            // Filter and user are checked, while args is passed through unchecked.
            if (filter == null || userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка документов по несуществующему фильтру или без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersForSimpleFilterWithSubsLazy(args, filter, userUid, ct);
        }

        /// <summary>
        /// Получение количества писем по простому фильтру. Связанные документы
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetLettersForSimpleFilterWithSubsCount(DocLetterFilter filter, Guid userUid, CancellationToken ct = default)
        {
            // This count returns null, not zero, when the filter or user is missing.
            if (filter == null || userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка документов по несуществующему фильтру или без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersForSimpleFilterWithSubsCount(filter, userUid, ct);
        }
    }
}
