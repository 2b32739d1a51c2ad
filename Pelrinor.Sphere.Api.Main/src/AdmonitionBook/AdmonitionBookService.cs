using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.AdmonitionBook.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace Pelrinor.Sphere.Api.Main.Services.AdmonitionBook
{
    /// <summary>
    /// Services for getting data for admonition book
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class AdmonitionBookService
    {

        /// <summary>
        /// All data access is delegated to this repository. This service only screens out missing
        /// input before each call.
        /// </summary>
        private readonly AdmonitionBookRepository _repository;
        /// <summary>
        /// Rejected input is logged only at Information level and is never thrown as an exception.
        /// </summary>
        private readonly ILogger<AdmonitionBookService> _logger;

        /// <summary>
        /// Creates a new instance of <see cref="AdmonitionBookService"/>
        /// </summary>
        public AdmonitionBookService(AdmonitionBookRepository repository, ILogger<AdmonitionBookService> logger)
        {
            _repository = repository;
            _logger = logger;
        }


        #region Изделия и замечания

        #region Получение списков

        /// <summary>
        /// Получает список запланированных изделий
        /// </summary>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<AdmBookProduct>> GetAllProducts(CancellationToken ct = default)
        {
            // No input to check here. The cancellation token is passed through so a cancelled
            // request can stop the repository call.
            var result = await _repository.GetAllProducts(ct);
            return result;
        }
        
        #endregion

        #region Добавление и обновление

        /// <summary>
        /// Добавляет информацию о запланированном изделии. Используется для фильтрации списка замечаний
        /// </summary>
        /// <param name="product">Добавляемое изделие</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookProduct?> AddProduct(AdmBookProduct product,
                                                      CancellationToken ct = default)
        {
            // A null product is logged and yields null, so callers get null both for missing input
            // and for whatever null the repository itself may return.
            if (product == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего изделия");
                return null;
            }
            var result = await _repository.AddProduct(product, ct);
            return result;
        }

        /// <summary>
        /// Обновляет информацию об изделии
        /// </summary>
        /// <param name="product">Обновляемое изделие</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookProduct?> UpdateProduct(AdmBookProduct product,
                                                         CancellationToken ct = default)
        {
            // A null product is logged and yields null without calling the repository.
            if (product == null)
            {
                _logger.LogInformation("Попытка обновления несуществующего изделия");
                return null;
            }
            var result = await _repository.UpdateProduct(product, ct);
            return result;
        }

        #endregion

        #endregion

        #region Замечания

        #region Получение списков

        /// <summary>
        /// Получает замечание по Id
        /// </summary>
        /// <param name="admId">Id замечания</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonition?> GetAdmonition(int admId,
                                                            CancellationToken ct = default)
        {
            // The int overload does no validation of its own, so any id, including zero or a
            // negative one, goes straight to the repository. Only the Guid overload guards against
            // an empty value.
            var admonition = await _repository.GetAdmonition(admId, ct);
            return admonition;
        }

        /// <summary>
        /// Получает замечание по Guid
        /// </summary>
        /// <param name="admUid">Guid замечания</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonition?> GetAdmonition(Guid admUid,
                                                            CancellationToken ct = default)
        {
            // Guid.Empty is treated as "no remark given": it is logged at Information level and
            // yields null without a repository call.
            if (admUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения замечания без указания Guid замечания");
                return null;
            }
            var admonition = await _repository.GetAdmonition(admUid, ct);
            return admonition;
        }

        /// <summary>
        /// Получает список замечаний для изделия по его Guid
        /// </summary>
        /// <param name="prodUid">Guid изделия из списка замечаний</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<AdmBookAdmonition>?> GetAdmonitions(Guid prodUid,
                                                                           CancellationToken ct = default)
        {
            // An empty product Guid yields null rather than an empty list, so callers must handle
            // a null result separately from a product with no remarks.
            if (prodUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения замечаний для изделия без указания Guid изделия");
                return null;
            }
            var result = await _repository.GetAdmonitions(prodUid, ct);
            return result;
        }

        /// <summary>
        /// Осуществляет поиск замечаний по заданному фильтру
        /// </summary>
        /// <param name="filter">Аргументы фильтра</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<AdmBookAdmonition>?> SearchAdmonition(AdmBookAdmonitionFilterArgs filter,
                                                                            CancellationToken ct = default)
        {
            // A null filter yields null instead of an unfiltered search, so a missing filter never
            // turns into a query over all remarks.
            if (filter == null)
            {
                _logger.LogInformation("Попытка поиска замечаний по несуществующему фильтру");
                return null;
            }
            var result = await _repository.SearchAdmonition(filter, ct);
            return result;
        }

        #endregion

        #region Добавление и обновление

        /// <summary>
        /// Добавляет новое замечание и создаёт изделие
        /// по сборочному элементу и ревизии типового РЭА, если их не было ранее
        /// </summary>
        /// <param name="admonition">Добавляемое замечание</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonition?> AddAdmonition(AdmBookAdmonition admonition,
                                                            CancellationToken ct = default)
        {
            // AddAdmonition and UpdateAdmonition both require a product Guid on the remark. A
            // remark whose ProductUid is null is logged and yields null before the repository is
            // reached. Only null is tested here, so an empty Guid in ProductUid still goes on to
            // the repository.
            if (admonition == null || admonition.ProductUid == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего замечания");
                return null;
            }
            var result = await _repository.AddAdmonition(admonition, ct);
            return result;
        }

        /// <summary>
        /// Обновляет замечание
        /// </summary>
        /// <param name="admonition">Добавляемое замечание</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonition?> UpdateAdmonition(AdmBookAdmonition admonition,
                                                               CancellationToken ct = default)
        {
            if (admonition == null || admonition.ProductUid == null)
            {
                _logger.LogInformation("Попытка обновления несуществующего замечания");
                return null;
            }
            var result = await _repository.UpdateAdmonition(admonition, ct);
            return result;
        }

        #endregion

        #region Закрытие

        /// <summary>
        /// Осуществляет закрытие замечания
        /// </summary>
        /// <param name="admId">Id замечания</param>
        /// <param name="closedBy">Guid закрывшего пользователя</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<bool> CloseAdmonition(int admId,
                                                Guid closedBy,
                                                CancellationToken ct = default)
        {
            // Only the closing user's Guid is validated, because admId is an int with no empty
            // marker. On an empty user Guid the method returns false instead of null, since the
            // result is a plain bool. A false result can therefore also come from this check and
            // not only from the repository.
            if (closedBy == Guid.Empty)
            {
                _logger.LogInformation("Попытка закрытия замечания без указания Guid закрывшего");
                return false;
            }
            var result = await _repository.CloseAdmonition(admId, closedBy, ct);
            return result;
        }

        #endregion

        #region Ответственные

        /// <summary>
        /// Загружает список ответственных для сборочной единицы или ревизии типового РЭА
        /// </summary>
        /// <param name="elemUid">Guid сборочной единицы или ревизии типового РЭА </param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<SecUser>?> GetResponsibles(Guid elemUid,
                                                                 CancellationToken ct = default)
        {
            // An empty element Guid yields null and the repository is not asked for responsibles.
            if (elemUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка ответственных без указания Guid");
                return null;
            }
            var result = await _repository.GetResponsibles(elemUid, ct);
            return result;
        }

        /// <summary>
        /// Обновляет список ответственных для изделия на замечаниях
        /// </summary>
        /// <param name="prodUid">Guid изделия из списка замечаний</param>
        /// <param name="responsibles">Набор Guid ответственных</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<SecUser>?> UpdateResponsiblesForProduct(Guid prodUid,
                                                                               IEnumerable<Guid> responsibles,
                                                                               CancellationToken ct = default)
        {
            // Only a null collection is rejected. An empty collection of responsibles is not
            // rejected and is passed on to the repository as it stands.
            if (prodUid == Guid.Empty || responsibles == null)
            {
                _logger.LogInformation("Попытка обновления ответственных для изделия по несуществующим данным");
                return null;
            }
            var result = await _repository.UpdateResponsiblesForProduct(prodUid, responsibles, ct);
            return result;
        }

        /// <summary>
        /// Обновляет список ответственных для замечания
        /// </summary>
        /// <param name="admUid">Guid замечания</param>
        /// <param name="responsibles">Набор Guid ответственных</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<SecUser>?> UpdateResponsiblesForAdmonition(Guid admUid,
                                                                                  IEnumerable<Guid>? responsibles,
                                                                                  CancellationToken ct = default)
        {
            // The collection is declared nullable here, unlike in UpdateResponsiblesForProduct, so
            // this null check is what keeps a null collection from reaching the repository. An
            // empty collection still passes.
            if (admUid == Guid.Empty || responsibles == null)
            {
                _logger.LogInformation("Попытка обновления ответственных для замечания по несуществующим данным");
                return null;
            }
            var result = await _repository.UpdateResponsiblesForAdmonition(admUid, responsibles, ct);
            return result;
        }

        #endregion

        #endregion

        #region Решения по замечаниям

        #region Получение списков

        /// <summary>
        /// Получает список решений для замечания
        /// </summary>
        /// <param name="admUid">Guid замечания</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<AdmBookAdmonitionDecision>?> GetDecisions(Guid admUid,
                                                                                 CancellationToken ct = default)
        {
            // An empty remark Guid yields null rather than an empty list of decisions.
            if (admUid == Guid.Empty)
            {
                _logger.LogInformation("попытка получения списка решений по замечанию без указания Guid замечания");
                return null;
            }
            var result = await _repository.GetDecisions(admUid, ct);
            return result;
        }

        #endregion

        #region Добавление и обновление

        /// <summary>
        /// Добавляет решение для замечания
        /// </summary>
        /// <param name="decision">Добавляемое решение по замечанию</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonitionDecision?> AddDecision(AdmBookAdmonitionDecision decision,
                                                                  CancellationToken ct = default)
        {
            // Only a missing decision or a null AdmonitionUid is rejected here. A decision whose
            // AdmonitionUid is Guid.Empty is still passed to the repository.
            if (decision == null || decision.AdmonitionUid == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего решения по замечанию");
                return null;
            }
            var result = await _repository.AddDecision(decision, ct);
            return result;
        }

        /// <summary>
        /// Обновляет решение по замечанию
        /// </summary>
        /// <param name="decision">Обновляемое решение по замечанию</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonitionDecision?> UpdateDecision(AdmBookAdmonitionDecision decision,
                                                                     CancellationToken ct = default)
        {
            // Same check as in AddDecision: a null decision or a null AdmonitionUid yields null,
            // and an empty Guid goes on to the repository.
            if (decision == null || decision.AdmonitionUid == null)
            {
                _logger.LogInformation("Попытка обновления несуществующего решения по замечанию");
                return null;
            }
            var result = await _repository.UpdateDecision(decision, ct);
            return result;
        }

        #endregion

        #endregion

        #region Комментарии к замечаниям

        #region Получение списков

        /// <summary>
        /// Получает список комментариев для замечания
        /// </summary>
        /// <param name="admUid">Guid замечания</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<IEnumerable<AdmBookAdmonitionComment>?> GetComments(Guid admUid,
                                                                              CancellationToken ct = default)
        {
            // An empty remark Guid yields null rather than an empty list of comments.
            if (admUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения комментариев для замечания без указания Guid");
                return null;
            }
            var result = await _repository.GetComments(admUid, ct);
            return result;
        }

        #endregion

        #region Добавление и обновление

        /// <summary>
        /// Добавляет комментарий для замечания
        /// </summary>
        /// <param name="comment">Добавляемый комментарий к замечанию</param>
        /// <param name="ct">Маркер отмены</param>
        public async Task<AdmBookAdmonitionComment?> AddComment(AdmBookAdmonitionComment comment,
                                                                CancellationToken ct = default)
        {
            // Comments are the only items here checked for both a null and an empty AdmonitionUid.
            // Either one is logged and yields null, so the repository always gets a non-empty
            // remark Guid.
            if (comment == null || comment.AdmonitionUid == null || comment.AdmonitionUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка добавления несуществующего комментария");
                return null;
            }
            var result = await _repository.AddComment(comment, ct);
            return result;
        }

        #endregion

        #endregion
    }
}
