using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.ModelsAudit;

namespace Pelrinor.Sphere.Api.Data.Context;

/// <summary>
/// The audit database (AuditDB): changes of objects, activity of users and on documents, and the
/// key ring of AddSphereDataProtection when its keys are saved to the database.
/// </summary>
public class sphere_auditContext : DbContext, IDataProtectionKeyContext
{
    /// <summary>
    /// Local DateTime values are stored as "timestamp without time zone", as in sphereContext.
    /// </summary>
    static sphere_auditContext()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public sphere_auditContext(DbContextOptions<sphere_auditContext> options)
        : base(options)
    {
    }

    public virtual DbSet<AppObjectChange> AppObjectChange { get; set; }

    public virtual DbSet<DocActivity> DocActivity { get; set; }

    public virtual DbSet<MonActivity> MonActivity { get; set; }

    public virtual DbSet<DataProtectionKey> DataProtectionKeys { get; set; }
}
