/*
 * Carries a login with its current password and a new password.
 */
namespace Pelrinor.Sphere.Api.Data.Users;

public class UserLogin
{
    public string Login { get; set; }
    public string Password { get; set; }
    public string NewPassword { get; set; }
}
