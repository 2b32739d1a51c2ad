/*
 * Posts a file to a separate conversion server as multipart form data and returns the PDF stream
 * that comes back. The request URI is relative, so it depends on the base address configured for
 * the factory client named in _serverName. Bad input and any failure, including HTTP errors and
 * cancellation, give null rather than an exception, so callers must check for null.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Pelrinor.Sphere.Api.File.Services.Converting
{
    /// <summary>
    /// Сервис конвертирования
    /// </summary>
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

        /// <summary>
        /// Конвертирование файла в PDF
        /// </summary>
        /// <param name="stream">Поток файла</param>
        /// <param name="extension">Расширение файла</param>
        public async Task<Stream> ConvertToPdf(Stream stream, string extension, CancellationToken ct = default)
        {
            // A null stream or an empty extension returns null without sending a request, the same
            // result as a failed conversion.
            if (stream == null || string.IsNullOrEmpty(extension))
            {
                return null;
            }

            try
            {
                using var client = CreateClient();
                using var formData = new MultipartFormDataContent();
                using var fileContent = new StreamContent(stream);
                // The extension only shapes the uploaded file name: for example, "docx" gives
                // "file.docx" under the form field "file".
                formData.Add(fileContent, "file", $"file.{extension}");

                var response = await client.PostAsync($"{_controllerName}/ConvertToPdf", formData, ct);
                // This throws on a non-success status, so an error reply from the server lands in
                // the catch block and becomes null.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStreamAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка конверсии в PDF");
                return null;
            }
        }

        /// <summary>
        /// Создать HTTP клиента
        /// </summary>
        /// <returns></returns>
        private HttpClient CreateClient()
        {
            // Each call asks the factory for a new client under the same name.
            return _httpClientFactory.CreateClient(_serverName);
        }
    }
}
