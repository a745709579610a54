using System.Threading.Tasks;
using IZ.Core.Auth.Args;
using Veldetro.Core.Users;
using Veldetro.Core.Users.Installs;

namespace Veldetro.Core.Auth;

/// <summary>The sign-in service: accounts, passwords, sessions, emailed codes and roles. Calls that sign
/// in or out set the calling context's identity.</summary>
public interface ITuneAuthenticator
{
    Task<TuneSession> SignUp(SignUpArgs args, Installation? install, string? termsVersion, bool? termsAccepted, string? next);
    Task<TuneSession> Login(LoginArgs args, Installation? install);
    Task<TuneSession> Logout(Installation? install);

    /// <summary>Signs an install in as its virtual account (made on its first start), before any sign-up.</summary>
    Task<TuneSession> SignInVirtual(Installation install);
    Task<TuneSession> RenewSession(string accessToken, string refreshToken);

    Task<TuneUser> ChangeUsername(ChangeUsernameArgs args);

    /// <summary>A forgotten password: without a token, emails one and changes nothing; with it, sets the password.</summary>
    Task<TuneUser> ChangePassword(ChangePasswordArgs args);

    Task<TuneUser> ChangeOwnPassword(ChangePasswordArgs args, string currentPassword);

    /// <summary>Confirms an email address with the code sent at sign-up.</summary>
    Task<TuneUser> Verify(VerifyUserCodeArgs args, string? next);

    /// <summary>Moves everything the old account owns to the new one.</summary>
    Task<TuneUser> MigrateUser(TuneUser oldUser, TuneUser newUser);

    Task<TuneUser> SetUserRole(ChangeUserRoleArgs args);

    Task<DownloadSignupResult> RequestDownloadSignup(DownloadSignupRequest request, bool resend = false);
    Task<DownloadSignupResult> InspectDownloadSignup(DownloadSignupCapability request);
    Task<TuneSession> CompleteDownloadSignup(DownloadSignupCompletion request);

    /// <summary>The version of the terms a sign-up accepts.</summary>
    Task<string> SignupTermsVersion();
}
