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
    /// <summary>
    /// Вторая часть OpenApiSecurityService (основная в OpenApiSecurityService.JwtAndCrypto.cs)
    /// </summary>
    public partial class OpenApiSecurityService
    {
        /// <summary>
        /// Claims, повторяющиеся по издателю, значению и типу значения: такой токен не читается
        /// </summary>
        private static bool HasRepeatedClaims(List<Claim> claims)
        {
            return claims == null || (claims.Distinct(new ClaimsEqualityComparer()).Count() != claims.Count);
        }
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
