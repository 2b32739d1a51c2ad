using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Pelrinor.Sphere.Tests;

/// <summary>
/// Signs a user in as the sign-in service does (see stubs/SignIn): the Sphere cookie, protected
/// with the program's own data-protection key ring.
/// </summary>
public static class SphereSignIn
{
    /// <summary>
    /// A client of the program's test server that sends the sign-in cookie of <paramref name="login"/>.
    /// </summary>
    public static HttpClient CreateClient<TEntryPoint>(WebApplicationFactory<TEntryPoint> factory, string login)
        where TEntryPoint : class
    {
        var scheme = CookieAuthenticationDefaults.AuthenticationScheme;
        var options = factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(scheme);
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, login) }, scheme));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("Cookie",
            $"{options.Cookie.Name}={options.TicketDataFormat.Protect(new AuthenticationTicket(principal, scheme))}");
        return client;
    }
}
