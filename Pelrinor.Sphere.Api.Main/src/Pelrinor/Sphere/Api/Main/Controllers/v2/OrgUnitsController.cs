using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OrgUnits;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Every action in this class requires an authenticated caller, because the attribute sits on the
/// class. Adding [AllowAnonymous] to a single action would open only that route. Each route is
/// "api/OrgUnits/v2/" followed by the action's own template, for example
/// "api/OrgUnits/v2/GetOrgUnit". Renaming the class changes every URL, because [controller] is
/// filled in from the class name without its "Controller" suffix.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class OrgUnitsController : ControllerBase
{
    /// <summary>
    /// All fourteen actions are one-line pass-throughs to this service, and the controller holds no
    /// logic of its own. Each call hands an unawaited task to ControllersExt.GetResultAsync, which
    /// decides how the result or an exception becomes the HTTP response. So status codes and error
    /// bodies can only be changed there, or in the service, and not per action in this class.
    /// </summary>
    private readonly OrgUnitsService _orgUnitsService;

    /// <summary>
    /// The concrete OrgUnitsService type is injected rather than an interface. The DI container
    /// must therefore register OrgUnitsService itself, or the controller cannot be constructed and
    /// every route in this class fails.
    /// </summary>
    public OrgUnitsController(OrgUnitsService orgUnitsService)
    {
        _orgUnitsService = orgUnitsService;
    }

    #region Операция получения всех подразделений

    /// <summary>
    /// Операция получения всех подразделений
    /// </summary>
    /// <remarks>
    /// Метод реализует получение коллекции всех доступных подразделений.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Коллекция всех доступных подразделений</returns>
    [HttpGet("GetAllOrgUnits")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetAllOrgUnits(
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetAllOrgUnits(ct));

    #endregion Операция получения всех подразделений

    #region Операция получения подразделений с ленивой загрузкой

    /// <summary>
    /// Операция получения подразделений с ленивой загрузкой
    /// </summary>
    /// <remarks>
    /// Метод реализует получение коллекции подразделений с ленивой загрузкой.
    /// Ленивая загрузка осуществляется с учётом <see cref="LazyLoadArgs.Offset"/> (число элементов в коллекции для пропуска) и <see cref="LazyLoadArgs.Limit"/> (максимальная длина возвращаемой подколлекции).
    /// Дополнительно можно осуществлять поиск для ленивой загрузки с учётом <see cref="LazyLoadArgs.Search"/>.
    /// В <see cref="LazyLoadArgs"/> можно указать агрументы для сортировки коллекции. В случае, если <see cref="LazyLoadArgs.SortingArgs"/> будет <see langword="null" />, по умолчанию будет использоваться сортировка <see cref="OrgUnit.Id"/> по возрасиванию.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="args">Аргументы для ленивой загрузки</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Подколлекция подразделений с ленивой загрузкой</returns>
    [HttpPost("GetAllOrgUnitsLazy")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetAllOrgUnitsLazy(
        [FromBody] LazyLoadArgs args,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetAllOrgUnitsLazy(args, ct));

    #endregion Операция получения подразделений с ленивой загрузкой

    #region Операция получения подразделений по фильтру

    /// <summary>
    /// Операция получения подразделений по фильтру
    /// </summary>
    /// <remarks>
    /// Метод реализует получение всех подразделений с учётом фильтра.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="filterArgs">Аргументы для фильтрации</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Коллекция подразделений отфильтрованная по фильтру</returns>
    [HttpPost("GetOrgUnits")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetOrgUnits(
        [FromBody] OrgUnitFilterArgs filterArgs,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetOrgUnits(filterArgs, ct));

    #endregion Операция получения подразделений по фильтру

    #region Операция получения подразделения по UID

    /// <summary>
    /// Операция получения подразделения по UID
    /// </summary>
    /// <remarks>
    /// Метод реализует получение подразделения по UID
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="orgUnitUid">UID подразделения</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Подразделение по UID</returns>
    [HttpGet("GetOrgUnit")]
    public async Task<ActionResult<OrgUnit>> GetOrgUnit(
        [FromQuery] Guid orgUnitUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetOrgUnit(orgUnitUid, ct));

    #endregion Операция получения подразделения по UID

    #region Операция добавления подразделения

    /// <summary>
    /// Операция добавления подразделения
    /// </summary>
    /// <remarks>
    /// Метод реализует добавление подразделения.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="orgUnit">Подразделение для добавления</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Добавленное подразделение</returns>
    [HttpPost("AddOrgUnit")]
    public async Task<ActionResult<OrgUnit>> AddOrgUnit(
        [FromBody] OrgUnit orgUnit,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.AddOrgUnit(orgUnit, ct));

    #endregion Операция добавления подразделения

    #region Операция обновления подразделения

    /// <summary>
    /// Операция обновления подразделения
    /// </summary>
    /// <remarks>
    /// Метод реализует обновление подразделения.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="orgUnit">Подразделение для обновления</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Обновлённое подразделение</returns>
    [HttpPut("UpdateOrgUnit")]
    public async Task<ActionResult<OrgUnit>> UpdateOrgUnit(
        [FromBody] OrgUnit orgUnit,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.UpdateOrgUnit(orgUnit, ct));

    #endregion Операция обновления подразделения

    #region Операция удаления подразделения

    /// <summary>
    /// Операция удаления подразделения
    /// </summary>
    /// <remarks>
    /// Метод реализует удаление подразделения с идентификатором <paramref name="orgUnitId"/>.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="orgUnitId">Идентификатор подразделения для удаления</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Успешность операции удаления</returns>
    [HttpDelete("RemoveOrgUnit")]
    public async Task<ActionResult<bool>> RemoveOrgUnit(
        [FromQuery] int orgUnitId,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.RemoveOrgUnit(orgUnitId, ct));

    #endregion Операция удаления подразделения

    #region Операция перемещения подразделения в категорию

    /// <summary>
    /// Операция перемещения подразделения в категорию
    /// </summary>
    /// <remarks>
    /// Метод перемещает подразделение с идентификатором <paramref name="orgUnitUid"/> в созданную категорию с идентификатором <paramref name="catUid"/>.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="orgUnitUid">Идентификатор подразделения</param>
    /// <param name="catUid">Идентификатор перемещаемой категории</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Успешность операции перемещения</returns>
    [HttpPatch("MoveOrgUnitToCat")]
    public async Task<ActionResult<bool>> MoveOrgUnitToCat(
        [FromQuery] Guid orgUnitUid,
        [FromQuery] Guid? catUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.MoveOrgUnitToCat(orgUnitUid, catUid, ct));

    #endregion Операция перемещения подразделения в категорию

    #region Операция получения подразделений пользователя

    /// <summary>
    /// Операция получения подразделений пользователя
    /// </summary>
    /// <remarks>
    /// Метод реализует получение всех подразделений пользователя с UID <paramref name="userUid"/>.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Коллекция подразделений</returns>
    [HttpGet("GetOrgUnitsForUser")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetOrgUnitsForUser(
        [FromQuery] Guid userUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetOrgUnitsForUser(userUid, ct));

    #endregion Операция получения подразделений пользователя

    #region Операция получения подразделений пользователя с нумератором

    /// <summary>
    /// Операция получения подразделений пользователя с нумератором
    /// </summary>
    /// <remarks>
    /// Метод реализует получение всех подразделений пользователя с UID <paramref name="userUid"/>.
    /// Extra: нумерует корневые подразделения заранее
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Коллекция подразделений</returns>
    [HttpGet]
    [Route("GetOrgUnitsForUserWithNumerator")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetOrgUnitsForUserWithNumerator(
        [FromQuery] Guid userUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetOrgUnitsForUserWithNumerator(userUid, ct));

    #endregion Операция получения подразделений пользователя с нумератором

    #region Операция получения корневых подразделений пользователя

    /// <summary>
    /// Операция получения корневых подразделений пользователя
    /// </summary>
    /// <remarks>
    /// Метод реализует получение только корневых подразделений пользователя с UID <paramref name="userUid"/>.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Коллекция подразделений</returns>
    [HttpGet("GetTopOrgUnitsForUser")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetTopOrgUnitsForUser(
        [FromQuery] Guid userUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetTopOrgUnitsForUser(userUid, ct));

    #endregion Операция получения корневых подразделений пользователя

    #region Операция получения корневых подразделений пользователя с нумератором

    /// <summary>
    /// Операция получения корневых подразделений пользователя с нумератором
    /// </summary>
    /// <remarks>
    /// Метод реализует получение только корневых подразделений пользователя с UID <paramref name="userUid"/>.
    /// Extra: нумерует корневые подразделения заранее
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Коллекция подразделений</returns>
    [HttpGet]
    [Route("GetTopOrgUnitsForUserWithNumerator")]
    public async Task<ActionResult<IEnumerable<OrgUnit>>> GetTopOrgUnitsForUserWithNumerator(
        [FromQuery] Guid userUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.GetTopOrgUnitsForUserWithNumerator(userUid, ct));

    #endregion Операция получения корневых подразделений пользователя с нумератором

    #region Операция добавления пользователя в подразделение

    /// <summary>
    /// Операция добавления пользователя в подразделение
    /// </summary>
    /// <remarks>
    /// Метод реализует добавление пользователя с UID <paramref name="userUid"/> в подразделение с UID <paramref name="orgUnitUid"/>.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="orgUnitUid">UID подразделения</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Успешность операции добавления</returns>
    [HttpPatch("AddUserToOrgUnit")]
    public async Task<ActionResult<bool>> AddUserToOrgUnit(
        [FromQuery] Guid userUid,
        [FromBody] Guid orgUnitUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.AddUserToOrgUnit(userUid, orgUnitUid, ct));

    #endregion Операция добавления пользователя в подразделение

    #region Операция удаления пользователя из подразделения

    /// <summary>
    /// Операция удаления пользователя из подразделения
    /// </summary>
    /// <remarks>
    /// Метод реализует удаление пользователя с UID <paramref name="userUid"/> из подразделения с UID <paramref name="orgUnitUid"/>.
    /// В случае возникновения непредвиденной технологической ошибки во время работы сервиса, результатом будет являться соответствующее сообщение.
    /// </remarks>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="orgUnitUid">UID подразделения</param>
    /// <param name="ct">Токен отмены запроса</param>
    /// <returns>Успешность операции удаления</returns>
    [HttpPatch("RemoveUserFromOrgUnit")]
    public async Task<ActionResult<bool>> RemoveUserFromOrgUnit(
        [FromQuery] Guid userUid,
        [FromBody] Guid orgUnitUid,
        CancellationToken ct)
        => await ControllersExt.GetResultAsync(this,
            _orgUnitsService.RemoveUserFromOrgUnit(userUid, orgUnitUid, ct));

    #endregion Операция удаления пользователя из подразделения
}
