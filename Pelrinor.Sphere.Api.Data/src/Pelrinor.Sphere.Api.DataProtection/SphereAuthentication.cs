using System.Text;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Pelrinor.Sphere.Api.Data.Context;

namespace Pelrinor.Sphere.Api.DataProtection;

/// <summary>
/// Sign-in shared by the Sphere programs: one key ring, so the sign-in cookie that one of them
/// (or the sign-in service) protects is read by all, and bearer tokens of the issuer.
/// </summary>
public static class SphereAuthenticationExtensions
{
    private const string SphereScheme = "Sphere";

    /// <summary>
    /// The key ring of every Sphere program: kept in AuditDB (sphere_auditContext) when
    /// <paramref name="saveKeysToDb"/>, else in the machine's default key folder.
    /// </summary>
    public static IServiceCollection AddSphereDataProtection(this IServiceCollection services, bool saveKeysToDb)
    {
        var builder = services.AddDataProtection().SetApplicationName("Pelrinor.Sphere");
        if (saveKeysToDb)
            builder.PersistKeysToDbContext<sphere_auditContext>();
        return services;
    }

    /// <summary>
    /// A request signs in with a bearer token when it has one, else with the "Sphere" cookie of
    /// the domain <paramref name="webDomain"/>. Tokens are those that OpenApiSecurityService issues:
    /// from <paramref name="issuer"/>, HMAC-SHA256 signed with the key it derives from the issuer.
    /// Without either, [Authorize] answers 401 (403 for a missing role) instead of redirecting.
    /// </summary>
    public static IServiceCollection AddSphereAuthentication(this IServiceCollection services, string webDomain,
        string issuer)
    {
        services.AddAuthentication(SphereScheme)
            .AddPolicyScheme(SphereScheme, null, options => options.ForwardDefaultSelector = context =>
                context.Request.Headers.Authorization.ToString().StartsWith("Bearer ")
                    ? JwtBearerDefaults.AuthenticationScheme
                    : CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.Cookie.Name = SphereScheme;
                options.Cookie.Domain = webDomain;
                options.Events.OnRedirectToLogin = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return Task.CompletedTask;
                };
            })
            .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = issuer,
                ValidateAudience = false,
                RequireExpirationTime = false,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(issuer + ".Symetric.Security.Key"))
            });
        return services;
    }
}
