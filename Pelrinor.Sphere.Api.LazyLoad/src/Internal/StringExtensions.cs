namespace Pelrinor.Sphere.Api.LazyLoad.Internal
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Empty text and the client's "undefined" and "null" mean no value
        /// </summary>
        public static bool IsUndefined(this string value)
            => string.IsNullOrWhiteSpace(value) || value == "undefined" || value == "null";

        /// <summary>
        /// camelCase field name of the client to the C# property name
        /// </summary>
        public static string UpperFirstChar(this string value)
            => string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value[1..];
    }
}
