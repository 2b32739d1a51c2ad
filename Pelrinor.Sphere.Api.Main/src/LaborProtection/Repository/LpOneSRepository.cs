/*
 * Stores the database context and typed logger passed to its constructor in read-only fields, and
 * is marked with the SphereService attribute.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

[SphereService]
public class LpOneSRepository
{
	private readonly sphereContext _sphereContext;
	private readonly ILogger<LpOneSRepository> _logger;

	public LpOneSRepository(sphereContext sphereContext, ILogger<LpOneSRepository> logger)
	{
		_sphereContext = sphereContext;
		_logger = logger;
	}
}
