/*
 * Opens the exercise pages of a started app and answers them through their buttons, reading labels
 * by name. For ear training it also reads the notes sent to the prompt synthesizer. Rounds are
 * seeded through the path's seed parameter. Reopening a path with another seed checks that a fresh
 * round replaces the one shown.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;
using Veldetro.Core.TuneLib;
using Veldetro.Core.Users;
using Xunit;

namespace Chordzy.Unity.Tests;

/// <summary>U7: the exercises, through the start.</summary>
public sealed class ExercisesTests : IDisposable
{
    readonly StartedApp _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Gives the first label with the name, or null, so conditions passed to Until can run before
    /// the label exists.
    /// </summary>
    string Text(string name) => _app.All<Label>(name).FirstOrDefault()?.text;

    [Fact]
    public void TheListOpensAPlayAlongSongWhoseScorePlays()
    {
        _app.Open("exercises");
        StartedApp.Until(() => _app.Find<ListView>("portableSongs").childCount == 4);
        Assert.Equal(["Ear training", "Rhythm training", "Sight reading", "Five fingers"],
            _app.Find<ListView>("portableSongs").Query<Label>("cardTitle").ToList().Select(l => l.text));
        // The last card is Five fingers, as the title order above shows.
        _app.Find<ListView>("portableSongs").Children().Last().SendEvent(new ClickEvent());
        StartedApp.Until(() => Text("songTitle") == "Five fingers" && _app.Find<ListView>("scores").childCount == 1);
        _app.Find<ListView>("scores").Children().Single().SendEvent(new ClickEvent());
        StartedApp.Until(() => _app.All<Label>("popupTitle").Any(t => t.text == "sound-check"));
    }

    [Fact]
    public void AnEarTrainingRoundStartsWithAWorkedExampleThenScoresFirstAnswers()
    {
        var part = ExercisesSeed.EarTraining.Songs[0].Scores[0].Data.Parts[0];
        // Builds the preparation the page should make for seed 7 and resolves it against the
        // collected targets. This gives the degrees in round order: index 0 is the worked example
        // and index 1 the first scored sound.
        var targets = EarTrainingRound.ResolvePrepared(EarTrainingRound.Collect(part),
            ExerciseFinish.BuildPreparation(part, ExerciseKind.EarTraining, 7, "tonic-triad", SkillLevel.TotalBeginner).TargetIds);
        _app.Open("exercises/ear-training?seed=7");
        StartedApp.Until(() => Text("earPrompt") == "Worked example — not scored" && _app.Find<Button>("answer-1").enabledInHierarchy);
        // The cadence's last chord (I after V) keeps each of its notes until its own end.
        var notes = Audio.Synths.Synthesizer.Created.Last(s => s.Id == "prompt").Notes.ToList();
        // A velocity above zero marks a press and zero a release. For the tenth to twelfth
        // presses, no later release of the same pitch may come less than half a second after the
        // press.
        foreach (var (press, at) in notes.Select((n, i) => (n, i)).Where(p => p.n.Velocity > 0).Skip(9).Take(3))
            Assert.DoesNotContain(notes.Skip(at + 1), n => n.Velocity == 0 && n.Pitch == press.Pitch && n.Time < press.Time + 0.5);
        _app.Press("earReveal");
        Assert.Equal($"It was degree {targets[0].Degree}.", Text("earFeedback"));
        StartedApp.Until(() => Text("earPrompt") == "Example complete — first scored sound" && _app.Find<Button>("answer-1").enabledInHierarchy);
        // Picks the next degree, wrapping 7 to 1, so it never equals the right one: a target of 3
        // gives 4, and a target of 7 gives 1.
        var wrong = targets[1].Degree % 7 + 1;
        _app.Press("answer-" + wrong);
        Assert.Equal($"Not {wrong}: listen again.", Text("earFeedback"));
        _app.Press("answer-" + targets[1].Degree);
        Assert.Equal($"Yes, degree {targets[1].Degree}.", Text("earFeedback"));
        Assert.Equal("1 / 12", Text("earScore"));
        // Answering stored one score session, and it carries the round's preparation.
        Assert.NotNull(_app.Tune.Data.Rows<UserScoreSession>().Single().ExercisePreparation);
        _app.Open("exercises/ear-training?seed=42");                           // another round on the page shown
        StartedApp.Until(() => Text("earPrompt") == "Worked example — not scored" && Text("earScore") == "0 / 12");
    }

    [Fact]
    public void SightReadingNamesEachNoteOfARound()
    {
        _app.Open("exercises/sight-reading?seed=3");
        StartedApp.Until(() => Text("readingPrompt")?.StartsWith("Note 1 of 8: the note ") == true);
        for (var i = 0; i < 8; i++) _app.Press("answer-C");
        // Answering C to all eight notes of the seed-3 round gets two right.
        Assert.Equal("Round complete: 2 of 8 right.", Text("readingPrompt"));
        _app.Open("exercises/sight-reading?seed=22");                          // another round on the page shown
        StartedApp.Until(() => Text("readingPrompt")?.StartsWith("Note 1 of 8: the note ") == true);
    }

    [Fact]
    public void ATappedRhythmIsTimedAgainstTheCountIn()
    {
        _app.Open("exercises/rhythm-training");
        // At 100 BPM a beat lasts 0.6 seconds, which the tap times below use.
        _app.Press("100 BPM");
        _app.Press("Start");
        StartedApp.Until(() => Text("rhythmStatus") == "4", 20000);                // the count-in's last beat
        var pad = _app.Find<VisualElement>("rhythmPad");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var tap = 0; tap < 8; tap++)                                       // 60 ms early, the first in the count-in
        {
            // Runs frames while waiting so the app keeps updating. Tap k goes at (k + 1) × 0.6 −
            // 0.06 seconds after the last count-in beat showed: 0.54 s for the first tap and 4.74
            // s for the eighth.
            while (clock.Elapsed.TotalSeconds < (tap + 1) * 0.6 - 0.06) { EngineLoop.Frame(); Thread.Sleep(1); }
            pad.SendEvent(new PointerDownEvent());
        }
        StartedApp.Until(() => Text("rhythmScore")?.StartsWith("Timing ") == true, 10000);
        Assert.StartsWith("Timing 100 percent. Misses 0. Extras 0. Steady.", Text("rhythmScore"));
        Assert.Equal(DisplayStyle.Flex, _app.Find<VisualElement>("rhythmResultControls").resolvedStyle.display);
    }
}
