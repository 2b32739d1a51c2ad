using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments.Domains;

/// <summary>
/// Информация об участке
/// </summary>
public class DepDomainInfo
{
    /// <summary>
    /// Guid подразделения
    /// </summary>
    public Guid DepUid { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Display text in the form "Code Name"; not serialized.
    /// </summary>
    [JsonIgnore]
    public string Info => Code + " " + Name;
}
