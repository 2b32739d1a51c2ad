// Stand-in for the Sphere sign-in service, which is not part of this project. It signs the given
// login in with the key ring of AddSphereDataProtection, as a program's settings file sets it up,
// and prints the Sphere sign-in cookie as "name=value", for a request's Cookie header.
// Usage, from the repository root: dotnet run --project stubs/SignIn -- LOGIN [SETTINGS_FILE]
// (SETTINGS_FILE defaults to Pelrinor.Sphere.Api.File/filesettings.json).
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.DataProtection;

var config = new ConfigurationBuilder()
    .AddJsonFile(Path.GetFullPath(args.Length > 1 ? args[1] : "Pelrinor.Sphere.Api.File/filesettings.json"))
    .Build();
var services = new ServiceCollection().AddLogging();
services.AddDbContext<sphere_auditContext>(opt => opt.UseNpgsql(config.GetConnectionString("AuditDB")));
services.AddSphereDataProtection(config.GetValue<bool>("ProtectedData:SaveKeysToDB"));
services.AddSphereAuthentication(config["ProtectedData:WebDomain"], config["ProtectedData:Issuer"]);
using var provider = services.BuildServiceProvider();

var scheme = CookieAuthenticationDefaults.AuthenticationScheme;
var options = provider.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(scheme);
var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, args[0]) }, scheme));
Console.WriteLine($"{options.Cookie.Name}={options.TicketDataFormat.Protect(new AuthenticationTicket(principal, scheme))}");
