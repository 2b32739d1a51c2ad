/*
 * Extension methods that register the file API's services in the container by area, plus one that
 * resolves FileService once at startup. Every service here is registered as scoped, so each
 * request gets its own instance. The file and identity groups read their settings from
 * configuration. Startup calls the Add methods in ConfigureServices and calls InitServices only in
 * Development.
 */
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.File.Services.CDA;
using Pelrinor.Sphere.Api.File.Services.CDA.Repository;
using Pelrinor.Sphere.Api.File.Services.Converting;
using Pelrinor.Sphere.Api.File.Services.File;
using Pelrinor.Sphere.Api.File.Services.File.FileController;
using Pelrinor.Sphere.Api.File.Services.File.Repository;
using Pelrinor.Sphere.Api.File.Services.File.Repository.Cache;
using Pelrinor.Sphere.Api.File.Services.Users;
using Pelrinor.Sphere.Api.File.Services.Users.Repository;
using Pelrinor.Sphere.Api.File.Services.Users.Repository.Cache;

namespace Pelrinor.Sphere.Api.File.Services;

public static class ServiceReg
{
    public static IServiceCollection AddUsersServices(this IServiceCollection services)
    {
        services.AddScoped<UsersCache>();
        services.AddScoped<UsersRepository>();
        services.AddScoped<UsersService>();

        return services;
    }

    public static IServiceCollection AddFileServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds the section to IOptions<FileServiceOptions>; a missing section leaves every
        // property at its default instead of failing.
        services.Configure<FileServiceOptions>(configuration.GetSection("FileServiceOptions"));
        services.AddScoped<FilesCache>();
        services.AddScoped<FilesRepository>();
        services.AddScoped<FileControllerService>();
        services.AddScoped<FileService>();
        services.AddScoped<CDARepository>();
        services.AddScoped<CDAService>();

        return services;
    }

    public static IServiceCollection AddIdentityServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();

        string issuer = configuration.GetSection("ProtectedData").GetValue<string>("Issuer");
        // Throwing during registration stops the app from starting without a ProtectedData:Issuer
        // value; WebDomain gets no such check.
        if (string.IsNullOrEmpty(issuer)) throw new NullReferenceException("Issuer");

        // IISOptions and IISServerOptions get the same settings: Windows authentication keeps that
        // display name but is not applied to requests automatically.
        services.Configure<IISOptions>(iis =>
        {
            iis.AuthenticationDisplayName = "Windows";
            iis.AutomaticAuthentication = false;
        });

        services.Configure<IISServerOptions>(options =>
        {
            options.AuthenticationDisplayName = "Windows";
            options.AutomaticAuthentication = false;
        });

        services.AddSphereAuthentication(configuration.GetValue<string>("ProtectedData:WebDomain"), issuer);

        return services;
    }

    public static IServiceCollection AddConvertingServices(this IServiceCollection services)
    {
        services.AddScoped<ConvertingService>();
        return services;
    }

    public static IApplicationBuilder InitServices(this IApplicationBuilder app)
    {
        // Resolving FileService in a short-lived scope runs its constructor once, so any setup it
        // does happens at startup; the scope is disposed on return.
        using var scope = app.ApplicationServices.CreateScope();
        scope.ServiceProvider.GetService<FileService>();
        return app;
    }
}
