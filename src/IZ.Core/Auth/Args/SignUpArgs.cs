/*
 * Carries the email, username and password of a new sign-up.
 */
namespace IZ.Core.Auth.Args;

public class SignUpArgs
{
    public string Email { get; set; } = "";

    public string Username { get; set; } = "";

    public string Password { get; set; } = "";
}
