using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MainProgram = Pelrinor.Sphere.Api.Main.Program;
using MainStartup = Pelrinor.Sphere.Api.Main.Startup;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The Main API as its own Program and Startup build it, over the local SphereDB and AuditDB.
/// </summary>
public class MainApiFactory : WebApplicationFactory<MainStartup>
{
    protected override IHostBuilder CreateHostBuilder() =>
        MainProgram.CreateHostBuilder(Array.Empty<string>(), Environments.Production);

    /// <summary>
    /// Runs <paramref name="call"/> on a service of a new request scope, as a request would.
    /// </summary>
    public async Task<TResult> InScope<TService, TResult>(Func<TService, Task<TResult>> call)
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }
}
