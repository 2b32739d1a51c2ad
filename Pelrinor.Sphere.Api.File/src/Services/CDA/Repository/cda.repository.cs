/*
 * Writes file records and their signature records to the database context, and each method saves
 * its changes at once, so nothing staged by one call waits for a later save.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.File.Services.CDA.Repository
{
    /// <summary>
    /// Репозиторий электронных документов в формате CDA
    /// </summary>
    public class CDARepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<CDARepository> _logger;

        public CDARepository(ILogger<CDARepository> logger, sphereContext sphereContext)
        {
            _logger = logger;
            _sphereContext = sphereContext;
        }

        /// <summary>
        /// Добавить информацию о файле
        /// </summary>
        /// <returns></returns>
        public async Task<CdaFileInfo> AddSignedFileInfo(CdaFileInfo item)
        {
            // The Entity of the entry returned by Add is the tracked instance that
            // SaveChangesAsync works on, and that instance is what the caller gets back.
            var res = _sphereContext.CdaFileInfo.Add(item).Entity;
            await _sphereContext.SaveChangesAsync();
            return res;
        }
        
        /// <summary>
        /// Добавить подписи к файлу
        /// </summary>
        /// <returns></returns>
        public async Task<bool> AddSignatures(IEnumerable<CdaSignatureInfo> items)
        {
            // All items are staged together and written by a single SaveChangesAsync. The method
            // returns true only after that save finishes, and any failure comes out as an
            // exception, never as false.
            _sphereContext.CdaSignatureInfo.AddRange(items);
            await _sphereContext.SaveChangesAsync();
            return true;
        }
    }
}
