using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits.Repository;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.OrgUnits;

/// <summary>
///     Методы сервиса подразделений
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class OrgUnitsService
{
	private readonly OrgUnitsRepository _repository;
	private readonly ILogger<OrgUnitsService> _logger;

	/// <param name="repository"></param>
	/// <param name="logger"></param>
	public OrgUnitsService(OrgUnitsRepository repository, ILogger<OrgUnitsService> logger)
	{
		_repository = repository;
		_logger = logger;
	}


	/// <summary>
	///     Получить все подразделения
	/// </summary>
	/// <returns></returns>
	public async Task<IEnumerable<OrgUnit>> GetAllOrgUnits(CancellationToken ct = default)
	{
		// No input to check; the repository result is returned as is.
		var data = await _repository.GetAllOrgUnits(ct);

		return data;
	}

	/// <summary>
	///     Получить все подразделения с параметрами отложенной загрузки
	/// </summary>
	/// <returns>Подразделения</returns>
	public async Task<IEnumerable<OrgUnit>> GetAllOrgUnitsLazy(LazyLoadArgs? args, CancellationToken ct = default)
	{
		// A null args object returns null without logging, unlike the other guarded methods, which
		// log before returning.
		if (args is null)
			return null;

		var data = await _repository.GetAllOrgUnitsLazy(args, ct);

		return data;
	}

	/// <summary>
	///     Получить подразделения по фильтру
	/// </summary>
	public async Task<IEnumerable<OrgUnit>> GetOrgUnits(OrgUnitFilterArgs filterArgs, CancellationToken ct = default)
	{
		// A null filter is logged and returns null rather than an empty sequence, so callers that
		// enumerate the result must check for null first.
		if (filterArgs is null)
		{
			_logger.LogInformation("Не указаны аргументы для фильтра");
			return null;
		}

		var result = await _repository.GetOrgUnits(filterArgs, ct);

		return result;
	}

	/// <summary>
	///     Получить подразделение
	/// </summary>
	/// <param name="orgUnitUid">Guid выбранного подразделения</param>
	/// <param name="ct">Токен отмены</param>
	/// <returns>Подразделение с указанным Guid</returns>
	public async Task<OrgUnit> GetOrgUnit(Guid orgUnitUid, CancellationToken ct = default)
	{
		// Guid.Empty is treated as "no unit specified": the call is logged as a warning and null
		// is returned instead of querying the repository, so callers must handle a null result as
		// well as a missing unit.
		if (orgUnitUid == Guid.Empty)
		{
			_logger.LogWarning("Попытка получения подразделения без указания Guid подразделения");
			return null;
		}

		var result = await _repository.GetOrgUnit(orgUnitUid, ct);

		return result;
	}

	/// <summary>
	///     Добавить подразделение
	/// </summary>
	/// <param name="orgUnit">Добавляемое подразделение</param>
	/// <param name="ct">Токен отмены</param>
	public async Task<OrgUnit> AddOrgUnit(OrgUnit orgUnit, CancellationToken ct = default)
	{
		// A null unit is logged and yields null; any other unit is passed to the repository as
		// given, with no check of its fields.
		if (orgUnit is null)
		{
			_logger.LogInformation("Попытка добавления несуществующего подразделения");
			return null;
		}
		else
		{
			var added = await _repository.AddOrgUnit(orgUnit, ct);
			return added;
		}
	}

	/// <summary>
	///     Обновить подразделение
	/// </summary>
	/// <param name="orgUnit">Обновляемое подразделение</param>
	/// <param name="ct">Токен отмены</param>
	public async Task<OrgUnit> UpdateOrgUnit(OrgUnit orgUnit, CancellationToken ct = default)
	{
		// Same guard as AddOrgUnit: a null unit yields null and a log entry, and the repository
		// result is returned unchanged.
		if (orgUnit is null)
		{
			_logger.LogInformation("Попытка обновления несуществующего подразделения");
			return null;
		}
		else
		{
			var added = await _repository.UpdateOrgUnit(orgUnit, ct);
			return added;
		}
	}

	/// <summary>
	///     Удалить подразделение
	/// </summary>
	/// <param name="orgUnitId">Id удаляемого подразделения</param>
	/// <param name="ct">Токен отмены</param>
	public async Task<bool> RemoveOrgUnit(int orgUnitId, CancellationToken ct = default)
	{
		// The id is not checked, so zero or negative values go straight to the repository, and the
		// bool result is whatever it reports.
		var result = await _repository.RemoveOrgUnit(orgUnitId, ct);

		return result;
	}

	/// <summary>
	///     Переместить подразделение в существующую категорию
	/// </summary>
	/// <param name="orgUnitUid">UID перемещаемого подразделения</param>
	/// <param name="catUid">UID целевой категории (откуда убирается</param>
	/// <param name="ct">Токен отмены</param>
	public async Task<bool> MoveOrgUnitToCat(Guid orgUnitUid, Guid? catUid, CancellationToken ct = default)
	{
		// Only the unit Guid is checked here; catUid is nullable and is passed on unchecked, so a
		// null or empty category reaches the repository as given. The log text speaks of the
		// category, but the condition tests the unit Guid.
		if (orgUnitUid == Guid.Empty)
		{
			_logger.LogInformation("Попытка перемещения подразделения в категорию без указания Guid категории");
			return false;
		}

		var result = await _repository.MoveOrgUnitToCat(orgUnitUid, catUid, ct);

		return result;
	}

	/// <summary>
	///     Получить подразделения для пользователя
	/// </summary>
	/// <param name="userUid">Пользователь, для которого назначены подразделения</param>
	/// <returns>Коллекция подразделений для пользователя</returns>
	public async Task<IEnumerable<OrgUnit>> GetOrgUnitsForUser(Guid userUid, CancellationToken ct= default)
	{
		// An empty user Guid means "no user specified": the call is logged and returns null, and
		// the repository is not queried.
		if (userUid == Guid.Empty)
		{
			_logger.LogInformation("Попытка получения подразделений для пользователя без указания Guid пользователя");
			return null;
		}

		var result = await _repository.GetOrgUnitsForUser(userUid, ct);

		return result;
	}

	/// <summary>
	///     Получить подразделения для пользователя
	/// </summary>
	/// <param name="userUid">Пользователь, для которого назначены подразделения</param>
	/// <returns>Коллекция подразделений для пользователя с вычисленным номинатором объектов</returns>
	public async Task<IEnumerable<OrgUnit>> GetOrgUnitsForUserWithNumerator(Guid userUid, CancellationToken ct = default)
	{
		// Same empty-Guid guard as GetOrgUnitsForUser; null is returned instead of the
		// numerator-enriched collection.
		if (userUid == Guid.Empty)
		{
			_logger.LogInformation("Попытка получения подразделений для пользователя без указания Guid пользователя");
			return null;
		}

		var result = await _repository.GetOrgUnitsForUserWithNumerator(userUid, ct);

		return result;
	}

	/// <summary>
	///     Получить подразделения верхнего уровня для пользователя
	/// </summary>
	/// <param name="userUid">Пользователь, для которого назначены подразделения</param>
	/// <returns>Коллекция подразделений верхнего уровня для пользователя</returns>
	public async Task<IEnumerable<OrgUnit>> GetTopOrgUnitsForUser(Guid userUid, CancellationToken ct = default)
	{
		// An empty user Guid is logged and returns null before the top-level query runs.
		if (userUid == Guid.Empty)
		{
			_logger.LogInformation("Попытка получения подразделений верхнего уровня для пользователя без указания Guid пользователя");
			return null;
		}

		var result = await _repository.GetTopOrgUnitsForUser(userUid, ct);

		return result;
	}


	/// <summary>
	///     Получить подразделения верхнего уровня для пользователя с вычисленным номинатором объектов
	/// </summary>
	/// <param name="userUid">Пользователь, для которого назначены подразделения</param>
	/// <returns>Коллекция подразделений верхнего уровня для пользователя с вычисленным номинатором объектов</returns>
	public async Task<IEnumerable<OrgUnit>> GetTopOrgUnitsForUserWithNumerator(Guid userUid, CancellationToken ct = default)
	{
		// Same guard as GetTopOrgUnitsForUser, applied before the numerator variant of the query.
		if (userUid == Guid.Empty)
		{
			_logger.LogInformation("Попытка получения подразделений верхнего уровня для пользователя без указания Guid пользователя");
			return null;
		}

		var result = await _repository.GetTopOrgUnitsForUserWithNumerator(userUid, ct);

		return result;
	}


	/// <summary>
	///     Добавить пользователя в подразделение с атрибутом авторизации "Редактор данных подразделения"
	/// </summary>
	/// <param name="userUid">Пользователь, для которого назначаем подразделение</param>
	/// <param name="orgUnitUid">Подразделение, для которого назначаем пользователя</param>
	/// <param name="ct">Токен отмены</param>
	public async Task<bool> AddUserToOrgUnit(Guid userUid, Guid orgUnitUid, CancellationToken ct = default)
	{
		// Both Guids are required; if either is Guid.Empty the call returns false without touching
		// the repository, so false means either invalid input or a repository-level failure. The
		// log message includes both values so the empty one can be identified.
		if (userUid == Guid.Empty || orgUnitUid == Guid.Empty)
		{
			_logger.LogInformation($"Попытка добавления пользователя в подразделение без указания Guid пользователя ({userUid}) или подразделения ({orgUnitUid})");
			return false;
		}

		var result = await _repository.AddUserToOrgUnit(userUid, orgUnitUid, ct);

		return result;
	}

	/// <summary>
	///     Убрать доступ пользователя с подразделением
	/// </summary>
	/// <param name="userUid">Пользователь, для которого удаляем доступ</param>
	/// <param name="orgUnitUid">Подразделение, к которому удаляем доступ</param>
	/// <param name="ct">Токен отмены</param>
	public async Task<bool> RemoveUserFromOrgUnit(Guid userUid, Guid orgUnitUid, CancellationToken ct = default)
	{
		// Same rule as AddUserToOrgUnit: either Guid being empty yields false with a log entry and
		// no repository call.
		if (userUid == Guid.Empty || orgUnitUid == Guid.Empty)
		{
			_logger.LogInformation($"Попытка удаления пользователя из подразделения без указания Guid пользователя ({userUid}) или подразделения ({orgUnitUid})");
			return false;
		}

		var result = await _repository.RemoveUserFromOrgUnit(userUid, orgUnitUid, ct);

		return result;
	}

	/// <summary>
	///     Уровень ролей, держатели которых ведут документы области: администраторы области
	/// </summary>
	public Task<SecRoleLevel> GetOrgRoleLevelForDocs() => Task.FromResult(SecRoleLevel.MiddleAdmin);
}
