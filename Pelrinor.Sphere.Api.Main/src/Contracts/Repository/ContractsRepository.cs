/*
 * Holds the shared state of the contract repository partial class: the scoped database context,
 * user and domain services and logger passed in through the constructor, a precompiled query that
 * tells whether an object already has an access link to a domain, and a single-document overload
 * that routes one contract view through the collection fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Pelrinor.Sphere.Api.Main.Services.Users.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Main.Services.Domains;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository;

/// <summary>
/// Repository for managing contract data across all versions
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ContractsRepository
{
    /// <summary>
    /// Shared by every partial method; the contract update runs its transaction and all of its
    /// saves on this one context.
    /// </summary>
    private readonly sphereContext _sphereContext;
    /// <summary>
    /// Used by the contract update to look up the responsible employee's domain.
    /// </summary>
    private readonly UsersService _usersService;
    private readonly DomainsService _domainsService;
    private readonly ILogger<ContractsRepository> _logger;

    public ContractsRepository(sphereContext sphereContext, UsersService usersService, DomainsService domainsService, ILogger<ContractsRepository> logger)
    {
        _sphereContext = sphereContext;
        _usersService = usersService;
        _domainsService = domainsService;
        _logger = logger;
    }

    /// <summary>
    /// Checks whether the object is bound to the given domain
    /// </summary>
    private static readonly Func<sphereContext, Guid, Guid, CancellationToken, Task<bool>> _domainExists
        = EF.CompileAsyncQuery((sphereContext context, Guid docUid, Guid domainUid, CancellationToken ct) =>
            context.AppObjectDomain.Any(x => x.ObjectUid == docUid
                                             && x.DomainUid == domainUid));

    /// <summary>
    /// Wraps a single document for the collection overload. A null document is returned as is.
    /// </summary>
    private async Task<DocContractView> FillContractData(
        DocContractView doc,
        CancellationToken ct,
        Guid? isFavoritesForUser = null)
    {
        if (doc == null)
            return doc;
        var filled = await FillContractData(new[] { doc }, ct, isFavoritesForUser);
        // A null result from the collection fill gives null; otherwise the first filled item,
        // which is the wrapped document, is returned.
        return filled != null
            ? filled.First()
            : null;
    }
}
