/*
 * Manages stored API keys by putting together the repository, which persists them, and the
 * security service, which creates and reads their JWTs. AddToken first saves a key and then calls
 * GenerateJwtToken. That call reloads the key by its new Id, so the save must come first.
 * CheckToken accepts a JWT only when the key it names still exists and its stored ApiKey matches
 * the value carried in the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OpenApi.Repository;
using Pelrinor.Sphere.Api.Main.Services.OpenApi.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.OpenApi
{
    [SphereService(ServiceLifetime.Scoped)]
    public class OpenApiService
    {
        private readonly OpenApiRepository _repository;

        private readonly OpenApiSecurityService _securityService;
        
        private readonly ILogger<OpenApiService> _logger;

        public OpenApiService(OpenApiRepository repository, OpenApiSecurityService securityService, ILogger<OpenApiService> logger)
        {
            _repository = repository;
            _securityService = securityService;
            _logger = logger;
        }
        
        #region Read methods

        public async Task<IEnumerable<OpenApiKey>> GetAllTokens(int limit, int offset, CancellationToken ct = default)
        {
            var tokens = await _repository.GetAllTokens(limit, offset, ct);
            return tokens;
        }

        /// <summary>
        /// Each failed step returns false rather than throwing: an empty string, a token the
        /// security service cannot read, a Uid with no stored key, or an ApiKey that differs from
        /// the stored one.
        /// </summary>
        public async Task<bool> CheckToken(string jwtToken, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(jwtToken))
            {
                return false;
            }

            var _readedToken = await _securityService.ReadJwtToken(jwtToken);
            if (_readedToken == null)
            {
                return false;
            }

            var token = await _repository.GetToken(_readedToken.Uid, ct);

            return token != null && (_readedToken.ApiKey == token.ApiKey);
        }
        
        #endregion

        #region Write methods
        /// <summary>
        /// The creator and role are written onto the caller's object before it is saved. A null
        /// input or a failed save returns null. On success the result comes from GenerateJwtToken,
        /// with the new JWT in ApiKey.
        /// </summary>
        public async Task<OpenApiKey> AddToken(OpenApiKey token, Guid creatorUid, string role = null, CancellationToken ct = default)
        {
            if (token == null)
            {
                _logger.LogWarning("Попытка создания несуществующего токена");

                return null;
            }

            token.CreatorUserUid = creatorUid;
            token.Role = role;
            
            token = await _repository.AddToken(token, ct);
            
            if(token == null)
                return null;

            token = await GenerateJwtToken(token.Id, token.CreatorUserUid, role);

            return token;
        }

        /// <summary>
        /// A null input is logged and returns null without reaching the repository.
        /// </summary>
        public async Task<OpenApiKey> UpdateTokenInfo(OpenApiKey token, CancellationToken ct = default)
        {
            if (token == null)
            {
                _logger.LogWarning("Попытка обновления информации о несуществующем токене");

                return null;
            }

            token = await _repository.UpdateTokenInfo(token, ct);
            
            return token;
        }

        /// <summary>
        /// Returns null if the key is missing, the JWT comes back empty, or the repository update
        /// fails.
        /// </summary>
        public async Task<OpenApiKey> GenerateJwtToken(int keyId, Guid? generatedUserUid, string role = null, CancellationToken ct = default)
        {
            var key = await _repository.GetToken(keyId, ct);
            
            if (key == null)
            {
                return null;
            }

            // The key passed to CreateJwtToken already carries this local time. The same value is
            // then persisted by UpdateJwtToken.
            key.ApiKeyDateUpdate = DateTime.Now;
            
            var jwtToken = await _securityService.CreateJwtToken(key, role);
            if (string.IsNullOrEmpty(jwtToken))
            {
                return null;
            }

            key = await _repository.UpdateJwtToken(key.Id, jwtToken, key.ApiKeyDateUpdate.Value, generatedUserUid, ct);
            if (key != null)
            {
                // This gives the caller the new JWT in ApiKey, whatever the repository returned in
                // that field.
                key.ApiKey = jwtToken;
            }

            return key;
        }

        public async Task<bool> DeleteToken(int tokenId, CancellationToken ct = default)
        {
            var result = await _repository.DeleteToken(tokenId, ct);
            
            return result;
        }
        #endregion
    }
}
