/*
 * Stores and reads the admonition book's products, admonitions, decisions, comments and
 * responsibles through one injected sphereContext. Reads use AsNoTracking. Admonitions, decisions
 * and comments pass through UsersService.FillAuthorNames, which sets AuthorName from AuthorUid.
 * Inserts clear Id and fill an empty Guid or a null date before saving. Updates attach the
 * caller's whole object. Every method catches any exception, logs it and returns null (false for
 * CloseAdmonition), so for list reads a null result means failure and an empty array means no
 * rows.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.AdmonitionBook.Repository
{
    /// <summary>
    /// Репозиторий книги замечаний: изделия, замечания, решения, комментарии и ответственные
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class AdmonitionBookRepository
    {
        /// <summary>
        /// One context instance serves every method in the scope. Entities passed to Add or Update
        /// stay tracked after SaveChangesAsync, so a later Update of a different object with the
        /// same key in the same scope throws, and the catch turns that into null.
        /// </summary>
        private readonly sphereContext _sphereContext;
        /// <summary>
        /// Used only to fill AuthorName on admonitions, decisions and comments after they are read.
        /// </summary>
        private readonly UsersService _usersService;
        private readonly ILogger<AdmonitionBookRepository> _logger;

        public AdmonitionBookRepository(sphereContext sphereContext, UsersService usersService, ILogger<AdmonitionBookRepository> logger)
        {
            _sphereContext = sphereContext;
            _usersService = usersService;
            _logger = logger;
        }

        #region Изделия

        /// <summary>
        /// Returns every product untracked, in no set order.
        /// </summary>
        public async Task<IEnumerable<AdmBookProduct>> GetAllProducts(CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AdmBookProduct.AsNoTracking().ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка изделий");
                return null;
            }
        }

        /// <summary>
        /// Id is reset to 0 so a key sent by the caller is never inserted. The same object is
        /// returned with whatever SaveChangesAsync wrote back to it.
        /// </summary>
        public async Task<AdmBookProduct> AddProduct(AdmBookProduct product, CancellationToken ct)
        {
            try
            {
                product.Id = 0;
                // A caller-supplied non-empty ProductUid is kept as given.
                if (product.ProductUid == Guid.Empty) product.ProductUid = Guid.NewGuid();
                _sphereContext.AdmBookProduct.Add(product);
                await _sphereContext.SaveChangesAsync(ct);
                return product;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления изделия {product.ProductName}");
                return null;
            }
        }

        /// <summary>
        /// Update marks every property of the passed object as modified, so every column is written
        /// from it, including nulls. The row is matched by primary key. If no row matches,
        /// SaveChangesAsync throws and the method returns null.
        /// </summary>
        public async Task<AdmBookProduct> UpdateProduct(AdmBookProduct product, CancellationToken ct)
        {
            try
            {
                _sphereContext.AdmBookProduct.Update(product);
                await _sphereContext.SaveChangesAsync(ct);
                return product;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления изделия {product.ProductUid}");
                return null;
            }
        }

        #endregion

        #region Замечания

        public async Task<AdmBookAdmonition> GetAdmonition(int admId, CancellationToken ct)
        {
            try
            {
                var admonition = await _sphereContext.AdmBookAdmonition.AsNoTracking().FirstOrDefaultAsync(x => x.Id == admId, ct);
                // A missing admonition returns null without calling UsersService. Otherwise a
                // one-element array goes through FillAuthorNames and Single takes the element
                // back.
                return admonition == null ? null : (await _usersService.FillAuthorNames(new[] { admonition }, x => x.AuthorUid, (x, name) => x.AuthorName = name, ct)).Single();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения замечания {admId}");
                return null;
            }
        }

        public async Task<AdmBookAdmonition> GetAdmonition(Guid admUid, CancellationToken ct)
        {
            try
            {
                var admonition = await _sphereContext.AdmBookAdmonition.AsNoTracking().FirstOrDefaultAsync(x => x.AdmonitionUid == admUid, ct);
                // Same flow as the Id overload, matched on AdmonitionUid instead.
                return admonition == null ? null : (await _usersService.FillAuthorNames(new[] { admonition }, x => x.AuthorUid, (x, name) => x.AuthorName = name, ct)).Single();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения замечания {admUid}");
                return null;
            }
        }

        public async Task<IEnumerable<AdmBookAdmonition>> GetAdmonitions(Guid prodUid, CancellationToken ct)
        {
            try
            {
                // Returns the product's admonitions oldest first by Id, with author names filled
                // in.
                return await _usersService.FillAuthorNames(await _sphereContext.AdmBookAdmonition.AsNoTracking()
                    .Where(x => x.ProductUid == prodUid)
                    .OrderBy(x => x.Id)
                    .ToArrayAsync(ct), x => x.AuthorUid, (x, name) => x.AuthorName = name, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения замечаний для изделия {prodUid}");
                return null;
            }
        }

        /// <summary>
        /// Замечания по фильтру: период по дате начала, наименование (точно или по части), текст и
        /// производство по части без учёта регистра; Limit больше нуля ограничивает выборку
        /// </summary>
        public async Task<IEnumerable<AdmBookAdmonition>> SearchAdmonition(AdmBookAdmonitionFilterArgs filter, CancellationToken ct)
        {
            try
            {
                IQueryable<AdmBookAdmonition> query = _sphereContext.AdmBookAdmonition.AsNoTracking();
                // Each filter that is set adds a Where, so all the set conditions must hold
                // together. A null filter.Period throws on the next line and yields null.
                if (filter.Id != null)
                    query = query.Where(x => x.Id == filter.Id);
                // Start keeps its time of day. End is cut to its date and moved one day forward as
                // an exclusive bound, so an End at 15:30 on day D admits every admonition that
                // begins on day D.
                DateTime? start = filter.Period.Start?.DateTime, end = filter.Period.End?.DateTime.Date.AddDays(1);
                if (start != null)
                    query = query.Where(x => x.DateBegin >= start);
                if (end != null)
                    query = query.Where(x => x.DateBegin < end);
                // With IsExactlyName the name must match exactly. Otherwise ILike matches it
                // anywhere in the name, ignoring case.
                if (!string.IsNullOrWhiteSpace(filter.AdmonitionName))
                    query = filter.IsExactlyName
                        ? query.Where(x => x.AdmonitionName == filter.AdmonitionName)
                        : query.Where(x => EF.Functions.ILike(x.AdmonitionName, $"%{filter.AdmonitionName}%"));
                if (!string.IsNullOrWhiteSpace(filter.AdmonitionTxt))
                    query = query.Where(x => EF.Functions.ILike(x.AdmonitionTxt, $"%{filter.AdmonitionTxt}%"));
                if (!string.IsNullOrWhiteSpace(filter.Manufactory))
                    query = query.Where(x => EF.Functions.ILike(x.Manufactory, $"%{filter.Manufactory}%"));

                // Newest first by Id, and Offset is applied before Limit. Offset 20 with Limit 10
                // returns the 21st to 30th newest matches. A Limit of 0 or less returns everything
                // after the offset.
                query = query.OrderByDescending(x => x.Id).Skip(filter.Offset);
                if (filter.Limit > 0)
                    query = query.Take(filter.Limit);
                // Author names are filled only for the page actually returned.
                return await _usersService.FillAuthorNames(await query.ToArrayAsync(ct), x => x.AuthorUid, (x, name) => x.AuthorName = name, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка поиска замечаний");
                return null;
            }
        }

        /// <summary>
        /// Добавляет замечание; изделие с его ProductUid создаётся, если его ещё нет
        /// </summary>
        public async Task<AdmBookAdmonition> AddAdmonition(AdmBookAdmonition admonition, CancellationToken ct)
        {
            try
            {
                // Id and an empty uid are handled as in AddProduct. DateBegin defaults to the
                // server's local time.
                admonition.Id = 0;
                if (admonition.AdmonitionUid == Guid.Empty) admonition.AdmonitionUid = Guid.NewGuid();
                admonition.DateBegin ??= DateTime.Now;
                // If no product with this ProductUid exists, one is built from the admonition's
                // Manufactory, PhoneNumber and AuthorUid. When ProductUid is null and no matching
                // product exists, .Value throws and the method returns null.
                if (!await _sphereContext.AdmBookProduct.AnyAsync(x => x.ProductUid == admonition.ProductUid, ct))
                    _sphereContext.AdmBookProduct.Add(new AdmBookProduct
                    {
                        ProductUid = admonition.ProductUid.Value,
                        Manufactory = admonition.Manufactory,
                        PhoneNumber = admonition.PhoneNumber,
                        AuthorUid = admonition.AuthorUid
                    });
                _sphereContext.AdmBookAdmonition.Add(admonition);
                // The product and the admonition are inserted by this single SaveChangesAsync
                // call.
                await _sphereContext.SaveChangesAsync(ct);
                return admonition;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления замечания {admonition.AdmonitionName}");
                return null;
            }
        }

        public async Task<AdmBookAdmonition> UpdateAdmonition(AdmBookAdmonition admonition, CancellationToken ct)
        {
            try
            {
                // Writes every column from the passed object, matched by key, as in UpdateProduct.
                _sphereContext.AdmBookAdmonition.Update(admonition);
                await _sphereContext.SaveChangesAsync(ct);
                return admonition;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления замечания {admonition.AdmonitionUid}");
                return null;
            }
        }

        /// <summary>
        /// Закрывает замечание: дата закрытия и закрывший; false, если замечания нет
        /// </summary>
        public async Task<bool> CloseAdmonition(int admId, Guid closedBy, CancellationToken ct)
        {
            try
            {
                // ExecuteUpdateAsync sends one UPDATE straight to the database, bypassing the
                // change tracker and SaveChangesAsync. It returns the number of affected rows. An
                // admonition that is already closed is closed again with the new time and user. A
                // database error also yields false.
                var closed = await _sphereContext.AdmBookAdmonition.Where(x => x.Id == admId)
                    .ExecuteUpdateAsync(p => p.SetProperty(x => x.DateClosed, DateTime.Now)
                        .SetProperty(x => x.ClosedBy, closedBy), ct);
                return closed > 0;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка закрытия замечания {admId}");
                return false;
            }
        }

        #endregion

        #region Ответственные

        public async Task<IEnumerable<SecUser>> GetResponsibles(Guid elemUid, CancellationToken ct)
        {
            try
            {
                // Returns each user whose Uid is linked to elemUid, once per user, even when
                // several links point to the same user. Links to Uids with no SecUser row are not
                // returned.
                return await _sphereContext.SecUser.AsNoTracking()
                    .Where(u => _sphereContext.AdmBookResponsibles.Any(r => r.ElemUid == elemUid && r.ResponsibleUid == u.Uid))
                    .ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения ответственных для {elemUid}");
                return null;
            }
        }

        /// <summary>
        /// Both wrappers key the same table by uid alone, so product and admonition uids share one
        /// set of links.
        /// </summary>
        public Task<IEnumerable<SecUser>> UpdateResponsiblesForProduct(Guid prodUid, IEnumerable<Guid> responsibles, CancellationToken ct) =>
            UpdateResponsibles(prodUid, responsibles, ct);

        public Task<IEnumerable<SecUser>> UpdateResponsiblesForAdmonition(Guid admUid, IEnumerable<Guid> responsibles, CancellationToken ct) =>
            UpdateResponsibles(admUid, responsibles, ct);

        /// <summary>
        /// Заменяет ответственных изделия или замечания данным набором и возвращает их
        /// </summary>
        private async Task<IEnumerable<SecUser>> UpdateResponsibles(Guid elemUid, IEnumerable<Guid> responsibles, CancellationToken ct)
        {
            try
            {
                // RemoveRange loads the element's current links so they can be tracked as deleted.
                // The deletes and the inserts are sent together by the single SaveChangesAsync
                // call.
                _sphereContext.AdmBookResponsibles.RemoveRange(_sphereContext.AdmBookResponsibles.Where(x => x.ElemUid == elemUid));
                // Distinct drops repeated Guids. An empty set clears all links. A null set throws
                // here, and the method returns null. With existing links to A and B and input B,
                // B, C, the A and B rows are deleted and rows for B and C are inserted.
                _sphereContext.AdmBookResponsibles.AddRange(responsibles.Distinct()
                    .Select(x => new AdmBookResponsibles { ElemUid = elemUid, ResponsibleUid = x }));
                await _sphereContext.SaveChangesAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления ответственных для {elemUid}");
                return null;
            }

            // Reads the stored links back, so Guids with no matching user are saved but left out
            // of the result.
            return await GetResponsibles(elemUid, ct);
        }

        #endregion

        #region Решения и комментарии

        public async Task<IEnumerable<AdmBookAdmonitionDecision>> GetDecisions(Guid admUid, CancellationToken ct)
        {
            try
            {
                // Returns the admonition's decisions in DatePublish order, oldest first, with
                // author names filled in.
                return await _usersService.FillAuthorNames(await _sphereContext.AdmBookAdmonitionDecision.AsNoTracking()
                    .Where(x => x.AdmonitionUid == admUid)
                    .OrderBy(x => x.DatePublish)
                    .ToArrayAsync(ct), x => x.AuthorUid, (x, name) => x.AuthorName = name, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения решений по замечанию {admUid}");
                return null;
            }
        }

        public async Task<AdmBookAdmonitionDecision> AddDecision(AdmBookAdmonitionDecision decision, CancellationToken ct)
        {
            try
            {
                // Id, an empty DecisionUid and a null DatePublish are handled as in AddAdmonition.
                decision.Id = 0;
                if (decision.DecisionUid == Guid.Empty) decision.DecisionUid = Guid.NewGuid();
                decision.DatePublish ??= DateTime.Now;
                _sphereContext.AdmBookAdmonitionDecision.Add(decision);
                await _sphereContext.SaveChangesAsync(ct);
                return decision;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления решения по замечанию {decision.AdmonitionUid}");
                return null;
            }
        }

        /// <summary>
        /// Writes every column from the passed decision, matched by key, as in UpdateProduct.
        /// </summary>
        public async Task<AdmBookAdmonitionDecision> UpdateDecision(AdmBookAdmonitionDecision decision, CancellationToken ct)
        {
            try
            {
                _sphereContext.AdmBookAdmonitionDecision.Update(decision);
                await _sphereContext.SaveChangesAsync(ct);
                return decision;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления решения {decision.DecisionUid}");
                return null;
            }
        }

        public async Task<IEnumerable<AdmBookAdmonitionComment>> GetComments(Guid admUid, CancellationToken ct)
        {
            try
            {
                // Returns the admonition's comments in DateSaved order, oldest first, with author
                // names filled in.
                return await _usersService.FillAuthorNames(await _sphereContext.AdmBookAdmonitionComment.AsNoTracking()
                    .Where(x => x.AdmonitionUid == admUid)
                    .OrderBy(x => x.DateSaved)
                    .ToArrayAsync(ct), x => x.AuthorUid, (x, name) => x.AuthorName = name, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения комментариев к замечанию {admUid}");
                return null;
            }
        }

        public async Task<AdmBookAdmonitionComment> AddComment(AdmBookAdmonitionComment comment, CancellationToken ct)
        {
            try
            {
                // Id is reset to 0, and DateSaved defaults to the server's local time.
                comment.Id = 0;
                comment.DateSaved ??= DateTime.Now;
                _sphereContext.AdmBookAdmonitionComment.Add(comment);
                await _sphereContext.SaveChangesAsync(ct);
                return comment;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления комментария к замечанию {comment.AdmonitionUid}");
                return null;
            }
        }

        #endregion
    }
}
