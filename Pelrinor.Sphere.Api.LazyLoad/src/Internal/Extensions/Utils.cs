/*
 * Converts loosely typed client values into a requested type by round-tripping them through
 * System.Text.Json, matching property names without regard to case and accepting numbers written
 * as strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.LazyLoad.Internal.Extensions
{
    internal static class Utils
    {
        /// <summary>
        /// One shared, static options instance. AllowReadingFromString lets "5" become int 5.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        /// <summary>
        /// Client value (usually a JsonElement) converted to the given type; null stays null
        /// </summary>
        public static object Deserialize(object value, Type type)
        {
            // A value that already has the target type is returned as the same reference, without
            // serializing.
            if (value == null || type.IsInstanceOfType(value)) return value;
            // A JsonElement is re-read from its raw text. Example: the element "42" with type int
            // passes through Options and yields 42.
            string json = value is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(value);
            return JsonSerializer.Deserialize(json, type, Options);
        }
    }
}
