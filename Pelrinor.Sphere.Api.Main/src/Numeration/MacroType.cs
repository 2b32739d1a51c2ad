namespace Pelrinor.Sphere.Api.Main.Services.Numeration;

/// <summary>
/// Вид счетчика нумератора (DocNumerationCounters.MacroType), как его считает
/// DocNumeration.GetNextDocCounter
/// </summary>
public enum MacroType
{
    /// <summary>
    /// Годовая с нумерацией по дням: в новый день счетчик пропускает два номера
    /// </summary>
    Numbers = 2
}
