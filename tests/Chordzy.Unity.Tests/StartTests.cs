/*
 * Starts the app in-process through StartedApp, drives it with deep links, button presses and
 * OS-style input lines, and waits frame by frame with StartedApp.Until until the UI or the log
 * shows the expected state. The last two tests launch Player.dll as a separate dotnet process
 * instead: Player starts it with launch arguments and ReadUntil reads its standard output line by
 * line. Each in-process test keeps its app in _app so that Dispose can destroy it and put back the
 * 1280×720 screen size that some tests shrink.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lib;
using Pages.Help;
using Pages.SheetMusic;
using Pages.Tools;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap.RemoteControlLink;
using IZ.Core.Auth;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U1, U2, U3 and U5: the start, deep links, remote control and a score's preview.</summary>
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Stays null in the tests that only launch player processes, which is why Dispose uses ?. on
    /// it.
    /// </summary>
    StartedApp _app;

    public void Dispose()
    {
        _app?.Dispose();
        // Screen size is shared by every test, so a width left at 640 or 700 would make the next
        // start behave as a small window.
        Screen.width = 1280;
        Screen.height = 720;
    }

    [Fact]
    public void TheStartSignsInAGuestAndRestoresTheLastPage()
    {
        // Saved before the app is built, so the start finds "help" as the last page and restores
        // it; the empty popup list shows that the default size draws no notice.
        TunePrefs.Load().SaveRestoreLink("help");
        _app = new StartedApp();
        Assert.Equal(ZUserRole.Lvl10_Virtual, _app.Tune.Me.CurrentUser.Role);
        Assert.IsType<HelpScreen>(_app.Scene.Screens.CurrentScreen);
        Assert.Empty(_app.All<Label>("popupTitle"));
    }

    [Fact]
    public void ASmallWindowGetsACompatibilityNotice()
    {
        // A 640-pixel width makes the start show the small-window notice. Until polls frames for
        // it, and pressing continueBtn closes it.
        Screen.width = 640;
        _app = new StartedApp();
        StartedApp.Until(() => _app.All<Label>("popupTitle").Any(t => t.text == "A small window"));
        _app.Press("continueBtn");
        Assert.Empty(_app.All<Label>("popupTitle"));
    }

    [Fact]
    public void LinksOpenTheirScreensOnceAndAFailingOneFallsBack()
    {
        _app = new StartedApp();
        _app.Open("tools/metronome");
        Assert.IsType<ToolsScreen>(_app.Scene.Screens.CurrentScreen);
        // The second identical open does not change the page; the app logs it as a duplicate and
        // ignores it.
        _app.Open("help");
        _app.Open("help");
        StartedApp.Until(() => _app.Logged("ignoring duplicate open of \"chordzy://help\""));

        // Raised directly rather than through Open, because Open waits for the path to become
        // current and a failing link never does. The app falls back on the root link, and the
        // assertion checks that the stored restore path is emptied.
        Application.ActivateDeepLink("chordzy://sheet-music/nobody/nothing");
        StartedApp.Until(() => _app.Logged("falling back on \"chordzy://\""));
        Assert.Equal("", _app.Tune.Me.Prefs.RestoreLinkPath);
    }

    [Fact]
    public void AScorePreviewPagesThroughTheStripAndTheDocument()
    {
        // A window narrower than the default; the page counts asserted below are checked at this
        // width.
        Screen.width = 700;
        _app = new StartedApp();
        _app.Open("sheet-music/beethoven/ode-to-joy");
        _app.Press("previewBtn");
        StartedApp.Until(() => _app.Find<Label>("pageCounter").text == "1/2");
        Assert.Equal("Ode to Joy", _app.Find<Label>("previewTitle").text);
        Assert.True(_app.Logged("page 1/2 beats 0–3840 issued=12 drawn=12"));
        // PressPreviewPager returns the new counter text or a reason why it could not press. On
        // the last page Next gives a null counter and the reason, and nothing is thrown.
        Assert.Equal(("2/2", null), _app.Scene.Play.PressPreviewPager(PageChoices.Next));
        Assert.Equal((null, "the next button is not on screen and enabled"), _app.Scene.Play.PressPreviewPager(PageChoices.Next));

        // Switches the preview from the strip to the document view, which has one page here.
        _app.Press("previewMode");
        StartedApp.Until(() => _app.Logged("document page 1/1 issued=23 drawn=23"));
        Assert.Equal("1/1", _app.Find<Label>("pageCounter").text);
        _app.Press("cancelPreview");
        Assert.False(_app.Scene.Play.IsPreviewing);
    }

    [Fact]
    public void ASearchListsTheSheetMusicFoundAndOpensTheOneClicked()
    {
        _app = new StartedApp();
        _app.Open("sheet-music");
        var query = _app.Find<TextField>("query");
        query.value = "twinkle";
        // Enter submits the search. The field's value is set first, so the key event sends the new
        // query.
        query.SendEvent(KeyDownEvent.GetPooled('\n', KeyCode.Return));
        StartedApp.Until(() => _app.Find<ListView>("results").childCount == 1);
        var row = _app.Find<ListView>("results").Children().Single();
        Assert.Equal("Twinkle, Twinkle, Little Star", row.Q<Label>("name").text);
        row.SendEvent(new ClickEvent());
        StartedApp.Until(() => _app.Tune.Navigator.CurrentPage?.Path == "sheet-music/traditional/twinkle-twinkle");
        // A query with no match fills the noResults label, whose text repeats the query.
        query.value = "sonata";
        query.SendEvent(KeyDownEvent.GetPooled('\n', KeyCode.Return));
        StartedApp.Until(() => _app.Find<Label>("noResults").text == "Nothing found for sonata");
    }

    [Fact]
    public void ThePlayersInputLinesReachWhatIsShownAndPlugDevices()
    {
        _app = new StartedApp();
        // OsInput takes text lines ("type", "key", "click", "plug", "pick", "midi") and acts on
        // the scene. Handle returns true for the first line, which is the only result checked.
        var os = new Chordzy.Player.OsInput(_app.Scene, _app.Tune.Log);
        // Runs OsInput.Frame on each poll so that device input gets pumped while Until waits, then
        // passes the condition through unchanged.
        bool Frame(bool done)
        {
            os.Frame();
            return done;
        }
        _app.Open("sheet-music");
        Assert.True(os.Handle("type query=twinkle"));
        os.Handle("key Return");
        StartedApp.Until(() => _app.Find<ListView>("results").childCount == 1);
        os.Handle("click Twinkle, Twinkle, Little Star");
        StartedApp.Until(() => _app.Tune.Navigator.CurrentPage?.Path == "sheet-music/traditional/twinkle-twinkle");
        os.Handle("click Menu");
        os.Handle("click playBtn");                             // covered by the side menu's first entry
        StartedApp.Until(() => _app.Tune.Navigator.CurrentPage?.Path == "help");
        // Reaching help this way must not have raised the sound-check popup.
        Assert.False(_app.Logged("[POPUP] sound-check"));

        var wav = Path.Combine(Path.GetTempPath(), "loud.wav");
        // 800 mono 16-bit samples at 8000 Hz. i % 2 * 40000 − 20000 gives −20000 for even i and
        // 20000 for odd i, a full-swing square wave loud enough to push the level bar past 90.
        File.WriteAllBytes(wav, Veldetro.Core.Synths.Sf2.WavFile.WriteMono16(Enumerable.Range(0, 800).Select(i => (short)(i % 2 * 40000 - 20000)).ToArray(), 8000));
        os.Handle("plug mic Desk " + wav);
        _app.Open("account/microphones");
        os.Handle("pick microphones=Desk");
        // The level bar's width only grows while OsInput frames feed the picked microphone, hence
        // Frame inside the condition.
        StartedApp.Until(() => Frame(_app.Find<VisualElement>("level").style.width.value.value > 90));
        os.Handle("unplug mic Desk");

        os.Handle("plug midi Stage");
        _app.Open("sheet-music/beethoven/ode-to-joy");
        os.Handle("click Play");
        StartedApp.Until(() => _app.All<VisualElement>("prompt").Any(p => p.resolvedStyle.display == DisplayStyle.Flex));
        // A MIDI note played at the prompt makes the plugged "Stage" device the current
        // instrument.
        os.Handle("midi C4");
        StartedApp.Until(() => Frame(_app.Tune.AudioVideo.Instruments.CurrentInstrument?.Name == "Stage"));
        // Removes the saved preferences so the pages this test visited are not restored by the
        // next start.
        File.Delete(TunePrefs.FilePath);
    }

    /// <summary>The player as a process, with launch arguments; its output is read line by line. A player still running
    /// after two minutes is ended, so that a fault fails its test instead of holding the run.</summary>
    static Process Player(string arguments)
    {
        // The dll path is quoted because the test output folder may contain spaces. All three
        // streams are redirected so the test can write links and read the log.
        var player = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" " + arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // The timer is never awaited. Kill(true) ends the player together with any child
        // processes.
        System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ => player.Kill(true));
        return player;
    }

    static string ReadUntil(Process player, string text)
    {
        var output = "";
        // Stops when the accumulated output contains the text or when ReadLine returns null at end
        // of stream, so a player that exits early returns what it printed instead of blocking.
        while (!output.Contains(text) && player.StandardOutput.ReadLine() is { } line)
            output += line + "\n";
        return output;
    }

    [Fact]
    public void RemoteControlLinksDriveTheUiOfASmokeLaunch()
    {
        // A remote port of 0 lets the OS choose one. The player writes it as the last
        // colon-separated field of its first standard-error line.
        var player = Player("--smoke --smoke-capture --smoke-login --remote-port=0");
        var port = int.Parse(player.StandardError.ReadLine()!.Split(':').Last());
        player.StandardInput.WriteLine("chordzy://help");
        // Waits for the help screen before sending the remote links, so they act on that screen.
        var output = ReadUntil(player, "[SCREEN] help");
        // The last link names an unknown action. Its rejection line is printed after the others
        // and serves as the end marker for the next ReadUntil.
        foreach (var link in new[] { "remote/scroll?to=faq", "remote/links", "remote/scroll?to=top", "remote/hover?target=toc-link", "remote/scroll?to=bottom", "remote/hover?target=related-link", "remote/press?button=menuBtn", "remote/tree?max=3", "remote/capture-frame", "remote/fly" })
            player.StandardInput.WriteLine("chordzy://" + link);
        output += ReadUntil(player, "remote/fly");
        // Over the TCP link, each line written gets one reply line, read right after it.
        using (var remote = new System.Net.Sockets.TcpClient("127.0.0.1", port))
        {
            var writer = new StreamWriter(remote.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(remote.GetStream());
            writer.WriteLine("chordzy://auth/login");
            Assert.Equal("[NAV] dispatched auth/login", reader.ReadLine());
            output += ReadUntil(player, "[SCREEN] auth");
            // A tab separates the username from the password. Submitting the same pair again is
            // answered with a rejection.
            writer.WriteLine("login-submit ann\ta long password");
            Assert.Equal("[REMOTE] login-submit submitted", reader.ReadLine());
            writer.WriteLine("login-submit ann\ta long password");
            Assert.Equal("[REMOTE] rejected login-submit", reader.ReadLine());
        }
        // Closing standard input ends the link feed. The rest of the output is read before
        // WaitForExit, so a full pipe cannot stall the player.
        player.StandardInput.Close();
        output += player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        Assert.Contains("[REMOTE] press button=menuBtn → submitted visible button menuBtn", output);
        Assert.Contains("[REMOTE] tree max=3 → 3 element(s)", output);
        // When an action has no arguments, its report line holds two spaces before the arrow.
        Assert.Contains("[REMOTE] links  → 1 link(s) on screen, 0 off", output);
        Assert.Contains("[REMOTE] scroll to=faq → scrolled to faq", output);
        Assert.Contains("hover target=toc-link → hovered toc-link \"Your first song\"", output);
        Assert.Contains("hover target=related-link → hovered related-link \"Tools\"", output);
        Assert.Contains("[REMOTE] capture-frame  → captured", output);
        Assert.Contains("rejected remote/fly: unknown action fly", output);
        Assert.Contains("[AUTH] LoginController refused: Wrong username or password.", output);
    }

    [Fact]
    public void AScoreNamedAtLaunchOpensItsPreviewAndAnUnreadableOneIsRefused()
    {
        var good = Path.Combine(Path.GetTempPath(), "two-hands.musicxml");
        var bad = Path.Combine(Path.GetTempPath(), "broken.musicxml");
        // The smallest partwise score: one part, one measure, one C4 lasting four divisions of one
        // per beat.
        File.WriteAllText(good, "<score-partwise><work><work-title>Two hands</work-title></work><part id=\"P1\"><measure number=\"1\">" +
            "<attributes><divisions>1</divisions></attributes><note><pitch><step>C</step><octave>4</octave></pitch><duration>4</duration></note></measure></part></score-partwise>");
        // This is well-formed XML but not a partwise score, so the player refuses it.
        File.WriteAllText(bad, "<html/>");
        // Each file gets its own player process and is checked against one expected report line.
        foreach (var (file, expected) in new[] { (good, "[OPEN-SCORE] opened " + good + " → 1 parts, 1 measures"), (bad, "[OPEN-SCORE] rejected " + bad + ": not a partwise MusicXML score") })
        {
            var player = Player("--open-score=" + file);
            var output = ReadUntil(player, "[OPEN-SCORE] ");
            player.StandardInput.Close();
            output += player.StandardOutput.ReadToEnd();
            player.WaitForExit();
            Assert.Contains(expected, output);
        }
    }
}
