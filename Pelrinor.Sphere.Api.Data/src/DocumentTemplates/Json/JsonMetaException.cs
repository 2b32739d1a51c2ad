/*
 * Message-only JsonException subclass, a separate type from JsonDataException, so catches can tell
 * them apart.
 */
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;

internal class JsonMetaException : JsonException
{
    public JsonMetaException(string message) : base(message)
    {
    }
}
