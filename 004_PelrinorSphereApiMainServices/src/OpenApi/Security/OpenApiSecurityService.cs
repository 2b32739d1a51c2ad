using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.OpenApi.Security
{
    [SphereService(ServiceLifetime.Scoped)]
    public class OpenApiSecurityService
    {
        #region Fields
        
        private readonly IDistributedCache _distributedCache;
        
        #endregion

        #region Properties
        
        #endregion

        #region Constructor

        public OpenApiSecurityService(IDistributedCache distributedCache)
        {
            _distributedCache = distributedCache;
        }
        
        #endregion

        #region JWT

        private List<Claim> CreateClaimsList(OpenApiKey key, string role)
        {
            if (key == null || !key.CheckIntegrity())
            {
                return null;
            }

            var guidKeyClaim = new Claim("guid", key.ApiKeyGuid.ToString(), ClaimValueTypes.String);

            var claims = new List<Claim> { guidKeyClaim };

            if (!string.IsNullOrEmpty(role))
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            return claims;
        }
        
        /// <summary>
        /// Создание токена безопасности c помощью JwtSecurityTokenHandler
        /// </summary>
        public async Task<string> CreateJwtToken(OpenApiKey key, string role = null)
        {
            var claims = CreateClaimsList(key, role);
            if (claims == null || !claims.Any())
            {
                return null;
            }

            var keyExpiration = DateTime.Now.AddMonths(3);

            var identity = new ClaimsIdentity(claims, "JWT");

            var handler = new JwtSecurityTokenHandler();
            var token = handler.CreateJwtSecurityToken(
                issuer: null,
                audience: null,
                subject: identity,
                expires: keyExpiration);

            var result = handler.WriteToken(token);
            
            return result;
        }

        /// <summary>
        /// Чтение JWT токена
        /// </summary>
        public async Task<OpenApiKey> ReadJwtToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                var handler = new JwtSecurityTokenHandler();
                var readToken = handler.ReadJwtToken(token);
                var claims = readToken.Claims.ToList();
                
                var ret = ReadClaims(claims);

                return ret;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Чтение Claims для информации о клиенте
        /// </summary>
        private OpenApiKey ReadClaims(List<Claim> claims)
        {
            if (claims == null || (claims.Distinct(new ClaimsEqualityComparer()).Count() != claims.Count))
            {
                return null;
            }

            var keyGuidClaim = claims.FirstOrDefault(x => x != null && x.Type == "guid");
            if (keyGuidClaim == null)
            {
                return null;
            }
            
            var guid = new Guid(keyGuidClaim.Value);
            var result = new OpenApiKey()
            {
                ApiKeyGuid = guid
            };

            return result;
        }
        #endregion
    }
}

namespace Pelrinor.Sphere.Api.Main.Services.OpenApi
{
    /// <inheritdoc />
    internal class ClaimsEqualityComparer : IEqualityComparer<Claim>
    {
        /// <inheritdoc />
        public bool Equals(Claim x, Claim y)
        {
            if (x == null || y == null)
            {
                return false;
            }

            // ReSharper disable once PossibleUnintendedReferenceComparison
            if (x == y)
            {
                // Если по ссылке
                return true;
            }
            
            // Если по всем свойствам
            return x.Issuer == y.Issuer
                   && x.Value == y.Value
                   && x.ValueType == y.ValueType;
        }

        /// <inheritdoc />
        public int GetHashCode(Claim obj)
        {
            return HashCode.Combine(obj.Issuer, obj.Value, obj.ValueType);
        }
    }
}
