/*
 * Configures services and the HTTP pipeline for the host built in Program. ConfigureServices sets
 * JSON options and registers two pooled PostgreSQL contexts, data protection, a Redis or in-memory
 * distributed cache, a CORS policy, the ServiceReg groups and a named HTTP client for the
 * converting server. Configure then orders forwarded headers, routing, CORS, authentication and
 * authorization before mapping controllers and a health endpoint.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.File.Services;
using Pelrinor.Sphere.Api.File.Services.File;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Pelrinor.Sphere.Api.File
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
                // Null properties are left out of responses, read-only properties are skipped, and
                // incoming property names match regardless of case.
                opt.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
                opt.JsonSerializerOptions.IgnoreReadOnlyProperties = true;
                opt.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            });
            services.AddHealthChecks();

            services.AddDbContextPool<sphereContext>(
                opt =>
                {
                    // Switches Npgsql to its legacy DateTime and timestamp handling; AppContext
                    // switches are process-wide, so setting it in both callbacks has the same
                    // effect as setting it once.
                    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                    opt.UseNpgsql(Configuration.GetConnectionString("SphereDB"));
                }, Configuration.GetValue<int>("EFPoolSize"));
            services.AddDbContextPool<sphere_auditContext>(
                opt =>
                {
                    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                    opt.UseNpgsql(Configuration.GetConnectionString("AuditDB"));
                }, Configuration.GetValue<int>("EFPoolSize"));

            services.AddSphereDataProtection(
                Configuration.GetSection("ProtectedData").GetValue<bool>("SaveKeysToDB"));

            string redisConnString = Configuration.GetConnectionString("RedisDB");
            // With no RedisDB connection string the cache lives in process memory, so cached data
            // is not shared between instances and is lost on restart.
            if (string.IsNullOrEmpty(redisConnString))
                services.AddDistributedMemoryCache();
            else
                services.AddStackExchangeRedisCache(opt => { opt.Configuration = redisConnString; });

            services.AddCors(options =>
            {
                // Origins come from the ProtectedData:CorsOrigins children; because credentials
                // are allowed, origins must be listed instead of allowing any origin.
                options.AddPolicy("CorsPolicy",
                    builder => builder.AllowAnyMethod().AllowAnyHeader()
                        .AllowCredentials()
                        .WithOrigins(Configuration.GetSection("ProtectedData:CorsOrigins").GetChildren()
                            .Select(x => x.Value)
                            .ToArray())
                );
            });

            services.AddUsersServices();
            services.AddFileServices(Configuration);
            services.AddIdentityServices(Configuration);
            services.AddConvertingServices();
            
            // Base address comes from the ConvertingServer connection string and requests time out
            // after 30 seconds; a missing value makes the Uri constructor throw when the client is
            // created.
            services.AddHttpClient("ConvertingServer", opt =>
            {
                opt.BaseAddress = new Uri(Configuration.GetConnectionString("ConvertingServer"));
                opt.Timeout = TimeSpan.FromSeconds(30);
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                // Resolves FileService at startup only in Development.
                app.InitServices();
            }

            // Forwarded headers go first so the client IP and scheme sent by a proxy are applied
            // before routing and authentication see the request.
            app.UseForwardedHeaders(new() { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto });

            app.UseRouting();

            // CORS sits between routing and endpoints and before authentication, so preflight
            // requests are answered without credentials.
            app.UseCors("CorsPolicy");

            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // Degraded still reports 200, so only Unhealthy makes /health return 503.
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
