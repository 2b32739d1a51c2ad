using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.FAQ.Repository;

namespace Pelrinor.Sphere.Api.Main.Services.FAQ.Repository
{
    /// <summary>
    /// Репозиторий для работы с БД по статьям
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class FAQRepository
    {
        /// <summary>
        /// ORM-контекст для работы с БД
        /// </summary>
        private readonly Data.Context.sphereContext _sphereContext;

        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger<FAQRepository> _logger;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="sphereContext">ORM-контекст для работы с БД</param>
        /// <param name="logger">Logger</param>
        public FAQRepository(Data.Context.sphereContext sphereContext, ILogger<FAQRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        /// <summary>
        /// Метод для получения списка объектов FAQ
        /// </summary>
        /// <returns>Список объектов FAQ</returns>
        public Task<IEnumerable<Data.Models.Faq>> GetAllFAQ()
        {
            // Every method runs its query synchronously and wraps the result in a completed Task,
            // so callers awaiting these methods block on the database call just the same.
            try
            {
                // AsNoTracking keeps the listed articles out of the context, so changing them has
                // no effect on a later SaveChanges.
                var list = _sphereContext.Faq
                    .AsNoTracking()
                    .ToArray();

                return Task.FromResult<IEnumerable<Data.Models.Faq>>(list);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка статей");

                // On failure the caller gets null rather than an empty sequence, so the result
                // must be checked for null before enumerating.
                return Task.FromResult<IEnumerable<Data.Models.Faq>>(null);
            }
        }

        /// <summary>
        /// Метод для добавления FAQ в БД
        /// </summary>
        /// <param name="faq">Объект FAQ</param>
        /// <returns>Объект FAQ, с присвоенным Uid</returns>
        public Task<Data.Models.Faq> AddFAQ(Data.Models.Faq faq)
        {
            try
            {
                // After SaveChanges the same object is returned, carrying any key value the
                // database generated for it.
                _sphereContext.Faq.Add(faq);
                _sphereContext.SaveChanges();

                return Task.FromResult<Data.Models.Faq>(faq);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления статьи");
                return Task.FromResult<Data.Models.Faq>(null);
            }
        }

        /// <summary>
        /// Метод для обновления FAQ
        /// </summary>
        /// <param name="faq">Объект модели</param>
        /// <returns>Обновленный объект модели</returns>
        public Task<Data.Models.Faq> UpdateFAQ(Data.Models.Faq faq)
        {
            // EditDate is set to local server time on every edit, whatever date the caller sent back.
            faq.EditDate = DateTime.Now;

            try
            {
                // Update attaches the whole object as modified, so every column is written from
                // the passed object, including properties the caller did not set.
                _sphereContext.Faq.Update(faq);
                _sphereContext.SaveChanges();

                return Task.FromResult<Data.Models.Faq>(faq);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка обновления статьи");
                return Task.FromResult<Data.Models.Faq>(null);
            }
        }

        /// <summary>
        /// Метод для перемещения объекта FAQ в другую директорию
        /// </summary>
        /// <param name="faqUid">Uid FAQ</param>
        /// <param name="folderUid">Uid директории, в которую необходимо переместить FAQ</param>
        /// <returns>Успешность выполнения операции</returns>
        public Task<bool> MoveFAQToFolder(Guid faqUid, Guid folderUid)
        {
            try
            {
                // This query is tracked, unlike the list queries, so the changed FolderUid is
                // picked up by SaveChanges without a call to Update.
                Data.Models.Faq faq = _sphereContext.Faq.FirstOrDefault(x => x.Uid == faqUid);

                if (faq == null)
                {
                    return Task.FromResult<bool>(false);
                }

                // The target folder Uid is written as given; nothing here checks that such a
                // folder exists.
                faq.FolderUid = folderUid;

                _sphereContext.SaveChanges();

                return Task.FromResult<bool>(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка перемещения статьи {faqUid} в директорию {folderUid}");

                return Task.FromResult<bool>(false);
            }
        }

        /// <summary>
        /// Метод для удаления объекта FAQ
        /// </summary>
        /// <param name="faqUid">Uid FAQ</param>
        /// <returns>Успешность выполнения операции</returns>
        public Task<bool> DeleteFAQ(Guid faqUid)
        {
            try
            {
                Data.Models.Faq existsFaq = _sphereContext.Faq.FirstOrDefault(x => x.Uid == faqUid);

                if (existsFaq != null)
                {
                    _sphereContext.Faq.Remove(existsFaq);
                    // The videos are found by ObjUid equal to the article Uid, and both removals
                    // are staged before the single SaveChanges, so the article and its videos are
                    // deleted together or, if saving throws, neither is.
                    _sphereContext.Video.RemoveRange(_sphereContext.Video.Where(x => x.ObjUid == existsFaq.Uid));

                    _sphereContext.SaveChanges();
                }

                // A missing article still yields true, so deleting the same Uid twice succeeds
                // both times; false means only that an exception was logged.
                return Task.FromResult<bool>(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления статьи {faqUid}");

                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Метод для получения списка видео материалов статьи
        /// </summary>
        /// <param name="faqUid">Uid FAQ</param>
        /// <returns>Список видео материалов</returns>
        public Task<IEnumerable<Data.Models.Video>> GetVideoForFAQ(Guid faqUid)
        {
            try
            {
                Data.Models.Video[] list = _sphereContext.Video
                    .AsNoTracking()
                    .Where(x => x.ObjUid == faqUid)
                    .ToArray();

                return Task.FromResult<IEnumerable<Data.Models.Video>>(list);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка видео для статьи {faqUid}");

                // Null here means a failed query; an article with no videos gives an empty array.
                return Task.FromResult<IEnumerable<Data.Models.Video>>(null);
            }
        }

        /// <summary>
        /// Метод для добавления видео материала к статье
        /// </summary>
        /// <param name="video">Объект модели</param>
        /// <returns>Объект модели, с присвоенным Uid</returns>
        public Task<Data.Models.Video> AddVideo(Data.Models.Video video)
        {
            try
            {
                _sphereContext.Video.Add(video);
                _sphereContext.SaveChanges();

                return Task.FromResult<Data.Models.Video>(video);
            }
            catch (Exception e)
            {
                // The message reads video.Path and video.ObjUid, so a null video throws here again
                // instead of being logged.
                _logger.LogError(e, $"Ошибка добавления видео {video.Path} к статье {video.ObjUid}");
                return Task.FromResult<Data.Models.Video>(null);
            }
        }

        /// <summary>
        /// Метод для удаления видео материала из БД
        /// </summary>
        /// <param name="videoUid">Uid объекта модели</param>
        /// <returns>Успешность выполнения операции</returns>
        public Task<bool> DeleteVideo(Guid videoUid)
        {
            try
            {
                Data.Models.Video resourceMaterial = _sphereContext.Video.FirstOrDefault(x => x.Uid == videoUid);

                if (resourceMaterial != null)
                {
                    _sphereContext.Video.Remove(resourceMaterial);

                    _sphereContext.SaveChanges();
                }

                // As with DeleteFAQ, an unknown video Uid returns true; only an exception gives
                // false.
                return Task.FromResult<bool>(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления видео {videoUid}");

                return Task.FromResult(false);
            }
        }
    }
}
