/*
 * Reads and writes news items through the Entity Framework context and keeps the news cache in
 * step with each change. The list methods first query only the matching ids. They then take each
 * item from the cache, and on a miss load a bodiless projection from the database and store it in
 * the cache. Bodies are read later, one item at a time, by GetNewsContent, which writes them into
 * the cached entry. Add, update and delete write to the database first and touch the cache only
 * after SaveChangesAsync returns. Every public method catches any exception, logs it and returns
 * null (false for deletion), so a cancelled call also ends with that value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.News.Repository.Cache;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.News.Repository
{
    /// <summary>
    /// Репозиторий для работы с новостями
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class NewsRepository
    {
        /// <summary>
        /// Контекст доступа к БД Спăрċ
        /// </summary>
        private readonly sphereContext _sphereContext;
        /// <summary>
        /// Сервис для работы с кэшем новостей
        /// </summary>
        private readonly NewsCache _cache;
        /// <summary>
        /// Сервис работы с ролями пользователя
        /// </summary>
        private readonly RolesService _rolesService;
        /// <summary>
        /// Сервис логирования
        /// </summary>
        private readonly ILogger<NewsRepository> _logger;

        /// <summary>
        /// Класс "Репозиторий для работы с новостями"
        /// </summary>
        public NewsRepository(sphereContext sphereContext, NewsCache cache, RolesService rolesService, ILogger<NewsRepository> logger)
        {
            _sphereContext = sphereContext;
            _cache = cache;
            _rolesService = rolesService;
            _logger = logger;
        }

        /// <summary>
        /// Получение списка всех новостей
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        public async Task<IEnumerable<MsgNews>> GetAllNews(CancellationToken ct)
        {
            // The ids are fetched with no filter and no order, so the result holds every news
            // item, published or not, in whatever order the database returns. Each id missing from
            // the cache costs one more query inside the loop.
            try
            {
                int[] ids = await _sphereContext.MsgNews
                    .AsNoTracking()
                    .Select(x => x.Id)
                    .ToArrayAsync(ct);

                List<MsgNews> result = new List<MsgNews>();
                foreach (int id in ids)
                {
                    MsgNews? news = await _cache.GetNews(id, ct);
                    if (news == null)
                    {
                        // The projection leaves Content unset, so the entry written to the cache
                        // on a miss holds no body. FirstAsync throws if the row was removed after
                        // the id query ran, and the catch then turns the whole call into null.
                        news = await _sphereContext.MsgNews
                            .AsNoTracking()
                            .Select(news => new MsgNews
                            {
                                Id = news.Id,
                                DateActual = news.DateActual,
                                DateAdd = news.DateAdd,
                                IsMandatory = news.IsMandatory,
                                IsPinned = news.IsPinned,
                                IsPublished = news.IsPublished,
                                Name = news.Name,
                                UserAddName = news.UserAddName,
                                UserAddUid = news.UserAddUid
                            })
                            .FirstAsync(news => news.Id == id,ct);
                        await _cache.UpdateNews(news);
                    }
                    
                    // The body is cleared on entries served from the cache as well, so list
                    // results never carry content even when the cached entry has it.
                    news.Content = null;
                    result.Add(news);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"Ошибка получения списка новостей");
                // On failure callers get null, while an empty table gives an empty list, so the
                // two cases can be told apart.
                return null;
            }
        }

        public async Task<IEnumerable<MsgNews>> GetLastNews(int newsCount, CancellationToken ct)
        {
            try
            {
                // Keeps published items whose DateActual is empty or falls on today or later,
                // compared by date only. An item with DateActual yesterday at 23:59 is dropped,
                // and one with today at 00:00 is kept. DateTime.Now is the server's local time.
                var newsQuery = _sphereContext.MsgNews
                    .AsNoTracking()
                    .Where(x => x.IsPublished == true && (x.DateActual == null || x.DateActual != null && x.DateActual.Value.Date >= DateTime.Now.Date))
                    .Select(x => x.Id);

                // With newsCount 0 or below, no limit and no order are applied, so all matching
                // ids come back in database order. With newsCount 5, only the five highest ids are
                // kept, in descending order.
                if (newsCount > 0)
                {
                    newsQuery = newsQuery.OrderByDescending(x => x).Take(newsCount);
                }

                int[] ids = await newsQuery
                    .ToArrayAsync(ct);

                // The loop follows the id order of the query, so the descending order from above
                // carries into the result.
                List<MsgNews> result = new List<MsgNews>();
                foreach (int id in ids)
                {
                    MsgNews? news = await _cache.GetNews(id, ct);
                    if (news == null)
                    {
                        news = await _sphereContext.MsgNews
                            .AsNoTracking()
                            .Select(news => new MsgNews
                            {
                                Id = news.Id,
                                DateActual = news.DateActual,
                                DateAdd = news.DateAdd,
                                IsMandatory = news.IsMandatory,
                                IsPinned = news.IsPinned,
                                IsPublished = news.IsPublished,
                                Name = news.Name,
                                UserAddName = news.UserAddName,
                                UserAddUid = news.UserAddUid
                            })
                            .FirstAsync(news => news.Id == id, ct);
                        await _cache.UpdateNews(news);
                    }

                    news.Content = null;
                    result.Add(news);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка последних новостей");
                return null;
            }
        }
        
        /// <summary>
        /// Получение списка важных новостей, которые необходимо прочитать пользователю
        /// </summary>
        /// <param name="userUid">UID пользователя</param>
        /// <param name="ct">Токен отмены</param>
        public async Task<IEnumerable<MsgNews>> GetRequiredForUserNews(Guid userUid, CancellationToken ct)
        {
            try
            {
                // Mandatory news, published and current, sent to one of the user's roles or to the
                // user himself, that he has not read yet. Like the lists above, without bodies.
                Guid[] roleUids = (await _rolesService.GetRolesForUser(userUid, ct) ?? Array.Empty<SecRole>())
                    .Where(x => x != null)
                    .Select(x => x.Uid)
                    .ToArray();

                // All filtering runs in one database query. The last Where drops an item as soon
                // as the user's own row has a DateRead, even if the item also reaches him through
                // a role. Unlike the other lists, this path neither reads nor fills the cache.
                return await _sphereContext.MsgNews
                    .AsNoTracking()
                    .Where(x => x.IsMandatory && x.IsPublished == true && (x.DateActual == null || x.DateActual.Value.Date >= DateTime.Now.Date))
                    .Where(x => x.MsgNewsRole.Any(r => roleUids.Contains(r.RoleUid.Value)) || x.MsgNewsUser.Any(u => u.UserUid == userUid))
                    .Where(x => !x.MsgNewsUser.Any(u => u.UserUid == userUid && u.DateRead != null))
                    .OrderByDescending(x => x.Id)
                    .Select(news => new MsgNews
                    {
                        Id = news.Id,
                        DateActual = news.DateActual,
                        DateAdd = news.DateAdd,
                        IsMandatory = news.IsMandatory,
                        IsPinned = news.IsPinned,
                        IsPublished = news.IsPublished,
                        Name = news.Name,
                        UserAddName = news.UserAddName,
                        UserAddUid = news.UserAddUid
                    })
                    .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка рекомендованных к прочтению новостей");
                return null;
            }
        }
        
        /// <summary>
        /// Получение списка всех новостей для пользователя
        /// </summary>
        /// <param name="userUid">UID пользователя</param>
        /// <param name="newsCount">Количество последних новостей для показа</param>
        /// <param name="ct">Токен отмены</param>
        public async Task<IEnumerable<MsgNews>> GetAllNewsForUser(Guid userUid, int newsCount, CancellationToken ct)
        {
            try
            {
                // Uses the same published-and-current filter as GetLastNews, but Take is always
                // applied, so newsCount 0 yields an empty list rather than all news.
                int[] ids = await _sphereContext.MsgNews
                    .AsNoTracking()
                    .Where(x => x.IsPublished == true && (x.DateActual == null || x.DateActual != null && x.DateActual.Value.Date >= DateTime.Now.Date))
                    .Select(x => x.Id)
                    .OrderByDescending(x => x)
                    .Take(newsCount)
                    .ToArrayAsync(ct);

                List<MsgNews> result = new List<MsgNews>();
                foreach (int id in ids)
                {
                    MsgNews? news = await _cache.GetNews(id, ct);
                    if (news == null)
                    {
                        news = await _sphereContext.MsgNews
                            .AsNoTracking()
                            .Select(news => new MsgNews()
                            {
                                Id = news.Id,
                                DateActual = news.DateActual,
                                DateAdd = news.DateAdd,
                                IsMandatory = news.IsMandatory,
                                IsPinned = news.IsPinned,
                                IsPublished = news.IsPublished,
                                Name = news.Name,
                                UserAddName = news.UserAddName,
                                UserAddUid = news.UserAddUid
                            })
                            .FirstAsync(news => news.Id == id, ct);
                        await _cache.UpdateNews(news);
                    }
                    
                    news.Content = null;
                    result.Add(news);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка получения списка последних новостей");
                return null;
            }
        }
        
        /// <summary>
        /// Получение контента новости
        /// </summary>
        /// <param name="newsId">ID новости</param>
        /// <param name="ct">Токен отмены</param>
        public async Task<string?> GetNewsContent(int newsId, CancellationToken ct)
        {
            try
            {
                // The cache may hold an entry without a body, as the list methods store one. The
                // two branches below handle a full miss and such a partial hit.
                var news = await _cache.GetNews(newsId,ct);
                if (news == null)
                {
                    // On a miss the whole row, body included, is loaded and cached, so a later
                    // call can be served from the cache. An unknown id leaves news null, and the
                    // method then returns null.
                    news = await _sphereContext.MsgNews
                        .AsNoTracking()
                        .Where(x => x.Id == newsId)
                        .FirstOrDefaultAsync(ct);
                    if (news != null)
                    {
                        await _cache.UpdateNews(news);
                    }
                }
                else if (news.Content == null)
                {
                    // On a partial hit only the Content column is read and written into the cached
                    // object. The cache is refreshed only when a body was found, so an item with
                    // no body goes to the database on every call.
                    news.Content =  await _sphereContext.MsgNews
                        .AsNoTracking()
                        .Where(x => x.Id == news.Id)
                        .Select(x => x.Content)
                        .FirstOrDefaultAsync(ct);
                    if (news.Content != null)
                    {
                        await _cache.UpdateNews(news);
                    }
                }
                
                return news?.Content;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,$"Ошибка получения контента для новости {newsId}");
                return null;
            }
        }
        
        /// <summary>
        /// Добавление новости
        /// </summary>
        /// <param name="newsMessage">Объект новости</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Датасет значений с добавленной новостью</returns>
        public async Task<MsgNews?> AddNews(MsgNews newsMessage, CancellationToken ct)
        {
            try
            {
                // Resetting Id to 0 lets the database assign the key, which SaveChangesAsync
                // writes back into newsMessage. That is why the cache call and the return come
                // after saving. DateAdd is always overwritten with the server's local time,
                // whatever the caller sent.
                newsMessage.Id = 0;
                newsMessage.DateAdd = DateTime.Now;
                
                _sphereContext.Add(newsMessage);
                await _sphereContext.SaveChangesAsync(ct);
                // The cache gets the same object, with whatever Content the caller supplied.
                await _cache.UpdateNews(newsMessage);
                
                return newsMessage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,$"Ошибка добавления новости {newsMessage.Name}");
                return null;
            }
        }
        
        /// <summary>
        /// Обновление новости
        /// </summary>
        /// <param name="newsMessage">Объект новости</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Датасет значений с обновленной новостью</returns>
        public async Task<MsgNews?> UpdateNews(MsgNews newsMessage, CancellationToken ct)
        {
            try
            {
                // Update marks the entity and every related entity reachable from it as modified,
                // so all columns are written from newsMessage, null ones included. A caller must
                // send the complete item, not only the changed fields. The cache is then given the
                // same object.
                _sphereContext.MsgNews.Update(newsMessage);
                await _sphereContext.SaveChangesAsync(ct);
                await _cache.UpdateNews(newsMessage);
                return newsMessage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,$"Ошибка обновления новости {newsMessage.Name}");
                return null;
            }
        }

        /// <summary>
        /// Удаление новости по ID
        /// </summary>
        /// <param name="newsMessageId">ID новости</param>
        /// <param name="ct">Токен отмены</param>
        public async Task<bool> DeleteNews(int newsMessageId, CancellationToken ct)
        {
            try
            {
                // Loaded without AsNoTracking, unlike the reads, so the context already tracks the
                // entity when Remove is called.
                var newsMessage = await _sphereContext.MsgNews
                    .Where(x => x.Id == newsMessageId)
                    .FirstOrDefaultAsync(ct);
                if (newsMessage != null)
                {
                    // The news item's role and user rows hold it by a key, so they go with it.
                    _sphereContext.MsgNewsRole.RemoveRange(_sphereContext.MsgNewsRole.Where(x => x.NewsId == newsMessageId));
                    // Each RemoveRange enumerates its query, loading the linked rows and marking
                    // them for deletion. All deletions go to the database together in the single
                    // SaveChangesAsync below.
                    _sphereContext.MsgNewsUser.RemoveRange(_sphereContext.MsgNewsUser.Where(x => x.NewsId == newsMessageId));
                    _sphereContext.MsgNews.Remove(newsMessage);
                    await _sphereContext.SaveChangesAsync(ct);
                    // The cache entry is dropped only after the database delete succeeded. If
                    // saving throws, the entry stays and the method returns false.
                    await _cache.DeleteNews(newsMessage.Id);
                }

                // An id that matches no news also returns true, so true means the item is absent
                // afterwards, not that something was deleted.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,$"Ошибка удаления новости {newsMessageId}");
                return false;
            }
        }
    }
}
