/*
 * Checks Bearer tokens through OpenApiService before the rest of the pipeline runs. Requests
 * without a Bearer header pass on unchecked. An invalid token ends the request with a 401 status
 * and a short text body, and the next delegate is not called.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Pelrinor.Sphere.Api.Main.Services.OpenApi;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Pelrinor.Sphere.Api.Main.Extensions.Middleware;

public class TokenVerifyMiddleware
{
    private readonly RequestDelegate _requestDelegate;

    public TokenVerifyMiddleware(RequestDelegate requestDelegate)
    {
        _requestDelegate = requestDelegate;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Takes the first header value that starts with the case-sensitive word "Bearer", removes
        // every occurrence of that word, then trims the rest.
        var token = context.Request.Headers["Authorization"]
            .FirstOrDefault(x => x?.StartsWith("Bearer") ?? false)
            ?.Replace("Bearer", "").Trim();

        if (!string.IsNullOrEmpty(token))
        {
            var s = (OpenApiService)context.RequestServices.GetService(typeof(OpenApiService));
            var validToken = await s!.CheckToken(token);
            if (!validToken)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsync("Authorize token invalid");
                return;
            }
        }

        await _requestDelegate.Invoke(context);

    }
}
