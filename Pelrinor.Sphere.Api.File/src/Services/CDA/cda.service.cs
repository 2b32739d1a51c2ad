/*
 * Passes file and signature records through to the repository. The two methods differ in how a
 * failure reaches the caller: saving file info lets exceptions through, while saving signatures
 * logs the error and returns false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.Services.CDA.Repository;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.File.Services.CDA
{
    /// <summary>
    /// Сервис электронных документов в формате CDA
    /// </summary>
    public class CDAService
    {
        private readonly CDARepository _repository;
        private readonly ILogger<CDAService> _logger;

        public CDAService(ILogger<CDAService> logger, CDARepository repository)
        {
            _logger = logger;
            _repository = repository;
        }

        /// <summary>
        /// Добавить информацию о подписанном файле
        /// </summary>
        /// <returns></returns>
        public async Task<CdaFileInfo> AddSignedFileInfo(CdaFileInfo item)
        {
            // There is no try/catch here, so a failed save throws to the caller instead of giving
            // a null result.
            var res = await _repository.AddSignedFileInfo(item);
            return res;
        }
        
        /// <summary>
        /// Добавить подписи к файлу
        /// </summary>
        /// <returns></returns>
        public async Task<bool> AddSignatures(IEnumerable<CdaSignatureInfo> items)
        {
            // The repository returns true only when the save succeeds, so the false from the catch
            // block is the one failure signal callers of this method see.
            try
            {
                var res = await _repository.AddSignatures(items);
                return res;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка сохранения подписей файла");
                return false;
            }
        }
    }
}
