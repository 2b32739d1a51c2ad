using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters
{
    /// <summary>
    /// Сервис работы с письмами
    /// </summary>
    [SphereService(Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped)]
    public partial class LettersService
    {
        /// <summary>
        /// This field is assigned only in the constructor, so every call in this class delegates to
        /// the same repository instance for the scoped lifetime.
        /// </summary>
        private readonly LettersRepository _repository;
        private readonly ILogger<LettersService> _logger;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="logger"></param>
        public LettersService(LettersRepository repository, ILogger<LettersService> logger)
        {
            // Neither dependency is null-checked here, so a null injected value would surface only
            // at the first call that uses it.
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Получение версии письма
        /// </summary>
        /// <param name="letterVersId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> GetLetterVersion(int letterVersId, CancellationToken ct = default)
        {
            // The version id is passed as given. Whether a missing version yields null is decided
            // by the repository.
            var letter = await _repository.GetLetterByVersId(letterVersId, ct);
            return letter;
        }

        /// <summary>
        /// Получение версии письма
        /// </summary>
        /// <param name="letterVersUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> GetLetterVersion(Guid letterVersUid, CancellationToken ct = default)
        {
            // Unlike the letter-Guid methods, this overload does not check for Guid.Empty, and
            // passes the value straight to the repository.
            var letter = await _repository.GetLetterByVersUid(letterVersUid, ct);
            return letter;
        }

        /// <summary>
        /// Получение письма. Последняя версия
        /// </summary>
        /// <param name="letterId"></param>
        /// <param name="forUserUid"></param>
        /// <returns></returns>
        public async Task<DocLetterView> GetActualVersionForLetter(int letterId, Guid? forUserUid = null, CancellationToken ct = default)
        {
            // The repository takes ct before forUserUid. The letterId is an int and is passed on
            // without any check, so zero or a negative id reaches the repository unchanged.
            var letter = await _repository.GetLetterById(letterId, ct, forUserUid);
            return letter;
        }

        /// <summary>
        /// Получение письма. Последняя версия
        /// </summary>
        /// <param name="letterUid"></param>
        /// <param name="forUserUid"></param>
        /// <returns></returns>
        public async Task<DocLetterView> GetActualVersionForLetter(Guid letterUid, Guid? forUserUid = null, CancellationToken ct = default)
        {
            if (letterUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения актуальной версии письма без указания Guid письма");
                return null;
            }
            // This uses the same argument order as the int overload. It runs only after the
            // Guid.Empty check, so the repository always receives a non-empty letter Guid from
            // here.
            var letter = await _repository.GetLetterByUid(letterUid, ct, forUserUid);
            return letter;
        }

        /// <summary>
        /// Создание новой версии письма
        /// </summary>
        /// <param name="letter"></param>
        /// <param name="creator"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> CreateNewVersion(DocLetterView letter, SecUser creator, CancellationToken ct = default)
        {
            // Both the letter and the user creating the version are required. If either is
            // missing, the method returns null without calling the repository.
            if (letter == null || creator == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего письма");
                return null;
            }
            return await _repository.CreateNewVersion(creator, letter, ct);
        }

        /// <summary>
        /// Получение списка писем. Ленивая подгрузка
        /// </summary>
        /// <param name="args"></param>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="isDone"></param>
        /// <param name="isRead"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForUserLazy(LazyLoadArgs args, DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct = default)
        {
            // Only the filter and user are checked. A null args is passed to the repository as it
            // stands.
            if (filter == null || userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем по несуществующему фильтру или без указания Guid пользователя");
                return null;
            }
            return await _repository.GetAsync(args, filter, userUid, ct);
        }

        /// <summary>
        /// Получение количества писем
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="isDone"></param>
        /// <param name="isRead"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetLettersForUserCount(DocLetterFilter filter, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct = default)
        {
            // Nothing is validated here. A null filter or an empty userUid reaches the repository
            // as given, unlike the list variants above, which return null for those inputs.
            return await _repository.GetCountAsync(filter, userUid, ct);
        }

        /// <summary>
        /// Получение списка писем с просроченным поручением
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetExpiredLettersForUser(Guid userUid, int limit = 0, int offset = 0, CancellationToken ct = default)
        {
            // limit and offset default to 0 and are forwarded unchanged. What 0 means for paging
            // is decided by the repository.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем с просроченными поручениями без указания Guid пользователя");
                return null;
            }
            return await _repository.GetListForSubstitution(userUid, ct, limit, offset);
        }

        /// <summary>
        /// Получение списка неназначенных писем
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetUnassignedLettersForUser(Guid userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            // Both conditions share one log message, which mentions only the missing user, even
            // when the filter is the null value.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка неназначенных писем без указания Guid пользователя");
                return null;
            }
            return await _repository.GetNotAssignment(userUid, filter, ct);
        }

        /// <summary>
        /// Получение списка неназначенных писем. Ленивая подгрузка
        /// </summary>
        /// <param name="args"></param>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetUnassignedLettersForUserLazy(LazyLoadArgs args, Guid userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            // The same checks as the non-lazy variant apply. args is not checked.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка неназначенных писем без указания Guid пользователя");
                return null;
            }
            return await _repository.GetUnappointedLetters(args, filter, userUid, ct);
        }

        /// <summary>
        /// Получение количества неназначенных писем
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetUnassignedLettersForUserCount(Guid userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            // This returns null, not zero, for invalid input, which the int? return type allows.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка неназначенных писем без указания Guid пользователя");
                return null;
            }
            return await _repository.GetUnassignedCount(userUid, filter, ct);
        }

        /// <summary>
        /// Получение списка писем на контроле для пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetOnControlLettersForUser(Guid userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            // A null filter or an empty user Guid returns null before any query is made.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка писем на контроле без указания Guid пользователя");
                return null;
            }
            return await _repository.GetControlledLettersAsync(filter, userUid, ct);
        }

        /// <summary>
        /// Получение списка писем на контроле для пользователя
        /// </summary>
        /// <param name="args"></param>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetOnControlLettersForUserLazy(LazyLoadArgs args, Guid userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            // The same checks as the non-lazy variant apply. args is not checked.
            if (userUid == Guid.Empty || filter == null)
            {
                _logger.LogInformation("Попытка получения списка писем на контроле без указания Guid пользователя");
                return null;
            }
            return await _repository.GetInControlDocumentsAsync(userUid, filter, args, ct);
        }

        /// <summary>
        /// Получение количества писем на контроле для пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetOnControlLettersForUserCount(Guid userUid, DocLetterFilter filter, CancellationToken ct = default)
        {
            // The count is forwarded without checking userUid or filter. The list variants of this
            // query do check both.
            return await _repository.GetControlledLettersTotalCountAsync(filter, userUid, ct);
        }

        /// <summary>
        /// Получение списка писем с выполненными поручениями
        /// </summary>
        /// <param name="userUid">Пользователь. Контролер/исполнитель</param>
        /// <param name="directiveType">Тип контроля</param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetReadyLettersForUser(Guid userUid, int? directiveType, int limit = 0, int offset = 0, CancellationToken ct = default)
        {
            // directiveType may be null and is forwarded unchanged, and so are limit and offset,
            // which default to 0.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем с выполненными поручениями для пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetDoneLettersForUserAsync(directiveType, userUid, ct, limit, offset);
        }

        /// <summary>
        /// Получение списка писем с просроченными поручениями от пользователя
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="directiveType"></param>
        /// <param name="onControl"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetExpiredLettersFromUser(Guid userUid, int? directiveType, bool? onControl, int limit = 0, int offset = 0, CancellationToken ct = default)
        {
            // Only the user Guid is required. directiveType and onControl may be null, and paging
            // defaults to 0.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем с просроченными поручениями от пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetLettersWithOverdueTracks(userUid, directiveType, onControl, limit, offset, ct);
        }

        /// <summary>
        /// Получение списка писем с готовыми, не закрытыми поручениями
        /// </summary>
        /// <param name="userUid">Пользователь. Контролер/исполнитель</param>
        /// <param name="directiveType">Тип контроля</param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetReadyLettersFromUser(Guid userUid, int? directiveType, int limit = 0, int offset = 0, CancellationToken ct = default)
        {
            // An empty user Guid returns null. All other parameters are forwarded unchanged.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем с готовыми, но не закрытыми поручениями от пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetDoneLettersForUserAsync(directiveType, userUid, ct, limit, offset, fromUser: true);
        }

        /// <summary>
        /// Получение списка писем по простому фильтру
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForSimpleFilter(DocLetterFilter filter, Guid? userUid = null, CancellationToken ct = default)
        {
            // The userUid parameter is nullable, and a null Guid? never equals Guid.Empty, so null
            // passes this check and reaches the repository as null. Only an explicitly empty Guid
            // is rejected.
            if (filter == null || userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка документов по несуществующему фильтру или без указания Guid пользователя");
                return null;
            }
            // Here ct comes before the optional userUid in the repository call, the reverse of
            // this method's own parameter order, so keep the argument positions as they are when
            // editing.
            return await _repository.GetList(filter, ct, userUid);
        }

        /// <summary>
        /// Получение списка писем по расширенному фильтру
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForFilter(DocLetterFilter filter, Guid? userUid = null, CancellationToken ct = default)
        {
            // The rule is the same as for the simple filter: a null userUid is accepted and passed
            // on, while an explicitly empty Guid returns null. This branch returns without writing
            // a log entry.
            if (filter == null || userUid == Guid.Empty)
            {
                return null;
            }

            // The argument order is filter, ct, userUid, matching the repository overload rather
            // than this method's signature.
            return await _repository.GetLetters(userUid, filter, ct);
        }

        /// <summary>
        /// Получение списка писем для админа по фильтру
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetLettersForAdminFilter(DocLetterAdminFilter filter, CancellationToken ct = default)
        {
            // The admin filter has no user parameter, so only a null filter is rejected.
            if (filter == null)
            {
                _logger.LogInformation("Попытка получения списка документов по несуществующему фильтру");
                return null;
            }

            return await _repository.SearchLetters(filter, ct);
        }

        /// <summary>
        /// Получение письма для поручения
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> GetLetterByAction(int actionId, CancellationToken ct = default)
        {
            // The action id is not range-checked before the lookup.
            return await _repository.GetLetterForCorrespondenceAsync(actionId, ct);
        }

        /// <summary>
        /// Получение письма для поручения
        /// </summary>
        /// <param name="actionUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> GetLetterByAction(Guid actionUid, CancellationToken ct = default)
        {
            // An empty action Guid returns null without querying.
            if (actionUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения письма для поручения без указания Guid поручения");
                return null;
            }

            return await _repository.GetLetterByAction(actionUid, ct);
        }

        /// <summary>
        /// Получение существующих писем с определенным номером и датой создания
        /// </summary>
        /// <param name="letterType"></param>
        /// <param name="letterDirection"></param>
        /// <param name="letterNum"></param>
        /// <param name="dateCreate"></param>
        /// <param name="senderUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetExistsLetters(int? letterType, int letterDirection, string letterNum, DateTime dateCreate, Guid? senderUid = null, CancellationToken ct = default)
        {
            // Both the number and the date are required. DateTime.MinValue is the default for an
            // unset DateTime, so a caller that never assigned dateCreate is rejected. An empty
            // string counts as missing, while a whitespace-only number passes. The letterType,
            // letterDirection and senderUid values are not checked.
            if (string.IsNullOrEmpty(letterNum) || dateCreate == DateTime.MinValue)
            {
                _logger.LogInformation("Попытка поиска существующих писем без указания необходимых параметров");
                return null;
            }
            return await _repository.GetLetterByRegParams(letterDirection, letterNum, dateCreate, senderUid, letterType, ct);
        }

        /// <summary>
        /// Получение списка писем, избранных пользователем
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetFavoriteLettersForUser(Guid userUid, CancellationToken ct = default)
        {
            // An empty user Guid returns null, not an empty favourites list.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка избранных писем для пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetFavouriteLettersAsync(userUid, ct);
        }

        /// <summary>
        /// Получение списка писем, избранных пользователем. Ленивая подгрузка
        /// </summary>
        /// <param name="args"></param>
        /// <param name="userUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> GetFavoriteLettersForUserLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct = default)
        {
            // The same user check applies as in the non-lazy variant, and args is not checked.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка избранных писем для пользователя без указания Guid пользователя");
                return null;
            }
            return await _repository.GetFavouriteLettersAsync(userUid, args, ct);
        }

        /// <summary>
        /// Добавление нового письма с созданием поручения
        /// </summary>
        /// <param name="letter"></param>
        /// <param name="creator"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> AddLetter(DocLetterView letter, SecUser creator, CancellationToken ct = default)
        {
            // The same rule as CreateNewVersion applies: a null letter or creator returns null,
            // and only non-null pairs reach AddLetter.
            if (letter == null || creator == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего письма");
                return null;
            }
            return await _repository.AddLetterRepositoryAsync(creator, letter, ct);
        }

        /// <summary>
        /// Обновление письма
        /// </summary>
        /// <param name="letter"></param>
        /// <param name="creator"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocLetterView> UpdateLetter(DocLetterView letter, SecUser creator, CancellationToken ct = default)
        {
            // A null letter or creator returns null before any update is attempted. The letter's
            // fields are not validated here.
            if (letter == null || creator == null)
            {
                _logger.LogInformation("Попытка обновления несуществующего письма");
                return null;
            }
            return await _repository.UpdateLetterAsync(letter, creator, ct);
        }

        /// <summary>
        /// Заполнение доп данных для документов
        /// </summary>
        /// <param name="docs"></param>
        /// <param name="ct"></param>
        /// <param name="isFavoritesForUser"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocLetterView>> FillLetterData(IEnumerable<DocLetterView> docs, CancellationToken ct, Guid? isFavoritesForUser = null)
        {
            // There is no validation here. docs and the optional user Guid go straight to the
            // repository. isFavoritesForUser left null is forwarded as null.
            return await _repository.FillLetterData(docs, ct, isFavoritesForUser);
        }
    }
}
