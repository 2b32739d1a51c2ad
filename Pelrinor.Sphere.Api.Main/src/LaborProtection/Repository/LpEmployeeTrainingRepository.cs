/*
 * Marked with the SphereService attribute, this repository receives a database context and a typed
 * logger through its constructor and keeps them in read-only fields.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

[SphereService]
public class LpEmployeeTrainingRepository
{
	private readonly sphereContext _sphereContext;
	private readonly ILogger<LpEmployeeTrainingRepository> _logger;
	public LpEmployeeTrainingRepository(sphereContext sphereContext, ILogger<LpEmployeeTrainingRepository> logger)
	{
		_sphereContext = sphereContext;
		_logger = logger;
	}
}
