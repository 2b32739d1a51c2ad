/*
 * Uploads a document stream to a remote conversion server and returns the converted PDF body as a
 * stream. It returns null when the input is missing or the call fails in any way. Each call builds
 * its own client from the factory by a fixed client name, so the base address comes from that
 * named client's setup.
 */
using System.Net.Http.Headers;

namespace Pelrinor.Sphere.Api.Main.Services.Files;

[SphereService(ServiceLifetime.Scoped)]
public class ConvertingService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ConvertingService> _logger;
    private readonly string _serverName = "ConvertingServer";
    private readonly string _controllerName = "/api/Converting";

    public ConvertingService(IHttpClientFactory httpClientFactory, ILogger<ConvertingService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<Stream?> ConvertToPdf(Stream stream, string extension, CancellationToken ct = default)
    {
        if (stream is null || string.IsNullOrEmpty(extension))
            return null;

        try
        {
            using var client = CreateClient();

            using var content = new MultipartFormDataContent();
            using var streamContent = new StreamContent(stream);

            // The part is named "file" and its file name is "file." plus the extension, so "docx"
            // gives "file.docx", and an extension passed with a leading dot ends up doubled.
            content.Add(streamContent, "file", ("file.")+extension);

            var response = await client.PostAsync(_controllerName+ "/ConvertToPdf", content, ct);

            // A non-success status throws here and reaches the catch, so callers also get null for
            // HTTP errors.
            response.EnsureSuccessStatusCode();
            
            return await response.Content.ReadAsStreamAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка конверсии в PDF");
            return null;
        }
    }

    private HttpClient CreateClient() => _httpClientFactory.CreateClient(_serverName);

}
