/*
 * Takes the database context, a logger and four services through the constructor and keeps each in
 * a readonly field for the class's methods. The class is marked with a scoped service lifetime.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Main.Services.Actions;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Pelrinor.Sphere.Api.Main.Services.Notifications;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class DocumentsRepository
    {
        /// <summary>
        /// Assigned only in the constructor, so every method of one instance works against the same
        /// context.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly ActionsService _actionsService;
        private readonly SubstitutionsService _substitutionsService;
        private readonly DomainsService _domainsService;
        private readonly ILogger<DocumentsRepository> _logger;
        private readonly NotificationsService _notificationsService;

        public DocumentsRepository(
            sphereContext sphereContext,
            ActionsService actionsService,
            NotificationsService notificationsService,
            SubstitutionsService substitutionsService,
            DomainsService domainsService,
            ILogger<DocumentsRepository> logger)
        {
            // Each argument is assigned to its field by name, so the notifications service, third
            // in the signature, still lands in its own field.
            _sphereContext = sphereContext;
            _actionsService = actionsService;
            _substitutionsService = substitutionsService;
            _domainsService = domainsService;
            _notificationsService = notificationsService;
            _logger = logger;
        }
    }
}
