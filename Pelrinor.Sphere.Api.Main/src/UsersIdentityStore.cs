/*
 * Adapts ASP.NET Core Identity's user store and login store contracts to UsersService, with
 * SecUser.Uid as the Identity user id and Login as the user name. Lookups, create, update and
 * delete go to the service, and a null or false result becomes IdentityResult.Failed. The
 * login-list, external-login, user-name and normalized-name members throw when called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Identity;

namespace Pelrinor.Sphere.Api.Main.Services
{
    public class UsersIdentityStore : IUserStore<SecUser>, IUserLoginStore<SecUser>
    {
        private readonly UsersService _usersRepository;

        public UsersIdentityStore(UsersService usersRepository)
        {
            _usersRepository = usersRepository;
        }

        public async Task<SecUser> FindByIdAsync(string userId, CancellationToken cancellationToken)
        {
            // The parse result is not checked. If parsing fails, userUid keeps default(Guid) and
            // that value is passed to the lookup.
            Guid.TryParse(userId, out var userUid);
            return await _usersRepository.GetUser(userUid);
        }

        public async Task<SecUser> FindByLoginAsync(string loginProvider, string providerKey, CancellationToken cancellationToken)
        {
            // loginProvider is ignored and providerKey is treated as the login. A missing or
            // inactive user yields null, which Identity reads as not found.
            var user = await _usersRepository.GetUser(providerKey);
            return user?.IsActive == true ? user : null;
        }

        public Task<SecUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
        {
            throw new NotImplementedException(MethodBase.GetCurrentMethod().Name);
        }

        public Task<string> GetUserIdAsync(SecUser user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.Uid.ToString());
        }

        public Task<string> GetUserNameAsync(SecUser user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.Login);
        }

        public Task<IList<UserLoginInfo>> GetLoginsAsync(SecUser user, CancellationToken cancellationToken)
        {
            throw new NotImplementedException(MethodBase.GetCurrentMethod().Name);
        }

        public async Task<IdentityResult> CreateAsync(SecUser user, CancellationToken cancellationToken)
        {
            // CreateDate is stamped with local server time before the insert. A null result from
            // AddUser becomes Failed with no error descriptions.
            user.CreateDate = DateTime.Now;
            user = await _usersRepository.AddUser(user);
            return user != null ? IdentityResult.Success : IdentityResult.Failed();
        }

        public Task AddLoginAsync(SecUser user, UserLoginInfo login, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(MethodBase.GetCurrentMethod().Name);
        }

        public async Task<IdentityResult> UpdateAsync(SecUser user, CancellationToken cancellationToken)
        {
            // Success depends only on UpdateUser returning a non-null user.
            user = await _usersRepository.UpdateUser(user);
            return user != null ? IdentityResult.Success : IdentityResult.Failed();
        }

        public async Task<IdentityResult> DeleteAsync(SecUser user, CancellationToken cancellationToken)
        {
            // The removal is keyed by Uid alone, and its boolean result maps straight to Success
            // or Failed.
            var result = await _usersRepository.RemoveUser(user.Uid);
            return result ? IdentityResult.Success : IdentityResult.Failed();
        }

        public Task RemoveLoginAsync(SecUser user, string loginProvider, string providerKey, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(MethodBase.GetCurrentMethod().Name);
        }

        public Task<string> GetNormalizedUserNameAsync(SecUser user, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(MethodBase.GetCurrentMethod().Name);
        }

        public Task SetNormalizedUserNameAsync(SecUser user, string normalizedName, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(MethodBase.GetCurrentMethod().Name);
        }

        public Task SetUserNameAsync(SecUser user, string userName, CancellationToken cancellationToken)
        {
            throw new NotSupportedException(MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Nothing is released here, because the UsersService is supplied from outside and this
        /// store does not own it.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
