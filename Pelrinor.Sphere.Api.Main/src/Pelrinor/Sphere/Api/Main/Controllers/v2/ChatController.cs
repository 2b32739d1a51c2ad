/*
 * Exposes authorized endpoints for listing, adding and updating chat messages. Each action passes
 * its ChatService task to ControllersExt.GetResultAsync, which turns it into the HTTP response.
 * Adding a message first resolves the caller through UsersService and stamps them as author before
 * the service sees it.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Chat;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class ChatController : ControllerBase
{
    private readonly ChatService _chatService;

    private readonly UsersService _usersService;

    public ChatController(ChatService chatService, UsersService usersService)
    {
        _chatService = chatService;
        _usersService = usersService;
    }

    [HttpGet(nameof(GetChatMessages))]
    public async Task<ActionResult<IEnumerable<ChatMessage>>> GetChatMessages([FromQuery] Guid parentUid)
    {
        return await ControllersExt.GetResultAsync(this, _chatService.GetChatMessages(parentUid));
    }

    [HttpPost(nameof(AddChatMessage))]
    public async Task<ActionResult<ChatMessage>> AddChatMessage([FromBody] ChatMessage message )
    {
        if (message == null)
        {
            return BadRequest();
        }
        
        // The author comes from the authenticated identity's name, not from the request body; when
        // no user matches, the call returns 401 and never reaches the chat service.
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        if (user == null)
        {
            return Unauthorized();
        }
        
        // Overwrites any AuthorUid the client sent, so a message can only be attributed to the
        // caller.
        message.AuthorUid = user.Uid;
        
        return await ControllersExt.GetResultAsync(this, _chatService.AddChatMessage(message));
    }
    
    [HttpPost(nameof(UpdateChatMessage))]
    public async Task<ActionResult<ChatMessage>> UpdateChatMessage([FromBody] ChatMessage message)
    {
        if (message == null)
        {
            return BadRequest();
        }

        return await ControllersExt.GetResultAsync(this, _chatService.UpdateChatMessage(message));
    }
}
