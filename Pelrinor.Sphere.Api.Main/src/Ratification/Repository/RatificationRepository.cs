/*
 * Holds the dependencies that the parts of this partial approval-process repository share,
 * received once through the constructor; the update method, for one, loads, changes and saves
 * through the database context and logs its failures.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Pelrinor.Sphere.Api.Data.Extensions;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Collections;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    /// <summary>
    /// Ratification Process Repository
    /// </summary>
    public partial class RatificationRepository
    {
        /// <summary>
        /// Rows loaded, removed and added during an update are all tracked by this one context, so
        /// its single save writes them together.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly SubstitutionsService _substitutionsService;
        private readonly NotificationsService _notificationsService;
        private readonly UsersService _usersService;
        /// <summary>
        /// Failures caught by the update method are written here with the process Uid before it
        /// returns null.
        /// </summary>
        private readonly ILogger<RatificationRepository> _logger;

        public RatificationRepository(sphereContext sphereContext
            , SubstitutionsService substitutionsService
            , NotificationsService notificationsService
            , UsersService usersService
            , ILogger<RatificationRepository> logger)
        {
            _sphereContext = sphereContext;
            _substitutionsService = substitutionsService;
            _notificationsService = notificationsService;
            _usersService = usersService;
            _logger = logger;
        }
    }
}
