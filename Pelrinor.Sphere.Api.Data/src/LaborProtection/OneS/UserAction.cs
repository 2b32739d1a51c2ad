/*
 * A UserInfo extended with the list of UserChange entries for that user.
 */
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS;

/// <summary>
/// Событие пользователя
/// </summary>
public class UserAction : UserInfo
{
    public List<UserChange> Actions { get; set; }
}
