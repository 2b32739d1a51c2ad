namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

/// <summary>
/// A stock receipt of a component against an order, with its quantity and date.
/// </summary>
public class PpReceipt
{
    public int Id { get; set; }
    public string Order { get; set; }
    public string Code { get; set; }
    /// <summary>
    /// Количество по ТЗ в партии
    /// </summary>
    public int Count { get; set; }
    public string Transit { get; set; }
    public DateTime Date { get; set; }
}
