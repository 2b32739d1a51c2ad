using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.Sout;

/// <summary>
///     Праава доступа к Варианту СОУТ
/// </summary>
public class SoutRight
{
    /// <summary>
    ///     Системный Id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    ///     Подразделение
    /// </summary>
    public LpOrgBranch OrgBranch { get; set; }

    /// <summary>
    ///     Доступ пользователя: чтение
    /// </summary>
    public bool CanRead { get; set; }

    /// <summary>
    ///     Доступ пользователя: запись
    /// </summary>
    public bool CanWrite { get; set; }
    
    /// <summary>
    ///     Доступ пользователя: запись для Х и ПФ
    /// </summary>
    public bool CanWriteProffRisk { get; set; }
    
    /// <summary>
    ///     Доступ пользователя: удаление
    /// </summary>
    public bool CanDelete { get; set; }
}
