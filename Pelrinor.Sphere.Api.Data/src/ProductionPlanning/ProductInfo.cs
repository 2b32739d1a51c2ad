/*
 * Carries a product code, order and count with an optional completion date.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class ProductInfo
{
    public string Code { get; set; }
    public string OrderNumber { get; set; }
    public int Count { get; set; }
    [JsonIgnore]
    public DateOnly? DateOnlyComplete { get; set; }
    /// <summary>
    /// Serialized in place of the ignored DateOnlyComplete; yields that date at midnight, or null
    /// when unset.
    /// </summary>
    public DateTime? DateComlete => DateOnlyComplete?.ToDateTime(new TimeOnly());
}
