/*
 * Looks users up by uid or by login through UsersRepository, returning null without a query when
 * the uid is empty or the login is null or empty.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.Services.Users.Repository;

namespace Pelrinor.Sphere.Api.File.Services.Users;

public class UsersService
{
    private readonly UsersRepository _repository;

    public UsersService(UsersRepository repository)
    {
        _repository = repository;
    }

    public async Task<SecUser> GetUser(Guid userUid, CancellationToken ct = default)
    {
        if (userUid == Guid.Empty)
            return null;

        var user = await _repository.GetUser(userUid, ct);
        return user;
    }

    public async Task<SecUser> GetUser(string userLogin, CancellationToken ct = default)
    {
        // Only null and empty logins are caught here; a whitespace-only login still reaches the
        // repository.
        if (string.IsNullOrEmpty(userLogin))
            return null;

        var user = await _repository.GetUser(userLogin, ct);
        return user;
    }
}
