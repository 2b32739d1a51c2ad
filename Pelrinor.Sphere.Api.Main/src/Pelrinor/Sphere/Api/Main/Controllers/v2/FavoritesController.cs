/*
 * Provides signed-in callers with endpoints to add or remove a favorite. Each action looks up the
 * caller by identity name, returns 401 if no user is found, then passes the user's Uid to the
 * favorites service and hands that task to GetResultAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Main.Services.Favorites;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

[ApiController]
[Authorize]
[Route("api/[controller]/v2")]
public class FavoritesController : ControllerBase
{
	private readonly FavoritesService _favService;
	private readonly UsersService _usersService;

	public FavoritesController(FavoritesService favService, UsersService usersService)
	{
		_favService = favService;
		_usersService = usersService;
	}

	[HttpPost("AddToFavorites")]
	public async Task<ActionResult<bool>> AddToFavorites([FromBody] bool boolean, [FromQuery] Guid favoriteObjUid, [FromQuery] int favoriteObjType, CancellationToken ct)
	{
		// The identity name can be null and is passed on unchanged.
		var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);

		// A valid sign-in whose name matches no user still gets 401, not 404.
		if (user == null)
			return Unauthorized();

		return await this.GetResultAsync(_favService.AddToFavorites(user.Uid, favoriteObjUid, favoriteObjType, ct));
	}

	[HttpDelete("RemoveFromFavorites")]
	public async Task<ActionResult<bool>> RemoveFromFavorites([FromQuery] Guid favoriteObjUid, CancellationToken ct)
	{
		var user = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);

		if (user == null)
			return Unauthorized();

		// Removal is keyed only by user and object Uid, with no object type as adding takes.
		return await this.GetResultAsync(_favService.RemoveFromFavorites(user.Uid, favoriteObjUid, ct));
	}
}
