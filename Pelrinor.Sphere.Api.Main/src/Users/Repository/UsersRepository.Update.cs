/*
 * Updates user rows through _sphereContext and keeps _cache in step with them. The date and domain
 * updates write the changed entity back into the cache, while the profile and password updates
 * detach the entity and evict its cache entry. Partial updates attach an entity and flag only
 * chosen columns as modified. Most failures are logged and reported as false or null rather than
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.RabbitMq;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

/// <summary>
/// Репозиторий работы с пользователями
/// </summary>
public partial class UsersRepository
{
	/// <summary>
	/// Фиксация даты последнего обращения пользователя
	/// </summary>
	/// <param name="userUid">Уникальный идентификатор пользователя</param>
	/// <param name="ct">Токен отмены операции</param>
	public async Task<bool> FixLastConnectionDate(Guid userUid, CancellationToken ct = default)
	{
		try
		{
			// Получаем пользователя из кэша.
			SecUser user = await _cache.GetUser(userUid, ct);
			if (user != null)
			{
				// Аттачим объект в контекст
				_sphereContext.SecUser.Attach(user);

				// Устанавливаем дату обращения
				user.Datecontact = DateTime.Now;
				// Attach leaves the entity Unchanged, so flagging only Datecontact makes
				// SaveChanges write just that one column.
				_sphereContext.Entry(user).Property(x => x.Datecontact).IsModified = true;

				// Сохраняем данные в бд 
				await _sphereContext.SaveChangesAsync(ct);
			}
			else
			{
				// On a cache miss the row is read without tracking, then attached and updated the
				// same way as the cached copy.
				user = await _sphereContext.SecUser.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == userUid, ct);
				if (user != null)
				{
					_sphereContext.SecUser.Attach(user);

					user.Datecontact = DateTime.Now;
					_sphereContext.Entry(user).Property(x => x.Datecontact).IsModified = true;

					await _sphereContext.SaveChangesAsync(ct);
				}
			}

			// Сохраняем пользователя в кэш
			await _cache.UpdateUser(user);

			// Возвращаем результат
			return true;
		}
		catch (Exception ex)
		{
			// Any exception, cancellation included, is logged with the user Uid and turned into
			// false.
			_logger.LogError(ex, $"Ошибка обновления даты входа пользователя {userUid}");
			return false;
		}
	}

	/// <summary>
	/// Обновление профиля пользователя
	/// </summary>
	/// <param name="user">Обновляемый пользователь</param>
	/// <param name="ct">Токен отмены операции</param>
	public async Task<SecUser> UpdateUser(SecUser user, CancellationToken ct = default)
	{
		try
		{
			// Login is normalised, so "  Admin " becomes "admin"; a whitespace-only login trims to
			// "" and becomes null on the next line.
			user.Login = user.Login?.Trim().ToLower();
			if (string.IsNullOrEmpty(user.Login))
				user.Login = null;
			// The row is matched by Id, not Uid, and loaded tracked, so the assignments below are
			// detected by SaveChanges.
			var dbUser = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Id == user.Id, ct);
			if (dbUser != null)
			{
				dbUser.Login = user.Login;
				dbUser.Firstname = user.Firstname;
				dbUser.Middlename = user.Middlename;
				dbUser.Lastname = user.Lastname;
				dbUser.Displaytxt = user.Displaytxt;
				dbUser.IsActive = user.IsActive;
				dbUser.ArmType = user.ArmType;
				dbUser.DomainUid = user.DomainUid;
				dbUser.ExternalUid = user.ExternalUid;
				dbUser.JobRole = user.JobRole;
				dbUser.TabNum = user.TabNum;
				dbUser.UserEmail = user.UserEmail;
				// A non-empty Pin means a new password: the incoming object is hashed, its Pin and
				// Salt are copied, and ChangePassRequired is set.
				if (!string.IsNullOrEmpty(user.Pin))
				{
					user.CreatePwdHash();
					dbUser.Pin = user.Pin;
					dbUser.Salt = user.Salt;
					dbUser.ChangePassRequired = true;
				}
				else
				{
					// Without a new Pin, these three columns are kept out of the UPDATE, so the
					// stored password data stays as it is.
					_sphereContext.Entry(dbUser).Property(x => x.Pin).IsModified = false;
					_sphereContext.Entry(dbUser).Property(x => x.Salt).IsModified = false;
					_sphereContext.Entry(dbUser).Property(x => x.ChangePassRequired).IsModified = false;
				}
				dbUser.Note = user.Note;
				dbUser.DocId = user.DocId;

				await _sphereContext.SaveChangesAsync(ct);

				var dtrack = _sphereContext.Entry(dbUser);
				// Detaching keeps the returned object from being tracked, so a later Attach of
				// another instance with the same key does not conflict.
				dtrack.State = EntityState.Detached;

				// The cache entry is evicted rather than refreshed.
				await _cache.RemoveUser(dbUser.Uid);

				return dbUser;
			}

			// Null means either no row with this Id or an error.
			return null;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка обновления пользователя {user.Uid}");
			return null;
		}
	}

	/// <summary>
	/// Обновление пароля пользователя
	/// </summary>
	/// <param name="userUid">Обновляемый пользователь</param>
	/// <param name="ct">Токен отмены операции</param>
	public async Task<bool> UpdatePassword(Guid userUid, string userPwd, CancellationToken ct = default)
	{
		// The lookup runs outside the try, so its exceptions reach the caller instead of becoming
		// false.
		SecUser user = await GetUser(userUid, ct);
		if (user != null)
		{
			try
			{
				user.Pin = userPwd;
				user.CreatePwdHash();
				user.ChangePassRequired = false;

				_sphereContext.SecUser.Attach(user);

				// Only the password columns are written; the other attached values are not sent.
				_sphereContext.Entry(user).Property(x => x.Pin).IsModified = true;
				_sphereContext.Entry(user).Property(x => x.Salt).IsModified = true;
				_sphereContext.Entry(user).Property(x => x.ChangePassRequired).IsModified = true;

				// Сохраняем данные в бд 
				await _sphereContext.SaveChangesAsync(ct);

				var dtrack = _sphereContext.Entry(user);
				dtrack.State = EntityState.Detached;

				await _cache.RemoveUser(userUid);

				return true;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Ошибка обновления пароля пользователя {userUid}");
				return false;
			}
		}
		else
		{
			return false;
		}
	}

	/// <summary>
	/// Обновление области записи пользователя
	/// </summary>
	/// <param name="userUid">Обновляемый пользователь</param>
	/// <param name="ct">Токен отмены операции</param>
	public async Task<bool> UpdateUserDomainUid(Guid userUid, Guid domainUid, CancellationToken ct = default)
	{
		try
		{
			// The row is loaded tracked, so changing DomainUid is enough for SaveChanges to write
			// it.
			SecUser user = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Uid == userUid, ct);
			if (user != null)
			{
				user.DomainUid = domainUid;

				await _sphereContext.SaveChangesAsync(ct);

				// The cache gets the updated entity, which is left tracked by the context.
				await _cache.UpdateUser(user);

				return true;
			}
			else
			{
				return false;
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка обновления области записи пользователя (пользователь - {userUid}, область - {domainUid})");
			return false;
		}
	}
}
