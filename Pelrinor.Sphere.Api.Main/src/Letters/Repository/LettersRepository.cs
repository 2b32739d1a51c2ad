/*
 * Holds the dependencies shared by every part of the partial LettersRepository class: the
 * sphereContext database context behind all its queries, saves and transactions, the substitutions
 * service that GetUnassignedCount asks for substitute uids, a domains service, and the logger for
 * the errors those methods catch. The class carries the SphereService attribute with a scoped
 * lifetime.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// One context instance serves every method of the class, so entities tracked by one call
        /// stay tracked for the next call on the same instance.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly SubstitutionsService _substitutionsService;
        private readonly DomainsService _domainsService;
        private readonly ILogger<LettersRepository> _logger;

        public LettersRepository(sphereContext sphereContext, SubstitutionsService substitutionsService, DomainsService domainsService, ILogger<LettersRepository> logger)
        {
            _sphereContext = sphereContext;
            _substitutionsService = substitutionsService;
            _domainsService = domainsService;
            _logger = logger;
        }
    }
}
