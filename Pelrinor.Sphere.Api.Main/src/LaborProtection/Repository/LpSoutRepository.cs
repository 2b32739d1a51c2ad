/*
 * Stores the injected database context and logger in read-only fields. The constructor is its only
 * member, so the class runs no queries of its own.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class LpSoutRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<LpSoutRepository> _logger;

        public LpSoutRepository(sphereContext sphereContext, ILogger<LpSoutRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }
    }
}
