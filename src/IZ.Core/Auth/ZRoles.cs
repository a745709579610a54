namespace IZ.Core.Auth;

public static class ZRoles
{
    /// <summary>An account the app made for its install, not signed up.</summary>
    public static bool IsVirtualUser(ZUserRole role) => role == ZUserRole.Lvl10_Virtual;

    /// <summary>An account a person signed up for.</summary>
    public static bool IsRealUser(ZUserRole role) => role >= ZUserRole.Unconfirmed;
}
