/*
 * Binds lazy-load paging, sorting and filter arguments from JSON, where the JsonPropertyName
 * attributes map the keys rows, first, sortField, sortOrder, filters, matchMode, value and
 * operator onto differently named properties.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Extensions;

public class LazyLoadArgs
{
    [JsonPropertyName("rows")]
    public int? Count { get; set; }

    [JsonPropertyName("first")]
    public int? Offset { get; set; }

    [JsonPropertyName("sortField")]
    public string SortField { get; set; }

    [JsonPropertyName("sortOrder")]
    public int? SortOrder { get; set; }

    [JsonPropertyName("filters")]
    public Dictionary<string, LazyLoadFilter> Filters { get; set; }
}

public class LazyLoadFilter
{
    [JsonPropertyName("matchMode")]
    public string ConditionName { get; set; }

    /// <summary>
    /// Value is typed object, so System.Text.Json fills it with a JsonElement rather than a typed
    /// value.
    /// </summary>
    [JsonPropertyName("value")]
    public object Value { get; set; }

    [JsonPropertyName("operator")]
    public string Operator { get; set; }
}
