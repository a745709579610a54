using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Threading.Tasks;
using IZ.Core.Auth;
using IZ.Core.Auth.Args;
using IZ.Core.Contexts;
using IZ.Core.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Auth;
using Veldetro.Core.Shell;
using Veldetro.Core.Users;
using Veldetro.Core.Users.Installs;
using Xunit;

namespace Veldetro.Core.Tests;

public class AuthMutationTests
{
    /// <summary>
    /// Built per test instance, so no data or outbox carries over between tests.
    /// </summary>
    readonly ZContext _server = TestApp.Create(s => s.AddServerStandIns());

    /// <summary>
    /// A new context has its own identity but shares the server's app, and with it the data and the
    /// accounts service.
    /// </summary>
    ZContext Client() => new(_server.App);

    /// <summary>
    /// Messages are kept in sending order, so Last and First pick the newest and oldest mail to an
    /// address.
    /// </summary>
    List<(string To, string Subject, string Secret)> Outbox => _server.GetRequiredService<TuneAuthenticator.Accounts>().Outbox;

    static AuthMutation Auth(IZContext context) => context.BeginRequest<AuthMutation>();

    /// <summary>
    /// The email and password are both derived from the name, so a user named n logs in with
    /// "password-" + n. The returned client is left signed in as that user, and a given install is
    /// recorded as a UserInstall row.
    /// </summary>
    async Task<(ZContext, TuneSession)> SignedUp(string name, Installation? install = null)
    {
        var client = Client();
        var session = await Auth(client).SignUp(new SignUpArgs { Email = name + "@example.org", Username = name, Password = "password-" + name }, install).Execute();
        return (client, session);
    }

    /// <summary>
    /// The role is raised on the user object itself, then the client logs in again, so it holds a
    /// session issued after the change.
    /// </summary>
    async Task<ZContext> Admin()
    {
        var (client, session) = await SignedUp("root");
        session.User.Role = ZUserRole.Admin;
        await Auth(client).Login(new LoginArgs { Username = "root", Password = "password-root" }).Execute();
        return client;
    }

    [Fact]
    public async Task SignUpLogInRenewAndLogOut()
    {
        var install = new Installation { ClientId = "phone" };
        var (client, session) = await SignedUp("ann", install);
        // A fresh sign-up starts unconfirmed, and the client is signed in as the new user straight
        // away.
        Assert.Equal((ZUserRole.Unconfirmed, "ann"), (session.User.Role, session.User.Username));
        Assert.Equal(session.User.Id, ZContexts.CurrentUserId(client));
        Assert.Equal("phone", Assert.Single(_server.Data.Rows<UserInstall>()).ClientId);

        // CurrentUser hands back the same user object and attaches the install sent with this
        // request.
        var current = await Auth(client).CurrentUser(install).Execute();
        Assert.Same(session.User, current);
        Assert.Equal("phone", current.CurrentRequestInstall!.ClientId);

        var renewed = await Auth(client).RenewSession(session.AccessToken, session.RefreshToken).Execute();
        Assert.NotEqual(session.RefreshToken, renewed.AccessToken);
        // Renewal needs the matching access token as well: a valid refresh token paired with a
        // wrong access token is refused.
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(client).RenewSession("old", renewed.RefreshToken).Execute());

        await Auth(client).Logout().Execute();
        Assert.False(ZContexts.IsLoggedIn(client));
        // After logout a second logout is unauthorized, and both CurrentUser and renewal with the
        // latest tokens fail authentication.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(client).Logout().Execute());
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(client).CurrentUser().Execute());
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(client).RenewSession(renewed.AccessToken, renewed.RefreshToken).Execute());

        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(client).Login(new LoginArgs { Username = "ann", Password = "wrong-password" }).Execute());
        // Login accepts the email in place of the username, and compares it case-insensitively.
        // The same install does not add a second row.
        var again = await Auth(client).Login(new LoginArgs { Username = "ANN@example.org", Password = "password-ann" }, install).Execute();
        Assert.Same(session.User, again.User);
        Assert.Single(_server.Data.Rows<UserInstall>());
    }

    [Fact]
    public async Task SignUpRefusesTakenOrMalformedAccountsAndStaleTerms()
    {
        await SignedUp("ann");
        // Every call must throw ParameterZException. The terms version and its acceptance go in as
        // the fourth and fifth SignUp arguments.
        async Task Refused(string email, string name, string password, string? terms = null, bool? accepted = null) =>
            await Assert.ThrowsAsync<ParameterZException>(() => Auth(Client()).SignUp(new SignUpArgs { Email = email, Username = name, Password = password }, null, null, terms, accepted).Execute());
        // The refused cases in order are: a taken email; a username that differs from a taken one
        // only in case; an email with no at sign; a one-letter username; a short password; an
        // outdated terms version; and the current terms left unaccepted.
        await Refused("ann@example.org", "bob", "password1");
        await Refused("bob@example.org", "Ann", "password1");
        await Refused("bob", "bob", "password1");
        await Refused("bob@example.org", "b", "password1");
        await Refused("bob@example.org", "bob", "short");
        await Refused("bob@example.org", "bob", "password1", "2020-01", true);
        await Refused("bob@example.org", "bob", "password1", TuneAuthenticator.TermsVersion, false);
        // Sign-up succeeds only with the current TermsVersion accepted.
        var accepted = await Auth(Client()).SignUp(new SignUpArgs { Email = "bob@example.org", Username = "bob", Password = "password1" }, null, null, TuneAuthenticator.TermsVersion, true).Execute();
        Assert.Equal("bob", accepted.User.Username);
    }

    [Fact]
    public async Task VirtualAccountBecomesTheSignedUpOne()
    {
        var client = Client();
        // A virtual guest row is stored, and the client's identity carries that guest's id as its
        // name-identifier claim.
        var guest = new TuneUser { Username = "guest-1", Role = ZUserRole.Lvl10_Virtual, Context = client };
        await client.Data.AddAsync(guest);
        client.CurrentIdentity = new ZIdentity(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, guest.Id)], "test")));
        var session = await Auth(client).SignUp(new SignUpArgs { Email = "g@example.org", Username = "gina", Password = "password1" }).Execute();
        // Sign-up upgrades the existing guest object to Unconfirmed instead of creating a new
        // user.
        Assert.Same(guest, session.User);
        Assert.Equal(ZUserRole.Unconfirmed, guest.Role);
    }

    [Fact]
    public async Task NameAndPasswordChangeAndEmailIsConfirmed()
    {
        var (client, session) = await SignedUp("ann");
        await SignedUp("bob");
        Assert.Equal("anna", (await Auth(client).UserChangeName(new ChangeUsernameArgs { Username = "anna" }).Execute()).Username);
        // A rename is refused when another user already holds the name in any letter case.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(client).UserChangeName(new ChangeUsernameArgs { Username = "BOB" }).Execute());

        var change = new ChangePasswordArgs { Password = "new-password" };
        // A signed-in password change needs the current password as its second argument.
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(client).UserChangePassword(change, "wrong").Execute());
        await Auth(client).UserChangePassword(change, "password-ann").Execute();
        await Auth(client).Login(new LoginArgs { Username = "anna", Password = "new-password" }).Execute();

        var stranger = Client();
        // With only an email, the call returns null and mails a reset token to that address.
        Assert.Null(await Auth(stranger).UserChangePassword(new ChangePasswordArgs { Email = "ann@example.org" }).Execute());
        string token = Outbox.Last(m => m.To == "ann@example.org").Secret;
        // A token is bound to the address it was sent to, and it works once only, as the next
        // refusal shows.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(stranger).UserChangePassword(new ChangePasswordArgs { Email = "bob@example.org", Token = token, Password = "hijacked1" }).Execute());
        await Auth(stranger).UserChangePassword(new ChangePasswordArgs { Email = "ann@example.org", Token = token, Password = "reset-password" }).Execute();
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(stranger).UserChangePassword(new ChangePasswordArgs { Email = "ann@example.org", Token = token, Password = "again-password" }).Execute());
        // After the reset, the earlier password no longer logs in.
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(stranger).Login(new LoginArgs { Username = "anna", Password = "new-password" }).Execute());
        await Auth(stranger).Login(new LoginArgs { Username = "anna", Password = "reset-password" }).Execute();

        // The oldest mail to the address is the sign-up code, sent before any reset mail.
        string code = Outbox.First(m => m.To == "ann@example.org").Secret;
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(stranger).UserVerify(new VerifyUserCodeArgs { Email = "ann@example.org", Code = "x" }).Execute());
        // A correct code raises the role to Lvl30_Registered. A wrong code, or a reused one, is
        // refused.
        Assert.Equal(ZUserRole.Lvl30_Registered, (await Auth(stranger).UserVerify(new VerifyUserCodeArgs { Email = "ann@example.org", Code = code }, "/home").Execute()).Role);
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(stranger).UserVerify(new VerifyUserCodeArgs { Email = "ann@example.org", Code = code }).Execute());
    }

    [Fact]
    public async Task DownloadSignUpCompletesThroughTheEmailedLink()
    {
        var visitor = Client();
        Assert.Equal(TuneAuthenticator.TermsVersion, await Auth(visitor).SignupTermsVersion().Execute());
        // A resend before any request has been made is refused.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(visitor).ResendDownloadSignup(new DownloadSignupRequest { Email = "v@example.org" }).Execute());
        var sent = await Auth(visitor).RequestDownloadSignup(new DownloadSignupRequest { Email = "v@example.org", Next = "/help/scales.pdf" }).Execute();
        Assert.Equal("Sent", sent.Status);
        var resent = await Auth(visitor).ResendDownloadSignup(new DownloadSignupRequest { Email = "v@example.org" }).Execute();
        // A resend keeps the Next path of the first request, and both mails carry the same token.
        Assert.Equal(("Resent", "/help/scales.pdf"), (resent.Status, resent.Next));
        var token = Outbox[^1].Secret;
        Assert.Equal(token, Outbox[^2].Secret);

        Assert.Equal("Pending", (await Auth(visitor).InspectDownloadSignup(new DownloadSignupCapability { Token = token }).Execute()).Status);
        var completion = new DownloadSignupCompletion { Token = token, Username = "vic", Password = "password1" };
        // Completion without a terms version is refused, even with a valid token.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(visitor).CompleteDownloadSignup(completion).Execute());
        completion.TermsVersion = TuneAuthenticator.TermsVersion;
        var session = await Auth(visitor).CompleteDownloadSignup(completion).Execute();
        // Completing the request yields a registered account under the requested email and signs
        // the visitor in, with no separate verify step.
        Assert.Equal((ZUserRole.Lvl30_Registered, "v@example.org"), (session.User.Role, session.User.Email));
        Assert.True(ZContexts.IsLoggedIn(visitor));
        Assert.Equal("Completed", (await Auth(visitor).InspectDownloadSignup(new DownloadSignupCapability { Token = token }).Execute()).Status);
        // A completed token cannot be used again, and an unknown token is refused when inspected.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(visitor).CompleteDownloadSignup(completion).Execute());
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(visitor).InspectDownloadSignup(new DownloadSignupCapability { Token = "nope" }).Execute());

        await Auth(visitor).RequestDownloadSignup(new DownloadSignupRequest { Email = "v@example.org" }).Execute();
        var twice = new DownloadSignupCompletion { Token = Outbox[^1].Secret, Username = "vic2", Password = "password1", TermsVersion = TuneAuthenticator.TermsVersion };
        // A new request for an email that already has an account hands out a token, but that token
        // cannot complete.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(visitor).CompleteDownloadSignup(twice).Execute());
    }

    [Fact]
    public async Task AdminSetsRolesAndFlagsWithinTheLimits()
    {
        var admin = await Admin();
        var (user, session) = await SignedUp("ann");
        string id = session.User.Id;
        var rootId = ZContexts.CurrentUserId(admin)!;

        // The third argument carries a reason for the role change.
        Assert.Equal(ZUserRole.Subscriber, (await Auth(admin).SetUserRole(id, ZUserRole.Subscriber, "paid by invoice").Execute()).Role);
        // Admins cannot grant Moderator, set the virtual role, or change their own role. A
        // non-admin is unauthorized.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).SetUserRole(id, ZUserRole.Moderator).Execute());
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).SetUserRole(id, ZUserRole.Lvl10_Virtual).Execute());
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).SetUserRole(rootId, ZUserRole.Subscriber).Execute());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(user).SetUserRole(id, ZUserRole.Subscriber).Execute());

        // The third argument must match the user's current FlagVal. Once Author is set, the stale
        // 0 in the next call is refused.
        var author = await Auth(admin).SetUserAuthor(id, true, 0).Execute();
        Assert.Equal(TuneUserFlag.Author, author.Flags);
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).SetUserAuthor(id, false, 0).Execute());
        // The flag name is trimmed and matched without regard to case.
        var both = await Auth(admin).SetUserServerFlag(id, " internal ", true, author.FlagVal).Execute();
        Assert.Equal(TuneUserFlag.Author | TuneUserFlag.Internal, both.Flags);
        // The refused values are: a flag not settable here, a combination, None, a number, and an
        // unknown name.
        foreach (var flag in new[] { "PlayedSong", "Author,Internal", "None", "7", "nope" })
            await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).SetUserServerFlag(id, flag, true, both.FlagVal).Execute());

        // A role taken away counts at once, whatever the session still claims.
        _server.Data.Find<TuneUser>(id)!.Role = ZUserRole.Lvl30_Registered;
        // The admin account is demoted in the data only. Its next call is refused even though its
        // session was issued when it was admin.
        var moderator = _server.Data.Find<TuneUser>(rootId)!;
        moderator.Role = ZUserRole.Moderator;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(admin).SetUserRole(id, ZUserRole.Subscriber).Execute());
        moderator.Role = ZUserRole.Admin;
        // A target who is a moderator is out of reach of role changes.
        _server.Data.Find<TuneUser>(id)!.Role = ZUserRole.Moderator;
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).SetUserRole(id, ZUserRole.Subscriber).Execute());
    }

    [Fact]
    public async Task AdminMigratesAnAccountIntoAnother()
    {
        var admin = await Admin();
        var (_, old) = await SignedUp("old", new Installation { ClientId = "tablet" });
        var (_, kept) = await SignedUp("kept");
        await Auth(admin).SetUserServerFlag(old.User.Id, "Author", true, 0).Execute();
        // Migrating an account into itself is a parameter error. A missing source id raises
        // KeyNotFoundException.
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(admin).MigrateUser(kept.User.Id, kept.User.Id).Execute());
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Auth(admin).MigrateUser("missing", kept.User.Id).Execute());

        var merged = await Auth(admin).MigrateUser(old.User.Id, kept.User.Id).Execute();

        // The kept account's object survives and gains the old account's flags and installs. The
        // old row is deleted, so its login fails.
        Assert.Same(kept.User, merged);
        Assert.Equal(TuneUserFlag.Author, merged.Flags);
        Assert.Equal(kept.User.Id, _server.Data.Rows<UserInstall>().Single(i => i.ClientId == "tablet").UserId);
        Assert.Null(_server.Data.Find<TuneUser>(old.User.Id));
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(Client()).Login(new LoginArgs { Username = "old", Password = "password-old" }).Execute());
    }

    [Fact]
    public async Task TrafficIsTypedFromTheAccountTheInstallAndTheClaims()
    {
        var (client, session) = await SignedUp("ann", new Installation { ClientId = "phone" });
        var user = session.User;
        // With no claims, the traffic type is external, while the metric type is unknown.
        // TrafficTags adds traffic_type to the given tags but leaves an existing value alone.
        Assert.Equal("external", AuthMutation.TrafficType(client, user));
        Assert.Equal("unknown", AuthMutation.MetricTrafficType(client, user));
        Assert.Equal(new Dictionary<string, object> { ["traffic_type"] = "unknown", ["a"] = 1 }, AuthMutation.TrafficTags(client, user, new() { ["a"] = 1 }));
        Assert.Equal("kept", AuthMutation.TrafficTags(client, user, new() { ["traffic_type"] = "kept" })["traffic_type"]);

        ZIdentity Claimed(params Claim[] claims) => new(new ClaimsPrincipal(new ClaimsIdentity(claims, "test")));
        client.CurrentIdentity = Claimed(new Claim("chordzy:traffic_type", "external"));
        Assert.Equal(("external", "external"), (AuthMutation.TrafficType(client, user), AuthMutation.MetricTrafficType(client, user)));
        // The test_traffic claim excludes the install and makes the metric type internal.
        client.CurrentIdentity = Claimed(new Claim("chordzy:test_traffic", "1"));
        Assert.True(AuthMutation.ExcludesInstall(client, user));
        Assert.Equal("internal", AuthMutation.MetricTrafficType(client, user));

        user.Role = ZUserRole.Moderator;
        // With no user the type stays external, and a moderator account counts as internal.
        Assert.Equal(("external", "internal"), (AuthMutation.TrafficType(client, null), AuthMutation.TrafficType(client, user)));
        user.Role = ZUserRole.Unconfirmed;
        user.Flags = TuneUserFlag.Internal;
        // Logging in while the account has the Internal flag stamps the install's InternalSince.
        var signedIn = await Auth(client).Login(new LoginArgs { Username = "ann", Password = "password-ann" }, new Installation { ClientId = "phone" }).Execute();
        Assert.NotNull(signedIn.Install!.InternalSince);
        user.Flags = TuneUserFlag.None;
        client.CurrentIdentity = Claimed();
        // Once the install is stamped, the metric type stays internal after the flag and claims
        // are cleared.
        Assert.Equal("internal", AuthMutation.MetricTrafficType(client, user));
    }

    [Fact]
    public async Task AttributionIsKeptOnlyWhenItChanges()
    {
        var install = new UserInstall();
        // ApplyAttribution returns true only when a stored value changes. A blank value is
        // ignored, and fields set earlier stay in place.
        Assert.True(install.ApplyAttribution(new InstallAttribution { Campaign = "spring", Gclid = "g1" }));
        Assert.False(install.ApplyAttribution(new InstallAttribution { Campaign = "spring", GaClientId = " " }));
        Assert.True(install.ApplyAttribution(new InstallAttribution { GaClientId = "ga" }));
        Assert.Equal(("spring", "g1", "ga"), (install.Campaign, install.Gclid, install.GaClientId));
        // MarkInternal reports a change only the first time.
        Assert.True(install.MarkInternal());
        Assert.False(install.MarkInternal());

        var client = Client();
        await Auth(client).SignUp(new SignUpArgs { Email = "a@example.org", Username = "ann", Password = "password1" }, new Installation { ClientId = "web" }, new InstallAttribution { Campaign = "fall" }).Execute();
        Assert.Equal("fall", _server.Data.Rows<UserInstall>().Single().Campaign);
        // A blank ClientId is refused as an authentication failure.
        await Assert.ThrowsAsync<AuthenticationException>(() => Auth(client).CurrentUser(new Installation { ClientId = " " }).Execute());
    }

    [Fact]
    public async Task LogFileReplacesTheUsersOwnCopy()
    {
        var (ann, _) = await SignedUp("ann", new Installation { ClientId = "shared-pc" });
        var (bob, _) = await SignedUp("bob", new Installation { ClientId = "shared-pc" });
        const string first = "2026-12-01 10:00:00.000 +00:00 [INF] started\n2026-12-01 10:00:01.500 +00:00 [ERR] failed\nSystem.Exception: boom\n   at Main()\n\n2026-12-01 10:00:02.000 +00:00 [WRN] slow";
        var entries = await Auth(ann).SubmitLogFile("app.log", "shared-pc", first).Execute();
        Assert.Equal([(1, "INF", "started"), (2, "ERR", "failed\nSystem.Exception: boom\n   at Main()"), (6, "WRN", "slow")],
            entries.Select(e => (e.LineNumber, e.Level!, e.Message)));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 1, 500, TimeSpan.Zero), entries[1].Time);

        // Bob's copy from the same install keeps clear of the line numbers Ann logged.
        var bobs = await Auth(bob).SubmitLogFile("app.log", "shared-pc", "orphan line\n" + first).Execute();
        Assert.Equal([3, 7], bobs.Select(e => e.LineNumber));

        var replaced = await Auth(ann).SubmitLogFile("app.log", "shared-pc", first.Replace("slow", "slower") + "\n2026-12-01 10:00:09 [DBG] more\n2026-12-01 10:00:10 [DBG] most").Execute();
        Assert.Equal([1, 2, 6, 8], replaced.Select(e => e.LineNumber));
        Assert.Equal(6, _server.Data.Rows<LogEntry>().Count());
        Assert.Equal(["failed\nSystem.Exception: boom\n   at Main()", "slow"], _server.Data.Rows<LogEntry>().Where(e => e.UserId == bobs[0].UserId).Select(e => e.Message));

        // The refused submissions are: an install the user does not have; a blank file name; text
        // over MaxLogFileLength; and no signed-in user.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(ann).SubmitLogFile("app.log", "other-pc", first).Execute());
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(ann).SubmitLogFile(" ", "shared-pc", first).Execute());
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(ann).SubmitLogFile("app.log", "shared-pc", new string('x', AuthMutation.MaxLogFileLength + 1)).Execute());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(Client()).SubmitLogFile("app.log", "shared-pc", first).Execute());
    }

    [Fact]
    public async Task CheckoutUrlPointsAtTheAppsSite()
    {
        var (client, session) = await SignedUp("ann");
        var url = await Auth(client).SubscriptionCheckout("student", "/account").Execute();
        // The return path is URL-escaped, so "/account" becomes "%2Faccount". The user id is the
        // caller's own.
        Assert.Equal($"http://localhost:5000/checkout?plan=student&user={session.User.Id}&return=%2Faccount", url);
        // Users cannot start a checkout for someone else, though an admin can. A blank plan and a
        // signed-out client are refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(client).SubscriptionCheckout("student", null, "someone-else").Execute());
        await Assert.ThrowsAsync<ParameterZException>(() => Auth(client).SubscriptionCheckout(" ").Execute());
        var admin = await Admin();
        Assert.Contains("user=" + session.User.Id, await Auth(admin).SubscriptionCheckout("student", null, session.User.Id).Execute());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Auth(Client()).SubscriptionCheckout("student").Execute());
    }
}
