using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Data.Context;

/// <summary>
/// Relationships of the model, read from the names the entities give them: a reference navigation
/// "ContractorU" is held by the column "ContractorUid", "Event" by "EventId", "IdNavigation" by
/// "Id"; a column ending in "Uid" points at the principal's "Uid", any other at its key. The
/// inverse collection is named "{Dependent}{Navigation}", "{Dependent}" or "Inverse{Navigation}".
/// A navigation whose column or inverse can't be found this way is left out of the model.
/// </summary>
public partial class sphereContext
{
    /// <summary>
    /// The code writes local DateTime values (DateTime.Now): they are stored as "timestamp
    /// without time zone", as Npgsql did before version 6.
    /// </summary>
    static sphereContext()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    private static void ConfigureRelations(ModelBuilder modelBuilder)
    {
        var entityTypes = typeof(sphereContext).GetProperties()
            .Where(x => x.PropertyType.IsGenericType && x.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(x => x.PropertyType.GetGenericArguments()[0]).ToHashSet();
        var inverses = new HashSet<(Type, string)>();
        var unclaimed = new List<(Type, string)>();

        // Lists of view rows and other classes that have no set of their own are not navigations
        foreach (var type in entityTypes)
        {
            foreach (var property in type.GetProperties().Where(x => x.PropertyType != typeof(string) && x.PropertyType != typeof(byte[])))
            {
                var element = property.PropertyType.IsArray ? property.PropertyType.GetElementType()!
                    : property.PropertyType.IsGenericType && property.PropertyType.GetGenericArguments().Length == 1
                              && typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType)
                    ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
                if (element.IsClass && element != typeof(string) && !entityTypes.Contains(element) || element.IsGenericType && element.GetGenericArguments().Length > 1)
                    modelBuilder.Entity(type).Ignore(property.Name);
            }
        }

        foreach (var type in entityTypes)
        {
            foreach (var navigation in type.GetProperties().Where(x => entityTypes.Contains(x.PropertyType)))
            {
                var principal = navigation.PropertyType;
                var foreignKey = new[] { navigation.Name + "id", navigation.Name + "Id", navigation.Name + "Uid", navigation.Name.Replace("Navigation", "") }
                    .Select(x => type.GetProperty(x))
                    .FirstOrDefault(x => x != null && x != navigation);
                string principalKey = foreignKey?.Name.EndsWith("Uid") == true ? "Uid" : "Id";
                var key = principal.GetProperty(principalKey);
                if (foreignKey == null || key == null)
                {
                    unclaimed.Add((type, navigation.Name));
                    continue;
                }
                // A Guid column named without "Uid" still points at the principal's Uid
                if (principalKey == "Id" && key.PropertyType != foreignKey.PropertyType && key.PropertyType != Nullable.GetUnderlyingType(foreignKey.PropertyType))
                    principalKey = "Uid";

                var inverse = new[] { type.Name + navigation.Name, type.Name, type.Name + "s", "Inverse" + navigation.Name }
                    .Select(x => principal.GetProperty(x))
                    .FirstOrDefault(x => x != null && !inverses.Contains((principal, x.Name))
                                         && (x.PropertyType == type || typeof(IEnumerable<>).MakeGenericType(type).IsAssignableFrom(x.PropertyType)));
                if (inverse != null)
                    inverses.Add((principal, inverse.Name));

                if (inverse?.PropertyType == type || foreignKey.Name is "Id" or "Uid")
                {
                    modelBuilder.Entity(type).HasOne(principal, navigation.Name).WithOne(inverse?.PropertyType == type ? inverse.Name : null)
                        .HasForeignKey(type, foreignKey.Name).HasPrincipalKey(principal, principalKey);
                }
                else
                {
                    modelBuilder.Entity(type).HasOne(principal, navigation.Name).WithMany(inverse?.Name)
                        .HasForeignKey(foreignKey.Name).HasPrincipalKey(principalKey);
                }
            }
        }

        foreach (var (type, name) in unclaimed.Where(x => !inverses.Contains(x)))
            modelBuilder.Entity(type).Ignore(name);

        // Collections that no reference navigation claimed
        foreach (var type in entityTypes)
        {
            foreach (var collection in type.GetProperties().Where(x => x.PropertyType.IsGenericType
                         && x.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>)
                         && entityTypes.Contains(x.PropertyType.GetGenericArguments()[0])
                         && !inverses.Contains((type, x.Name))))
            {
                modelBuilder.Entity(type).Ignore(collection.Name);
            }
        }
    }
}
