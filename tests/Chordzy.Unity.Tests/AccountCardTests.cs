/*
 * Drives the account card and the sign-up and confirm-email pages of a started app by element
 * name. It then checks both the labels shown and what the app's data and session hold. Each test
 * gets a fresh StartedApp, which Dispose tears down. An element counts as shown only when its
 * resolved display is Flex.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Auth.Args;
using UnityEngine.UIElements;
using Veldetro.Core.Auth;
using Veldetro.Core.Users;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U12: the my-account card, through the start.</summary>
public sealed class AccountCardTests : IDisposable
{
    /// <summary>
    /// Not readonly: the notification test disposes this app and assigns a new one, and Dispose
    /// then tears down that one.
    /// </summary>
    StartedApp _app = new();

    public void Dispose() => _app.Dispose();

    VisualElement Card => _app.Find<VisualElement>("currentUserCard");

    string Text(string name) => Card.Q<TextElement>(name).text;

    bool Shown(string name) => Card.Q<VisualElement>(name).resolvedStyle.display == DisplayStyle.Flex;

    [Fact]
    public void AGuestSeesTheirGreetingWhatToPlayNextAndCanSetTargets()
    {
        _app.Open("account/me");
        StartedApp.Until(() => Text("nextBtn") == "Next: Ode to Joy");
        Assert.EndsWith(", " + _app.Tune.Me.CurrentUser.Username, Text("welcomeLbl"));
        Assert.Equal("Nothing played today yet", Text("todayLbl"));
        Assert.Equal("Not played yet", Text("nextReason"));
        Assert.True(Shown("virtualUser"));
        Assert.False(Shown("realUser"));
        Assert.False(Shown("freezeBtn"));

        _app.Press("minutesMore");
        _app.Press("daysLess");
        StartedApp.Until(() => _app.Tune.Data.Find<TuneUser>(_app.Tune.Me.CurrentUser.Id).Stats.Targets is { MinutesPerDay: 11, DaysPerWeek: 4 });

        _app.Press("nextBtn");
        StartedApp.Until(() => _app.Tune.Navigator.CurrentPage?.Path == "sheet-music/beethoven/ode-to-joy");
    }

    [Fact]
    public void TheNotificationButtonSubscribesAndUnsubscribes()
    {
        // The variable is set only while the new app is constructed. The push row still appears
        // after it is cleared, so the app has taken the key by the end of start-up.
        _app.Dispose();
        Environment.SetEnvironmentVariable("CHORDZY_VAPID_PUBLIC_KEY", "BPublicKey");
        _app = new StartedApp();
        Environment.SetEnvironmentVariable("CHORDZY_VAPID_PUBLIC_KEY", null);
        _app.Open("account/me");
        StartedApp.Until(() => Shown("browserPush") && Text("browserPushBtn") == "Enable notifications");
        _app.Press("browserPushBtn");
        StartedApp.Until(() => Text("browserPushBtn") == "Turn off notifications");
        // Subscribing stores a BrowserPush value on the user's row, and unsubscribing sets it back
        // to null.
        Assert.NotNull(_app.Tune.Data.Find<TuneUser>(_app.Tune.Me.CurrentUser.Id).BrowserPush);
        _app.Press("browserPushBtn");
        StartedApp.Until(() => Text("browserPushBtn") == "Enable notifications");
        Assert.Null(_app.Tune.Data.Find<TuneUser>(_app.Tune.Me.CurrentUser.Id).BrowserPush);
    }

    [Fact]
    public void ASignUpIsConfirmedWithTheMailedCode()
    {
        _app.Open("auth/signup");
        var form = _app.Find<VisualElement>("signup");
        (form.Q<TextField>("email").value, form.Q<TextField>("username").value, form.Q<TextField>("password").value) = ("kim@example.org", "kim", "a long password");
        form.Q<Button>("signupBtn").SendEvent(new NavigationSubmitEvent());
        StartedApp.Until(() => _app.Logged("[MAIL]"));
        string mail;
        // Logs is read under its own lock, as elsewhere in these tests. The newest mail line is
        // the one sent for this sign-up.
        lock (_app.Logs) mail = _app.Logs.Last(l => l.Contains("[MAIL]"));
        _app.Open("auth/confirm-email");
        // Takes the word characters after "code ", skipping one optional non-word character such
        // as a quote or colon.
        _app.Find<TextField>("code").value = System.Text.RegularExpressions.Regex.Match(mail, @"code \W?(\w+)").Groups[1].Value;
        _app.Press("confirmBtn");
        StartedApp.Until(() => _app.Tune.Me.CurrentUser.Role == IZ.Core.Auth.ZUserRole.Lvl30_Registered);
    }

    [Fact]
    public async Task ARegisteredMusicianLogsOutBackToTheirGuestAccount()
    {
        var guest = _app.Tune.Me.CurrentUser.Id;
        // Signs up through the API instead of the form. It then refreshes the session so the
        // current user is the registered one before the card opens.
        await _app.Tune.BeginRequest<AuthMutation>().SignUp(new SignUpArgs { Email = "bob@example.org", Username = "bob", Password = "a long password" }).Execute();
        await _app.Tune.RefreshSession();
                _app.Open("account/me");
        StartedApp.Until(() => Shown("realUser") && !Shown("virtualUser"));
        _app.Press("logoutBtn");
        StartedApp.Until(() => _app.Tune.Me.CurrentUser?.Username.StartsWith("guest-") == true);
        // Logging out gives a fresh guest, not the guest the test started with.
        Assert.NotEqual(guest, _app.Tune.Me.CurrentUser.Id);
    }
}
