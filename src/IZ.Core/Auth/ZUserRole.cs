namespace IZ.Core.Auth;

/// <summary>What an account may do, in rising order: roles are compared with &lt; and &gt;.</summary>
public enum ZUserRole
{
    /// <summary>No account.</summary>
    Visitor = 0,

    /// <summary>An account the app made for its install, with no sign-up yet.</summary>
    Lvl10_Virtual = 10,

    /// <summary>Signed up; the email address is not confirmed yet.</summary>
    Unconfirmed = 20,

    /// <summary>A confirmed user.</summary>
    Lvl30_Registered = 30,

    Subscriber = 40,
    Moderator = 50,
    Admin = 60,
}
