using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Controllers.v2;
using Pelrinor.Sphere.Api.Main.Services.Actions;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Действия
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]/v2")]
public class ActionsController : ControllerBase
{
    readonly ActionsService _actionsService;
    readonly UsersService _usersService;
     /// <summary>
    ///     Конструктор
    /// </summary>
    /// <param name="actionsService">Сервис действий</param>
    /// <param name="usersService">Сервис пользователей</param>
    public ActionsController(ActionsService actionsService, UsersService usersService)
    {
        _actionsService = actionsService;
        _usersService = usersService;
    }
    /// <summary>
    /// Получение действий по версии документа
    /// </summary>
    /// <param name="docVersId">Идентификатор версии документа</param>
    /// <param name="ct">CancellationToken</param>
    /// <returns>Представления действий с данными</returns>
    /// <response code="200">Действия</response>
    /// <response code="204">Действия для версии документа не найдены</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpGet("GetActions")]
    public async Task<ActionResult<IEnumerable<DocVersionActionView>>> GetActions([FromQuery] int docVersId, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.GetActions(docVersId, ct));
    }

    /// <summary>
    /// Группировка всех действий пользователя 
    /// </summary>
    /// <param name="args">Аргументы выборки</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="isDone">Выполненные или еще нет</param>
    /// <param name="isExpired">Просроченные или без</param>
    [HttpPost]
    [Route("GetAllMyActionsLazy")]
    public async Task<ActionResult<IEnumerable<DocVersionActionView>>> GetAllMyActionsLazy([FromBody] LazyLoadArgs args, [FromQuery] bool? isDone, [FromQuery] bool? isExpired, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if(user == null)
            return Unauthorized();

        return await this.GetResultAsync(_actionsService.GetAllMyActionsLazy(args, user.Uid, isDone, isExpired, ct));
    }

    /// <summary>
    /// Получение действий для пользователя, задачи по которым не выполнены
    /// </summary>
    /// <param name="userUid">Идентификатор пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Представления действий с данными</returns>
    /// <response code="200">Действия</response>
    /// <response code="204">Действие не найдено</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpGet("GetNotDoneActionsForUser")]
    public async Task<ActionResult<IEnumerable<DocVersionActionView>>> GetNotDoneActionsForUser([FromQuery] Guid userUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.GetNotDoneActionsForUser(userUid, ct));
    }

    /// <summary>
    /// Получение действий с учетом фильтра
    /// </summary>
    /// <param name="filter">фильтр</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Представления действий с данными</returns>
    /// <response code="200">Действия</response>
    /// <response code="204">Действие не найдено</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpPost("GetActionsForFilter")]
    public async Task<ActionResult<IEnumerable<DocVersionActionView>>> GetActionsForFilter([FromBody] DocActionFilter filter, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.GetActionsForFilter(filter, ct));
    }

    /// <summary>
    /// Получение действий с учетом фильтра сразу для всех адресатов
    /// «Группировка пересылаемых документов»
    /// </summary>
    /// <param name="args">фильтр</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Представления действий с данными</returns>
    /// <response code="200">Действия</response>
    /// <response code="204">Действие не найдено</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpPost("GetActionsLazy")]
    public async Task<ActionResult<IEnumerable<DocVersionActionView>>> GetActionsLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.GetActionsLazy(args, ct));
    }

    /// <summary>
    /// Получение количества действий с учетом фильтра сразу для всех адресатов
    /// «Группировка пересылаемых документов»
    /// </summary>
    /// <param name="args">фильтр</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Количество действий</returns>
    /// <response code="200">Действия</response>
    /// <response code="204">Действие не найдено</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpPost("GetActionsCount")]
    public async Task<ActionResult<int?>> GetActionsCount([FromBody] LazyLoadArgs args, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.GetActionsCount(args, ct));
    }

    /// <summary>
    /// Просмотреть количество действий для текущего пользователя, с учетом режима адресата
    /// </summary>
    /// <param name="args">Параметры выборки данных</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="isDone">Выполнены или нет. Null - все задачи</param>
    /// <param name="isExpired">Истекшие или открытые. Null - все задачи</param>
    [HttpPost("GetMyActionsCountLazy")]
    public async Task<ActionResult<int?>> GetMyActionsCountLazy([FromBody] LazyLoadArgs args, [FromQuery] bool? isDone, [FromQuery] bool? isExpired, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if (user == null)
            return Unauthorized();
        return await this.GetResultAsync(_actionsService.GetMyActionsCountLazy(args, user.Uid, isDone, isExpired, ct));
    }

    /// <summary>
    /// Добавление действия
    /// </summary>
    /// <param name="action">Представление действия с данными</param>
    /// <param name="ct">CancellationToken</param>
    /// <param name="notify">Необходимо ли отправлять оповещения и письма пользователям (по умолчанию true)</param>
    /// <response code="201">Действие добавлено</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpPost("AddAction")]
    public async Task<ActionResult<DocVersionActionView>> AddAction([FromBody] DocVersionActionView action, CancellationToken ct, [FromQuery] bool notify = true)
    {
        if (action == null)
            return BadRequest();

        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if (user == null)
            return Unauthorized();
        action.AuthorUid = user!.Uid;

        return await this.GetResultAsync(_actionsService.AddAction(action, notify, ct));
    }

    /// <summary>
    /// Обновление действия
    /// </summary>
    /// <param name="action">Представление действия с данными</param>
    /// <param name="ct">CancellationToken</param>
    /// <param name="notify">Необходимо ли отправлять оповещения и письма пользователям (по умолчанию true)</param>
    /// <response code="201">Действие изменено</response>
    /// <response code="400">Неверные входные данные</response>
    [HttpPut("UpdateAction")]
    public async Task<ActionResult<DocVersionActionView>> UpdateAction([FromBody] DocVersionActionView action, CancellationToken ct, [FromQuery] bool notify = true)
    {
        return await this.GetResultAsync(_actionsService.UpdateAction(action, notify, ct));
    }

    /// <summary>
    /// Создает копию действия.
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="comment">Комментарий</param>
    /// <param name="dateEnd">Дата окончания</param>
    /// <param name="closeOld">Надо ли закрыть старую задачу</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="notify">Необходимо ли отправлять оповещения и письма пользователям (по умолчанию true)</param>
    /// <returns>Скопированное действие</returns>
    [HttpPut("CopyAction")]
    public async Task<ActionResult<DocVersionActionView>> CopyAction([FromQuery] int actionId, [FromQuery] string comment, [FromBody] DateTime? dateEnd, [FromQuery] bool closeOld, CancellationToken ct, [FromQuery] bool notify = true)
    {
        return await this.GetResultAsync(_actionsService.CopyAction(actionId, comment, dateEnd, closeOld, notify, ct));
    }

    /// <summary>
    /// Установить просмотренность действия
    /// </summary>
    /// <param name="actionId">Идентификаторы действия</param>
    /// <param name="isRead">Просмотрено или нет</param>
    /// <param name="_usersService">Сервис для работы с пользователями</param>
    /// <param name="ct">Токен отмены</param>
    [HttpPatch("SetRead")]
    public async Task<ActionResult<bool>> SetRead([FromQuery] int actionId, [FromQuery] bool isRead, [FromServices] UsersService _usersService, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if (user == null)
            return Unauthorized();

        return await this.GetResultAsync(_actionsService.SetRead(actionId, isRead, user.Uid, ct));
    }

    /// <summary>
    /// Установить выполненность действия
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="isDone">Выполнено или нет</param>
    /// <param name="_usersService">Сервис для работы с пользователями</param>
    /// <param name="ct">Токен отмены</param>
    [HttpPatch("SetDone")]
    public async Task<ActionResult<bool>> SetDone([FromQuery] int actionId, [FromQuery] bool isDone, [FromServices] UsersService _usersService, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if (user == null)
            return Unauthorized();

        return await this.GetResultAsync(_actionsService.SetDone(actionId, isDone, user.Uid, ct));
    }

    /// <summary>
    /// Установка цвета поручения документу.
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="color">Выбранный цвет</param>
    /// <param name="_usersService">Сервис для работы с пользователями</param>
    /// <param name="ct">Токен отмены</param>
    /// <response code="200">Успешное изменение цвета</response>
    /// <response code="400">Неверный идентификатор действия</response>
    [HttpPatch("SetMarker")]
    public async Task<ActionResult<DocVersionActionView>> SetMarker([FromQuery] int actionId, [FromQuery] string color, [FromServices] UsersService _usersService, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.SetMarker(actionId, color, ct));
    }

    /// <summary>
    /// Удаление действия
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Был ли произведен успешный запрос</returns>
    /// <response code="200">Успешное удаление</response>
    /// <response code="400">Неверный идентификатор действия</response>
    [HttpDelete("DeleteAction")]
    public async Task<ActionResult<bool>> DeleteAction([FromQuery] int actionId, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.DeleteAction(actionId, ct));
    }

    /// <summary>
    /// Удаление действий
    /// </summary>
    /// <param name="actionIds">Идентификаторы действий</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Количество удаленных действий</returns>
    /// <response code="200">Успешное удаление</response>
    /// <response code="400">Неверный идентификатор действия(ий)</response>
    /// <response code="501">Версионизация не включена. Удаление невозможно</response>
    [HttpPut("DeleteActions")]
    public async Task<ActionResult<int?>> DeleteActions([FromBody] IEnumerable<int> actionIds, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.DeleteActions(actionIds, ct));
    }

    /// <summary>
    /// Получение писем (корень) с не выполнеными поручениями от пользователя
    /// </summary>
    /// <param name="args">Аргументы выборки</param>
    /// <param name="ct">Токен отмены</param>
    [HttpPost]
    [Route("GetLettersWithNotDoneActionsFromUserLazy")]
    public async Task<ActionResult<IEnumerable<DocVersionActionView>>> GetLettersWithNotDoneActionsFromUserLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if (user == null)
            return Unauthorized();
        return await this.GetResultAsync(_actionsService.GetLettersWithNotDoneActionsFromUserLazy(args, user.Uid, ct));
    }

    /// <summary>
    /// Получение количества писем (корень) с не выполнеными поручениями от пользователя
    /// </summary>
    /// <param name="args">Аргументы выборки</param>
    /// <param name="ct">Токен отмены</param>
    [HttpPost]
    [Route("GetLettersWithNotDoneActionsFromUserCountLazy")]
    public async Task<ActionResult<int?>> GetLettersWithNotDoneActionsFromUserCountLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
    {
        var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
        if (user == null)
            return Unauthorized();
        return await this.GetResultAsync(_actionsService.GetLettersWithNotDoneActionsFromUserCountLazy(args, user.Uid, ct));
    }

    /// <summary>
    /// Установка выполненности для конкретного действия. Для обладателя прав "Создание действий в рамках отчета"
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успешность проставления</returns>
    [HttpPatch("SetDoneAction")]
    public async Task<ActionResult<bool>> SetDoneAction([FromQuery] int actionId, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.SetDoneAction(actionId, ct));
    }
    
    /// <summary>
    /// Установка выполненности для действий, задачи по которым не выполнены. Для обладателя прав "Создание действий в рамках отчета"
    /// </summary>
    /// <param name="userUid">Идентификатор пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Количество измененных действий</returns>
    [HttpPatch("SetDoneActionsForUser")]
    public async Task<ActionResult<int?>> SetDoneActionsForUser([FromQuery] Guid userUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.SetDoneActionsForUser(userUid, ct));
    }

    /// <summary>
    /// Возврат действия по поручению. Для обладателя прав "Создание действий в рамках отчета"
    /// </summary>
    /// <param name="actionId">Идентификатор возвращаемого действия</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успешность возврата</returns>
    [HttpPatch("ReturnToInitiatorNotDoneAction")]
    public async Task<ActionResult<bool>> ReturnToInitiatorNotDoneAction([FromQuery] int actionId, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.ReturnToInitiatorNotDoneAction(actionId, ct));
    }
    
    /// <summary>
    /// Возврат действий по поручению. Для обладателя прав "Создание действий в рамках отчета"
    /// </summary>
    /// <param name="userUid">Идентификатор пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Количество измененных действий</returns>
    [HttpPatch("ReturnToInitiatorNotDoneActionsForUser")]
    public async Task<ActionResult<int?>> ReturnToInitiatorNotDoneActionsForUser([FromQuery] Guid userUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.ReturnToInitiatorNotDoneActionsForUser(userUid, ct));
    }

    /// <summary>
    /// Смена пользователя у следующего действия у поручения
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="userUid">Идентификатор нового пользователя</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успешность смены пользователя</returns>
    [HttpPatch("TransferActionToUser")]
    public async Task<ActionResult<bool>> TransferActionToUser([FromQuery] int actionId, [FromQuery] Guid userUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.TransferActionToUser(actionId, userUid, ct));
    }

    /// <summary>
    /// Перенаправить не выполненные задачи от одного исполнителя к другому
    /// </summary>
    /// <param name="fromUser">идентификатор пользователя, от которого перенаправляются задачи</param>
    /// <param name="toUser">идентификатор пользователя, к которому перенаправляются задачи</param>
    /// <param name="ct">токен для отмены</param>
    /// <returns>количество переназначенных действий</returns>
    [HttpPatch("TransferToUserNotDoneActionsForUser")]
    public async Task<ActionResult<int?>> TransferToUserNotDoneActionsForUser([FromQuery] Guid fromUser, [FromQuery] Guid toUser,
        CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.TransferToUserNotDoneActionsForUser(fromUser, toUser, ct));
    }

    /// <summary>
    /// Смена заявителя (кому адресовано) действия на переданного пользователя, кому возвращен ответ
    /// </summary>
    /// <param name="actionId">Идентификатор действия</param>
    /// <param name="userUid">Идентификатор нового инициатора</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Успешность смены инициатора</returns>
    [HttpPatch("SetActionInitiator")]
    public async Task<ActionResult<bool>> SetActionInitiator([FromQuery] int actionId, [FromQuery] Guid userUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_actionsService.SetActionInitiator(actionId, userUid, ct));
    }
}
