/*
 * Names an account by its id and the role to give it.
 */
namespace IZ.Core.Auth.Args;

public class ChangeUserRoleArgs
{
    public string UserId { get; set; } = "";

    public ZUserRole Role { get; set; }
}
