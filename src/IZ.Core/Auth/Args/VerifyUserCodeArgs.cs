namespace IZ.Core.Auth.Args;

public class VerifyUserCodeArgs
{
    public string Email { get; set; } = "";

    /// <summary>The code emailed at sign-up.</summary>
    public string Code { get; set; } = "";
}
