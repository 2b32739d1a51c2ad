/*
 * Tests the chat endpoints over HTTP with a client signed in as a stored user; messages are posted
 * without an author and come back with that user as theirs. The first test posts two messages
 * under one parent, edits one and reads the list back. The second checks that a null body gets 400
 * and that a login with no user row gets 401.
 */
using System.Net;
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Chat messages over HTTP (api/Chat/v2): the author is the signed-in user.
/// </summary>
public class ChatTests : IClassFixture<MainApiFactory>
{
    private const string Api = "/api/Chat/v2";
    private readonly MainApiFactory _factory;

    public ChatTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Two_messages_under_one_parent_one_edited_are_listed_with_their_author_name()
    {
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"chatter-{Guid.NewGuid():N}", Displaytxt = $"Chatter {Guid.NewGuid():N}" };
        // The user row must be committed before signing in, because the server resolves the login
        // to this user.
        await _factory.InScope<sphereContext, int>(db =>
        {
            db.Add(user);
            return db.SaveChangesAsync();
        });
        var client = SphereSignIn.CreateClient(_factory, user.Login);
        var parentUid = Guid.NewGuid();

        // Posts a message to the given action, requires 200 and returns the message as the server
        // stored it, with its Id and dates.
        async Task<ChatMessage> Post(string action, ChatMessage message)
        {
            var response = await client.PostAsJsonAsync($"{Api}/{action}", message);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<ChatMessage>();
        }

        var first = await Post("AddChatMessage", new ChatMessage { ParentUid = parentUid, MessageText = "hello" });
        await Post("AddChatMessage", new ChatMessage { ParentUid = parentUid, MessageText = "world" });
        // The stored first message, with its Id, is sent back with new text, and the update
        // response carries an EditDate.
        first.MessageText = "hello, all";
        var edited = await Post("UpdateChatMessage", first);
        Assert.NotNull(edited.EditDate);

        var messages = await client.GetFromJsonAsync<ChatMessage[]>($"{Api}/GetChatMessages?parentUid={parentUid}");
        // Messages come back in posting order, with the edited text in place of the first one.
        Assert.Equal(new[] { "hello, all", "world" }, messages.Select(x => x.MessageText));
        // The author Uid and name on every message come from the signed-in user, not from anything
        // in the posted body.
        Assert.All(messages, x => Assert.Equal((user.Uid, user.Displaytxt), (x.AuthorUid.Value, x.AuthorName)));
        Assert.Equal(first.Id, messages.Single(x => x.EditDate != null).Id);
    }

    [Fact]
    public async Task A_null_message_is_a_bad_request_and_a_login_that_is_no_user_gets_401()
    {
        var stranger = SphereSignIn.CreateClient(_factory, $"nobody-{Guid.NewGuid():N}");

        // A null body gets 400 even from this unknown login, while a real message from the same
        // client gets 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.PostAsJsonAsync<ChatMessage>($"{Api}/AddChatMessage", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.PostAsJsonAsync<ChatMessage>($"{Api}/UpdateChatMessage", null)).StatusCode);
        var message = new ChatMessage { ParentUid = Guid.NewGuid(), MessageText = "who am I" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.PostAsJsonAsync($"{Api}/AddChatMessage", message)).StatusCode);
    }
}
