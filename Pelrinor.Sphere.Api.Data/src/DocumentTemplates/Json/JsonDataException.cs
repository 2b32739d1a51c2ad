/*
 * JsonException subclass with only a message; JsonException handlers also catch it.
 */
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;

internal class JsonDataException : JsonException
{
    public JsonDataException(string message) : base(message)
    {
    }
}
