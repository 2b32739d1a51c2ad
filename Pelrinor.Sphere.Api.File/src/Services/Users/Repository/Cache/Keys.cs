/*
 * Builds the distributed-cache key strings for users, by uid and by lowercased, trimmed login.
 */
namespace Pelrinor.Sphere.Api.File.Services.Users.Repository.Cache;

public static class Keys
{
    public static string UserByUid(Guid userUid) => $"user:{userUid}";
    public static string UserUidByLogin(string? userLogin) => "user:" + userLogin?.ToLower().Trim() + ":uid";
}
