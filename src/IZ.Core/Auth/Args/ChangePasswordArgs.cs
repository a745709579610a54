namespace IZ.Core.Auth.Args;

public class ChangePasswordArgs
{
    /// <summary>The account's email address, for a forgotten password.</summary>
    public string? Email { get; set; }

    /// <summary>The emailed reset token; absent on the call that asks for it.</summary>
    public string? Token { get; set; }

    /// <summary>The new password.</summary>
    public string? Password { get; set; }
}
