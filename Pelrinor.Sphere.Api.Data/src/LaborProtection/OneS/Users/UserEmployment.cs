using System.Text.Json.Serialization;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;

/// <summary>
/// Трудоустройство
/// </summary>
public class UserEmployment
{
    /// <summary>
    /// Принята: string
    /// ---------------------
    /// Уволена: DateTimeOffset?
    /// <para/>
    /// если null - основное место работы
    /// </summary>
    public string Employment { get; set; }

    /// <summary>
    /// Подразделение
    /// </summary>
    public DepartmentInfo Department { get; set; }
    
    /// <summary>
    /// Таб. номер
    /// </summary>
    public string PersonnelNumber { get; set; }
    
    /// <summary>
    /// Должность
    /// </summary>
    public string JobTitle { get; set; }

    /// <summary>
    /// Является главсным в подразделении
    /// </summary>
    public bool IsHead { get; set; }

    /// <summary>
    /// Является основным местом работы
    /// </summary>
    public bool IsPrimary => string.IsNullOrEmpty(Employment) || Employment.ToLower() == "основное место работы";

    /// <summary>
    /// Дата Принята: из строки
    /// Дата Уволена: из prod_EmploymentPeriodTypes.Dismissal
    /// <para/>
    /// если null - основное место работы
    /// </summary>
    public DateTimeOffset EmploymentDate { get; set; }

    /// <summary>
    /// Адрес фактического проживания
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Throws if Department is null, because Department.Info is read without a check.
    /// </summary>
    [JsonIgnore]
    public string Info => JobTitle + " в " + Department.Info;
}
