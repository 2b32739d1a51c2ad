namespace Pelrinor.Sphere.Api.Data.LaborProtection;

/// <summary>
/// Информация об обслужебованных по годам
/// </summary>
public class CheckedByYear
{
    /// <summary>
    /// Год
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Кол-во проверенных
    /// </summary>
    public int Checked { get; set; }
}
