/*
 * Carries the new username an account asks to take.
 */
namespace IZ.Core.Auth.Args;

public class ChangeUsernameArgs
{
    public string Username { get; set; } = "";
}
