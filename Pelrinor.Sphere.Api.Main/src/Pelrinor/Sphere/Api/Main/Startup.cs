/*
 * Registers the API's services and builds its HTTP request pipeline from configuration.
 * ConfigureServices sets up controllers and their JSON rules, two pooled PostgreSQL contexts, data
 * protection, a distributed cache, CORS, authentication, the application services, the background
 * queue for 1C actions, messaging and three named HTTP clients. Configure then orders the
 * middleware: forwarded headers, routing, CORS, the token check, authentication, authorization and
 * finally the health and controller endpoints.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Pelrinor.Sphere.Api.ActionsQueue;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.Main.Extensions.Middleware;
using Pelrinor.Sphere.Api.Main.Services;
using Pelrinor.Sphere.Api.Main.Services.OneS;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddJsonOptions(opt =>
            {
                // Null properties are left out of responses, read-only properties are not
                // serialized, and incoming property names match regardless of case.
                opt.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
                opt.JsonSerializerOptions.IgnoreReadOnlyProperties = true;
                opt.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            });
            services.AddHealthChecks();

            // Both contexts switch Npgsql to its legacy timestamps themselves (their static constructors).
            services.AddDbContextPool<sphereContext>(
                opt => opt.UseNpgsql(Configuration.GetConnectionString("SphereDB")), Configuration.GetValue<int>("EFPoolSize"));
            // Both pools take their size from the same EFPoolSize setting; a missing key reads as
            // 0 through GetValue<int>.
            services.AddDbContextPool<sphere_auditContext>(
                opt => opt.UseNpgsql(Configuration.GetConnectionString("AuditDB")), Configuration.GetValue<int>("EFPoolSize"));

            services.AddSphereDataProtection(
                Configuration.GetSection("ProtectedData").GetValue<bool>("SaveKeysToDB"));

            string redisConnString = Configuration.GetConnectionString("RedisDB");
            // A missing or empty Redis connection string falls back to an in-process memory cache,
            // so cached entries are then not shared between instances.
            if (string.IsNullOrEmpty(redisConnString))
                services.AddDistributedMemoryCache();
            else
                services.AddStackExchangeRedisCache(opt => { opt.Configuration = redisConnString; });

            services.AddCors(options =>
            {
                // ASP.NET Core does not allow credentials together with any origin, so the origins
                // are listed explicitly from the children of ProtectedData:CorsOrigins.
                options.AddPolicy("CorsPolicy",
                    builder => builder.AllowAnyMethod().AllowAnyHeader()
                        .AllowCredentials()
                        .WithOrigins(Configuration.GetSection("ProtectedData:CorsOrigins").GetChildren()
                            .Select(x => x.Value)
                            .ToArray())
                );
            });

            string issuer = Configuration.GetSection("ProtectedData").GetValue<string>("Issuer");
            // Startup stops here when the issuer is missing or empty, before authentication is
            // registered.
            if (string.IsNullOrEmpty(issuer)) throw new NullReferenceException("Issuer");
            services.AddSphereAuthentication(Configuration.GetValue<string>("ProtectedData:WebDomain"), issuer);

            services.AddHttpContextAccessor();
            services.AddSphereServices();
            // 1C actions are handled one by one in the background, as OneSActionsService queues them.
            services.AddActionsQueue<OneSAction, OneSSyncService>();
            services.AddOptionsServices(Configuration);
            services.AddRabbitMqServices(Configuration);

            // FilesService hands the caller's sign-in on to the File API.
            services.AddHttpContextAccessor();
            // The base Uri is built when a client is first created, not at startup, so a missing
            // connection string fails on first use.
            services.AddHttpClient("FileServer", opt =>
            {
                opt.BaseAddress = new Uri(Configuration.GetConnectionString("FileServer"));
            });
            services.AddHttpClient("ConvertingServer", opt =>
            {
                opt.BaseAddress = new Uri(Configuration.GetConnectionString("ConvertingServer"));
                // Only this client gets a 30 second timeout; the other two keep the HttpClient
                // default of 100 seconds.
                opt.Timeout = TimeSpan.FromSeconds(30);
            });
            services.AddHttpClient("CryptoServer", opt =>
            {
                opt.BaseAddress = new Uri(Configuration.GetConnectionString("CryptoServer"));
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Runs first so the client address and scheme sent by a proxy are applied before any
            // later middleware reads them.
            app.UseForwardedHeaders(new() { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto });

            app.UseRouting();

            // CORS sits after routing and before the token check, so preflight requests get their
            // CORS headers before any token is examined.
            app.UseCors("CorsPolicy");

            // A bearer token that OpenApiService does not accept ends the request with 401 before
            // authentication reads it.
            app.UseMiddleware<TokenVerifyMiddleware>();

            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // Degraded still answers 200, so only an Unhealthy result returns 503.
                endpoints.MapHealthChecks("/health", new()
                {
                    ResultStatusCodes =
                    {
                        [Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Healthy] =
                            StatusCodes.Status200OK,
                        [Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Degraded] =
                            StatusCodes.Status200OK,
                        [Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Unhealthy] =
                            StatusCodes.Status503ServiceUnavailable,
                    }
                });
                endpoints.MapControllers();
            });
        }
    }
}
