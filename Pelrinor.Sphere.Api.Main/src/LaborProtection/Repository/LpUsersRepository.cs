/*
 * Keeps a database context and a logger received through its constructor. It declares no other
 * members, so it performs no database work itself.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class LpUsersRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<LpUsersRepository> _logger;

        public LpUsersRepository(sphereContext sphereContext, ILogger<LpUsersRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }
    }
}
