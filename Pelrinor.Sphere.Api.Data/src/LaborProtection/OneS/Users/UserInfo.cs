/*
 * Holds a person's identity data (Uid, personal code, full name, birth date, gender, Snils and a
 * maternity-leave flag) and a non-serialized Info label that joins the name with the Uid.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;

/// <summary>
/// ФИО
/// </summary>
public class UserInfo
{
    /// <summary>
    /// Guid пользователя 1С
    /// </summary>
    public Guid Uid { get; set; }

    public string PersonalCode { get; set; }

    public string LastName { get; set; }

    public string FirstName { get; set; }

    public string MiddleName { get; set; }

    public DateTimeOffset DateOfBirth { get; set; }

    /// <summary>
    /// Nullable, so null leaves gender unset, distinct from false.
    /// </summary>
    public bool? IsMale { get; set; }

    public string Snils { get; set; }
    
    /// <summary>
    /// В декрете
    /// </summary>
    public bool? InMaternityLeave { get; set; }

    [JsonIgnore]
    public string Info => $"{LastName} {FirstName} {MiddleName} ({Uid})";
}
