namespace IZ.Core.Auth.Args;

public class LoginArgs
{
    /// <summary>The username or the email address.</summary>
    public string Username { get; set; } = "";

    public string Password { get; set; } = "";
}
