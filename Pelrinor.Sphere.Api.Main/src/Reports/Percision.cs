namespace Pelrinor.Sphere.Api.Main.Services.Reports;

/// <summary>
/// Сравнение дат отчетов с точностью до секунды: время из базы и время периода расходятся в
/// долях секунды. Пустая дата ни с чем не сравнима.
/// </summary>
public static class Percision
{
    public static bool LessOrEqual(DateTimeOffset? date, DateTimeOffset? bound)
        => date.HasValue && bound.HasValue
           && date.Value.ToUnixTimeSeconds() <= bound.Value.ToUnixTimeSeconds();
}
