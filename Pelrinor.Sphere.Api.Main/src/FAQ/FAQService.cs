/*
 * Checks the inputs for FAQ article and video operations, then hands valid requests to the
 * repository. Each method except GetAllFAQ first checks for a null object or an empty Guid. If the
 * check fails, it logs at information level and returns null or false without calling the
 * repository. Otherwise it awaits the matching repository method and returns that result
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.FAQ.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.FAQ
{
    [SphereService(ServiceLifetime.Scoped)]
    public class FAQService
    {
        private readonly FAQRepository _repository;
        private readonly ILogger<FAQService> _logger;

        public FAQService(FAQRepository repository, ILogger<FAQService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// There is no input to check, so the repository result is passed straight through.
        /// </summary>
        public async Task<IEnumerable<Faq>> GetAllFAQ() => await _repository.GetAllFAQ();

        public async Task<Faq> AddFAQ(Faq faq)
        {
            // A null article is rejected here, so the caller gets null rather than an exception.
            if (faq == null)
            {
                _logger.LogInformation("Попытка добавления несуществующей статьи");
                return null;
            }

            return await _repository.AddFAQ(faq);
        }

        public async Task<Faq> UpdateFAQ(Faq faq)
        {
            if (faq == null)
            {
                _logger.LogInformation("Попытка обновления несуществующей статьи");
                return null;
            }

            return await _repository.UpdateFAQ(faq);
        }

        public async Task<bool> MoveFAQToFolder(Guid faqUid, Guid folderUid)
        {
            // The move is rejected if either Guid is empty; both values are logged so the message
            // shows which one was missing.
            if (faqUid == Guid.Empty || folderUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка перемещения статьи без указания Guid (статья - {faqUid}, папка - {folderUid})");
                return false;
            }

            return await _repository.MoveFAQToFolder(faqUid, folderUid);
        }

        public async Task<bool> DeleteFAQ(Guid faqUid)
        {
            if (faqUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка удаления статьи без указания Guid");
                return false;
            }

            return await _repository.DeleteFAQ(faqUid);
        }

        public async Task<IEnumerable<Video>> GetVideoForFAQ(Guid faqUid)
        {
            // For an empty Guid this returns null rather than an empty sequence, so callers must
            // check for null before enumerating.
            if (faqUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка видео без указания Guid статьи");
                return null;
            }

            return await _repository.GetVideoForFAQ(faqUid);
        }

        public async Task<Video> AddVideo(Video video)
        {
            if (video == null)
            {
                _logger.LogInformation("Попытка добавления несуществующего видео");
                return null;
            }

            return await _repository.AddVideo(video);
        }

        public async Task<bool> DeleteVideo(Guid videoUid)
        {
            // The same empty-Guid rule as DeleteFAQ applies; false here means the input was
            // rejected, with no repository call made.
            if (videoUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка удаления видео без указания Guid видео");
                return false;
            }

            return await _repository.DeleteVideo(videoUid);
        }
    }
}
