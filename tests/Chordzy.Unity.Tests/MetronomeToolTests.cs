/*
 * Exercises the metronome sub-page of the tools screen in a started app. It presses buttons by
 * name, then checks the labels, the beat dots, the ticks the metronome played and the settings
 * saved to the prefs file. The prefs file is deleted before the app starts and again after it is
 * disposed, so each test begins from default settings. Open only wraps the app's synchronous Open
 * in a completed Task.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lib;
using Pages.Tools;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Sounds.Metronome;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U8: the metronome tool, through the start.</summary>
public sealed class MetronomeToolTests : System.IDisposable
{
    readonly StartedApp _app;
    readonly TuneUnity _tune;
    readonly ToolsScreen _screen;

    public MetronomeToolTests()
    {
        File.Delete(TunePrefs.FilePath);
        _app = new StartedApp();
        _tune = _app.Tune;
        _screen = _app.Scene.Screens.AllScreens.OfType<ToolsScreen>().Single();
    }

    public void Dispose()
    {
        _app.Dispose();
        File.Delete(TunePrefs.FilePath);
    }

    VisualElement Root => _screen.Root;
    string Text(string name) => Root.Q<TextElement>(name).text;
    void Press(string name) => Root.Q<Button>(name).SendEvent(new ClickEvent());

    Task Open(string path)
    {
        _app.Open(path);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ButtonsEditTheSettingsAndTheyAreSaved()
    {
        await Open("tools/metronome");
        Assert.Equal("100 bpm", Text("bpm"));
        Assert.Same(_tune.Sitemap.GetPage<Veldetro.Core.Sitemap.Tools.ToolsPage>().GetSubPage<Veldetro.Core.Sitemap.Tools.MetronomeToolsPage>(), _screen.CurrentSubPage);

        Press("faster"); Press("faster"); Press("slower");
        // Two faster presses and one slower from 100 leave 101.
        Assert.Equal("101 bpm", Text("bpm"));
        Press("signature-6-8");
        var dots = Root.Q<VisualElement>("beats").Children().ToList();
        Assert.Equal(6, dots.Count);
        // In 6/8, the dots set apart by a red channel above 0.5 fall on beats one and four.
        Assert.Equal([true, false, false, true, false, false], dots.Select(d => d.style.backgroundColor.value.r > 0.5f));
        Press("signature-3-4");
        Assert.Equal(3, Root.Q<VisualElement>("beats").childCount);

        Press("louder"); Press("louder"); Press("louder");
        Press("on-in-play");
        // Three louder presses end at full volume. Toggling on-in-play makes the label read off in
        // play, and it is saved as Enabled false.
        Assert.Equal("100%  off in play", Text("volume"));
        Press("trainer-toggle"); Press("trainer-step-up"); Press("trainer-bars-down"); Press("trainer-bars-down");
        Assert.Equal("Trainer on +3 / 2", Text("trainer"));
        Press("subdivision-triplets"); Press("count-in-2");

        var saved = TunePrefs.Load().Metronome;
        Assert.Equal((101, 3, 4, MetronomeSubdivision.Triplets, 2, 1.0, false), (saved.Bpm, saved.Numerator, saved.Denominator, saved.Subdivision, saved.CountInBars, saved.Volume, saved.Enabled));
    }

    [Fact]
    public async Task TapTempoSetsTheBpmFromTheTaps()
    {
        await Open("tools/metronome");
        Press("tap-tempo");
        Thread.Sleep(500);
        Press("tap-tempo");
        // Taps 500 ms apart give 120 bpm; the range leaves room for a press that arrives late.
        Assert.InRange(int.Parse(Text("bpm").Split(' ')[0]), 100, 120);
        Thread.Sleep(2100);
        Press("tap-tempo");
        Thread.Sleep(20);
        Press("tap-tempo");
        // After the 2.1 s pause, two taps 20 ms apart would mean 3000 bpm, yet the label shows
        // 300.
        Assert.Equal("300 bpm", Text("bpm"));
    }

    [Fact]
    public async Task StartTicksTheBeatPatternUntilTheToolIsLeft()
    {
        // At 240 bpm a beat is 0.25 s and an eighth 0.125 s, so five ticks span four eighths, or
        // 0.5 s, which the range below allows for.
        _tune.Me.Prefs.Metronome = new MetronomeSettings { Bpm = 240, Numerator = 2, Subdivision = MetronomeSubdivision.Eighths, Volume = 0.5 };
        await Open("tools/metronome");
        var played = _tune.AudioVideo.Metronome.Played;
        Press("toggle");
        Assert.Equal("Stop", Text("toggle"));

        StartedApp.Until(() => played.Count >= 5);
        var ticks = played.Take(5).ToList();
        // Accent 2 marks the first beat of each two-beat bar, and the offbeat eighths come as
        // subdivision ticks.
        Assert.Equal([(2, false), (0, true), (0, false), (0, true), (2, false)], ticks.Select(t => (t.Accent, t.Subdivision)));
        Assert.All(ticks, t => Assert.Equal(0.5, t.Volume));
        Assert.InRange(ticks[4].Time - ticks[0].Time, 0.4, 0.7);

        await Open("tools");
        Assert.Equal("Start", Text("toggle"));
        Assert.Null(_screen.CurrentSubPage);
        int count = played.Count;
        // Twenty frames after leaving the tool add no ticks.
        for (int i = 0; i < 20; i++) { EngineLoop.Frame(); Thread.Sleep(10); }
        Assert.Equal(count, played.Count);
        Assert.Equal(DisplayStyle.None, Root.Q<VisualElement>("metronome").resolvedStyle.display);
    }
}
