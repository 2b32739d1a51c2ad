using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions;

/// <summary>
/// Статус замечания
/// </summary>
public enum AdmonitionStatus
{
    /// <summary>
    ///     Новое
    /// </summary>
    [Description("Новое")]
    New = 0,

    /// <summary>
    ///     В работе
    /// </summary>
    [Description("В работе")]
    InWork = 1,

    /// <summary>
    ///     Даны решения
    /// </summary>
    [Description("Даны решения")]
    DecisionsAdded = 2,

    /// <summary>
    ///     Просрочено
    /// </summary>
    [Description("Просрочено")]
    Expired = 4,

    /// <summary>
    ///     Закрыто
    /// </summary>
    [Description("Закрыто")]
    Closed = 8,
}
