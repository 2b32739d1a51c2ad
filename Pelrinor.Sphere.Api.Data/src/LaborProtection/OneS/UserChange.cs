/*
 * Describes one user change: its UsersActionTypes kind, the employment before and after
 * (FromEmployment, ToEmployment), and the new UserInfo.
 */
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;

namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS;

/// <summary>
/// Изменение пользователя
/// </summary>
public class UserChange
{
    public UsersActionTypes ActionType { get; set; }

    public UserEmployment FromEmployment { get; set; }
    public UserEmployment ToEmployment { get; set; }
    
    public UserInfo NewInfo { get; set; }
}
