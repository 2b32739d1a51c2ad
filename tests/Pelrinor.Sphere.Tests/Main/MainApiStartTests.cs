/*
 * Starts the Main API through MainApiFactory and checks its health endpoint, both on its own and
 * behind the bearer-token check. A token is issued by OpenApiService in one scope and then sent on
 * requests from a client of the factory. Later steps rename the key, alter the token's end and
 * delete the key, and each step is judged by the status that /health returns.
 */
using System.Net;
using System.Net.Http.Headers;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OpenApi;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

public class MainApiStartTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public MainApiStartTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Health_answers()
    {
        var response = await _factory.CreateClient().GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task TokenVerifyMiddleware_passes_a_token_of_OpenApiService_and_refuses_a_changed_or_revoked_one()
    {
        var key = await _factory.InScope<OpenApiService, OpenApiKey>(s => s.AddToken(
            new OpenApiKey { Uid = Guid.NewGuid(), Name = $"test key {Guid.NewGuid()}" }, Guid.NewGuid()));
        Assert.False(string.IsNullOrEmpty(key?.ApiKey));

        var client = _factory.CreateClient();
        // Sends a GET to /health with the given token as Bearer authorization, so the status shows
        // only whether the token was accepted.
        async Task<HttpResponseMessage> HealthWith(string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/health");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await client.SendAsync(request);
        }

        Assert.Equal(HttpStatusCode.OK, (await HealthWith(key.ApiKey)).StatusCode);
        // The key's info is changed by a caller whose object holds no key: its token stays valid.
        var apiKey = key.ApiKey;
        (key.Name, key.ApiKey) = ($"renamed {key.Name}", null);
        // The key object sent here has no ApiKey; the request with the saved token still answering
        // OK shows that the stored token was left as it was.
        Assert.NotNull(await _factory.InScope<OpenApiService, OpenApiKey>(s => s.UpdateTokenInfo(key)));
        Assert.Equal(HttpStatusCode.OK, (await HealthWith(apiKey)).StatusCode);
        key.ApiKey = apiKey;

        // Another signature: the token no longer matches the one stored for the key.
        var changed = await HealthWith(key.ApiKey[..^4] + (key.ApiKey.EndsWith("AAAA") ? "BBBB" : "AAAA"));
        // Replacing the last four characters with a different four always gives a changed token,
        // whatever the original ended with; the refusal comes with a fixed text body.
        Assert.Equal(HttpStatusCode.Unauthorized, changed.StatusCode);
        Assert.Equal("Authorize token invalid", await changed.Content.ReadAsStringAsync());

        Assert.True(await _factory.InScope<OpenApiService, bool>(s => s.DeleteToken(key.Id)));
        // Once the key is deleted, the same token that passed earlier is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await HealthWith(key.ApiKey)).StatusCode);
    }
}
