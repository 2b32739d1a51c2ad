/*
 * Forwards signature checks and source-file extraction for stored documents to a remote crypto
 * server over HTTP GET. Each overload taking a DocFile passes its Path and Uid to the
 * string-and-Guid overload. That overload builds a query string, sends it through a named client
 * from the factory and deserializes the JSON reply. Non-success statuses and any other failure are
 * logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Crypto
{
    [SphereService(ServiceLifetime.Scoped)]
    public class CryptoService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<CryptoService> _logger;

        /// <summary>
        /// Name of the HttpClient configuration requested from the factory; the base address and
        /// handlers come from that registration.
        /// </summary>
        private readonly string _serverName = "CryptoServer";

        private readonly string _controllerName = "/api/Crypto";

        public CryptoService(IHttpClientFactory httpClientFactory, ILogger<CryptoService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public async Task<IEnumerable<CdaSignatureInfo>> CheckSignature(DocFile file)
        {
            return await CheckSignature(file.Path, file.Uid);
        }

        public async Task<IEnumerable<CdaSignatureInfo>> CheckSignature(string filePath, Guid fileUid)
        {
            try
            {
                using var httpClient = CreateClient();

                // The route and query keys come from nameof, so renaming this method or its
                // parameters changes the URL the server must accept. A null path is sent as an
                // empty value, and the Guid is written in its default hyphenated form.
                var response = await httpClient.GetAsync($"{_controllerName}/{nameof(CheckSignature)}/" +
                    $"?{nameof(filePath)}={Uri.EscapeDataString(filePath ?? string.Empty)}" +
                    $"&{nameof(fileUid)}={fileUid}" );

                // Throws HttpRequestException on any non-2xx status, which the catch below logs
                // before rethrowing.
                response.EnsureSuccessStatusCode();

                var responseString = await response.Content.ReadAsStringAsync();

                // A JSON body of null yields a null result rather than an empty sequence.
                var result = JsonSerializer.Deserialize<IEnumerable<CdaSignatureInfo>>(
                    responseString,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка проверки подписи");
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }

        public async Task<int?> ExtractSourceFile(DocFile file, Guid targetFileUid)
        {
            return await ExtractSourceFile(file.Path, file.Uid, targetFileUid);
        }

        public async Task<int?> ExtractSourceFile(string filePath, Guid fileUid, Guid targetFileUid)
        {
            try
            {
                using var httpClient = CreateClient();

                var response = await httpClient.GetAsync($"{_controllerName}/{nameof(ExtractSourceFile)}/" +
                    $"?{nameof(filePath)}={Uri.EscapeDataString(filePath ?? string.Empty)}" +
                    $"&{nameof(fileUid)}={fileUid}" +
                    $"&{nameof(targetFileUid)}={targetFileUid}");

                response.EnsureSuccessStatusCode();

                var responseString = await response.Content.ReadAsStringAsync();

                // A body of null yields null, and a non-numeric body makes the deserializer throw.
                var result = JsonSerializer.Deserialize<int?>(
                    responseString,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка проверки подписи");
                throw;
            }
        }

        private HttpClient CreateClient()
        {
            return _httpClientFactory.CreateClient(_serverName);
        }
    }
}
