/*
 * Gathers the role identifiers held by a set of users into one deduplicated sequence, querying the
 * roles service once per user in turn.
 */
namespace Pelrinor.Sphere.Api.Main.Services.Roles;

public static class RolesExt
{
    public static async Task<IEnumerable<Guid>> GetRolesForUsers(this RolesService rolesService, IEnumerable<Guid> usersUids, CancellationToken ct = default)
    {
        var roles = new List<Guid>();

        foreach (var uid in usersUids)
        {
            // A user whose lookup returns null is skipped and adds no roles.
            if (await rolesService.GetRolesForUser(uid, ct) is { } roleGuids)
                roles.AddRange(roleGuids.Select(x => x.Uid));
        }

        // Distinct is deferred, so duplicates are dropped only when the caller enumerates the
        // result.
        return roles.Distinct();
    }
}
