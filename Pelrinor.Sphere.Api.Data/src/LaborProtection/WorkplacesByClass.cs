namespace Pelrinor.Sphere.Api.Data.LaborProtection;

/// <summary>
/// Рабочие места по классам
/// </summary>
public class WorkplacesByClass
{
    /// <summary>
    /// Класс условий труда
    /// </summary>
    public double Class { get; set; }

    /// <summary>
    /// Кол-во рабочих мест
    /// </summary>
    public int Workplaces { get; set; }
}
