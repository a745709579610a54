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
    readonly StartedApp _app = new();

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
    public async Task ARegisteredMusicianLogsOutBackToTheirGuestAccount()
    {
        var guest = _app.Tune.Me.CurrentUser.Id;
        await _app.Tune.BeginRequest<AuthMutation>().SignUp(new SignUpArgs { Email = "bob@example.org", Username = "bob", Password = "a long password" }).Execute();
        await _app.Tune.RefreshSession();
                _app.Open("account/me");
        StartedApp.Until(() => Shown("realUser") && !Shown("virtualUser"));
        _app.Press("logoutBtn");
        StartedApp.Until(() => _app.Tune.Me.CurrentUser?.Username.StartsWith("guest-") == true);
        Assert.NotEqual(guest, _app.Tune.Me.CurrentUser.Id);
    }
}
