/*
 * Plays scores on a started app through the on-screen piano, a StandInMidiInput and the prompt
 * synthesizer. It checks grade labels, the score screen, saved sessions and log lines. Each play
 * first passes the sound-check popup, where an instrument is chosen by playing it, and a C4 tap
 * follows before the graded notes. TapHint plays whatever key the keyboard hints. Screen.width is
 * static, so Dispose restores it after the listening test narrows it.
 */
using System;
using System.Linq;
using Audio.Synths;
using Lib.UI;
using UnityEngine.UIElements;
using Veldetro.Core.Clients;
using Veldetro.Core.Users;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U4 and U6: graded play on the on-screen piano, and listening to a score.</summary>
public sealed class PlayTests : IDisposable
{
    readonly StartedApp _app = new();

    public void Dispose()
    {
        _app.Dispose();
        UnityEngine.Screen.width = 1280;
    }

    Audio.Midi.VirtualKeyboard.VirtualKeyboardController Keyboard => _app.Scene.Keyboard.Keyboard;

    string Text(string name) => _app.All<Label>(name).FirstOrDefault()?.text;

    /// <summary>Taps the key the keyboard hints, once one is hinted.</summary>
    void TapHint() => StartedApp.Until(() => Keyboard.TapKey(RemoteControlLink.KeyChoices.Hint, null, 30).Pitch != null);

    void ChooseTheOnScreenPiano()
    {
        StartedApp.Until(() => _app.All<Label>("popupTitle").Any(t => t.text == "sound-check"));
        // The missing notice must be showing before the C4 tap that picks the on-screen piano.
        Assert.Equal(DisplayStyle.Flex, _app.Find<VisualElement>("missing").resolvedStyle.display);
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "C4", 30);
    }

    [Fact]
    public void PlayedNotesAreGradedAndTheNextLevelIsOffered()
    {
        _app.Open("sheet-music/beethoven/ode-to-joy");
        _app.Press("playBtn");
        ChooseTheOnScreenPiano();
        StartedApp.Until(() => Text("nextText") == "Next Up: Ode to Joy · Total Beginner");
        // This tap follows the choice and is not counted: the final counts show 0 extra.
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "C4", 30);

        // Ode to Joy at Total Beginner grades 15 notes, and each hinted tap must raise the count
        // to hit.
        for (var hit = 1; hit <= 15; hit++)
        {
            TapHint();
            StartedApp.Until(() => Text("grade")?.StartsWith(hit + " of 15 notes") == true);
        }
        StartedApp.Until(() => Text("scoreHeadline") == "Level up!");
        Assert.Equal("15 of 15 notes · 0 extra", Text("counts"));
        Assert.Equal("Accuracy 100% · Timing 100%", Text("dimensions"));
        // Passing offers the level above, Beginner.
        Assert.Equal("Next Up: Ode to Joy · Beginner", Text("nextText"));
        var session = _app.Tune.Data.Rows<UserScoreSession>().Single();
        // The one score session saved is marked passed.
        Assert.True(session.Passed);
        _app.Press("continueBtn");                                // "Next level"
        PlayTheMelody();
        // Passing Beginner in turn offers Intermediate.
        StartedApp.Until(() => Text("nextText") == "Next Up: Ode to Joy · Intermediate");

        _app.Press("returnBtn");                                  // "Done": home, not back to the score
        StartedApp.Until(() => _app.All<Label>("popupTitle").Any(t => t.text == "Next up"));
        Assert.IsType<Pages.Home.OnboardingScreen>(_app.Scene.Screens.CurrentScreen);
        Assert.Equal("Next: Twinkle, Twinkle, Little Star", _app.All<Button>().First(b => b.text.StartsWith("Next: ")).text);
        Assert.False(_app.Scene.Play.IsPlaying);
        _app.Press("closeBtn");

        var piano = new Audio.Midi.StandInMidiInput("Stage piano");            // both hands: a keyboard, not the on-screen piano
        _app.Tune.AudioVideo.Instruments.Connect(piano);
        _app.Open("sheet-music/beethoven/ode-to-joy");            // play again: above the level passed after "Next level"
        _app.Press("playBtn");
        StartedApp.Until(() => _app.All<Label>("popupTitle").Any(t => t.text == "sound-check"));
        // MIDI 60 is middle C. Pressing and releasing it on the connected keyboard chooses that
        // keyboard at the sound check.
        piano.Press(60);
        piano.Release(60);
        StartedApp.Until(() => Text("nextText") == "Next Up: Ode to Joy · Intermediate" && _app.Find<Button>("practiceOptions").IsOnScreenAndEnabled());
        _app.Press("practiceOptions");
        _app.All<DropdownField>().Single(d => d.label == "Count-in").value = "2 bars";
        _app.All<Label>("popupTitle").Single(t => t.text == "Practice options").parent.Q<Button>("closeBtn").SendEvent(new NavigationSubmitEvent());
        var logged = _app.Logs.Count;
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "C4", 30);
        // The log count was taken before the tap, so only lines written after it can match the
        // Intermediate attempt with its count-in.
        StartedApp.Until(() => { lock (_app.Logs) return _app.Logs.Skip(logged).Any(l => l.Contains("Intermediate beats 0-7680 count-in 3840")); });
    }

    /// <summary>Plays Ode to Joy's melody at a level that waits for each note.</summary>
    void PlayTheMelody()
    {
        StartedApp.Until(() => Text("attemptText") == "Ode to Joy · Beginner");
        // The 15 notes in score order, matching the 15 the grade counts.
        var melody = new[] { "E4", "E4", "F4", "G4", "G4", "F4", "E4", "D4", "C4", "C4", "D4", "E4", "E4", "D4", "D4" };
        for (var hit = 1; hit <= 15; hit++)
        {
            Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, melody[hit - 1], 30);
            StartedApp.Until(() => Text("grade")?.StartsWith(hit + " of 15 notes") == true);
            // A new stopwatch runs for each note, so 650 ms pass between a graded note and the
            // next tap.
            var released = System.Diagnostics.Stopwatch.StartNew();
            StartedApp.Until(() => released.ElapsedMilliseconds > 650);       // the music reaches the next note
        }
    }

    [Fact]
    public void ALessonChallengePlayedAtItsLevelEarnsAStarShownOnTheLessonPage()
    {
        _app.Open("lessons/nonexistent");
        // An unknown lesson shows the not-found title.
        Assert.Equal("Lesson not found", Text("lessonTitle"));
        _app.Open("lessons/first-steps");
        const string challenge = "ode-to-joy/piano at Beginner: ";
        // The challenge line reads 0 of 3 stars before any play.
        StartedApp.Until(() => _app.All<Label>().Any(l => l.text == challenge + "0 of 3 stars"));
        _app.Press("Play ode-to-joy/piano");
        ChooseTheOnScreenPiano();
        StartedApp.Until(() => Text("nextText") == "Next Up: Ode to Joy · Beginner");      // the challenge's level first
        Assert.Equal(DisplayStyle.Flex, _app.Find<VisualElement>("skillLevel").resolvedStyle.display);
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "C4", 30);
        // Waits for the attempt to be logged before the melody is tapped.
        StartedApp.Until(() => _app.Logged("[GRADE] attempt"));
        PlayTheMelody();
        // One star on the first try is also the best, so the challenge line on the lesson page
        // moves to 1 of 3.
        StartedApp.Until(() => Text("outcomeStars") == "This try: 1 star · best: 1");
        Assert.Equal("New star!", Text("scoreHeadline"));
        Assert.Equal("A new best for this challenge", Text("pointsLine"));
        _app.Press("returnBtn");
        StartedApp.Until(() => _app.All<Label>().Any(l => l.text == challenge + "1 of 3 stars"));
    }

    [Fact]
    public void AHintedKeyIsAHitAndAWrongOneAnExtra()
    {
        _app.Open("sheet-music/traditional/twinkle-twinkle");
        _app.Press("playBtn");
        ChooseTheOnScreenPiano();
        StartedApp.Until(() => Text("nextText")?.StartsWith("Next Up: Twinkle") == true);
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "C4", 30);
        TapHint();
        StartedApp.Until(() => Text("grade") == "1 of 14 notes, 0 extra");
        // B5 is not the note expected here, so it counts as an extra.
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "B5", 30);
        StartedApp.Until(() => Text("grade") == "1 of 14 notes, 1 extra");
    }

    [Fact]
    public void APluggedKeyboardIsChosenByPlayingItAndGraded()
    {
        var piano = new Audio.Midi.StandInMidiInput("Stage piano");
        // Connect returns the device that becomes current once the keyboard is played.
        var device = _app.Tune.AudioVideo.Instruments.Connect(piano);
        _app.Open("sheet-music/beethoven/ode-to-joy");
        _app.Press("playBtn");
        StartedApp.Until(() => _app.All<VisualElement>("prompt").Any(p => p.resolvedStyle.display == DisplayStyle.Flex));
        piano.Press(60);
        piano.Release(60);
        StartedApp.Until(() => Text("nextText") == "Next Up: Ode to Joy · Total Beginner");
        Assert.Same(device, _app.Tune.AudioVideo.Instruments.CurrentInstrument);
        Keyboard.TapKey(RemoteControlLink.KeyChoices.Pitch, "C4", 30);
        // E4 is hinted first, and MIDI 64 is E4, so the press is a hit.
        StartedApp.Until(() => _app.Find<Button>("key-E4").ClassListContains("hint"));
        piano.Press(64);
        StartedApp.Until(() => Text("grade") == "1 of 15 notes, 0 extra");
    }

    [Fact]
    public void ListeningPlaysTheScoreAndTryItStartsPractice()
    {
        UnityEngine.Screen.width = 700;                                             // the strip in two pages
        _app.Open("help");
        _app.Find<VisualElement>("first-song").Q<Button>(className: "page-listen-action").SendEvent(new ClickEvent());
        var prompt = Synthesizer.Created.Last(s => s.Id == "prompt");
        StartedApp.Until(() => prompt.Notes.Count(n => n.Velocity > 0) >= 2);
        // The first two sounded notes are both E4, MIDI 64.
        Assert.Equal([64, 64], prompt.Notes.Where(n => n.Velocity > 0).Take(2).Select(n => n.Pitch));
        Assert.Equal("Melody", _app.Find<DropdownField>("reviewHands").value);      // a beginner hears the melody
        // The strip has turned to its second page before the hands change.
        StartedApp.Until(() => _app.Logged("page 2/2"));
        var logged = _app.Logs.Count;
        _app.Find<DropdownField>("reviewHands").value = "Both hands";
        // Waits for a note below MIDI 55 after switching to both hands.
        StartedApp.Until(() => prompt.Notes.Any(n => n.Velocity > 0 && n.Pitch < 55));
        // Logs was counted before the change, so a page 1/2 line after it shows playback restarted
        // from the first page.
        lock (_app.Logs) Assert.Contains(_app.Logs.Skip(logged), l => l.Contains("page 1/2"));     // from the first page again
        _app.Press("tryIt");
        ChooseTheOnScreenPiano();
        StartedApp.Until(() => Text("nextText") == "Next Up: Ode to Joy · Total Beginner");
        // Trying it saves a review practice session with the listened time.
        Assert.NotNull(_app.Tune.Data.Rows<PracticeSession>().Single(p => p.IsReview).ListenedSeconds);

        var clock = System.Diagnostics.Stopwatch.StartNew();      // a pitch sounded again after a release of all keeps its length
        _ = _app.Tune.AudioVideo.Prompt.PlayMidiAsync(84, TimeSpan.FromMilliseconds(50), 80, default);
        _app.Tune.AudioVideo.Prompt.ReleaseAll();
        _ = _app.Tune.AudioVideo.Prompt.PlayMidiAsync(84, TimeSpan.FromSeconds(5), 80, default);
        StartedApp.Until(() => clock.ElapsedMilliseconds > 300);
        // After 300 ms the last event for pitch 84 is still the second press at velocity 80. The
        // first note's 50 ms release did not cut it short.
        Assert.Equal(80, prompt.Notes.Last(n => n.Pitch == 84).Velocity);
    }
}
