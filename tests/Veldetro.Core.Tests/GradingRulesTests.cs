/*
 * Checks the rules beneath play and practice: it reads a small MusicXML score into ticks, converts
 * ticks to seconds, and grades attempts. It also covers the trainer's level changes, streaks and
 * freezes, the ear and rhythm games, parsing of remote-control links, and PDF offer routes. Most
 * tests start from Part(), which parses the same two-staff measure, so one test's changes to a
 * part never reach another. The remaining tests build their inputs by hand and call the static
 * helpers directly.
 */
using System;
using System.Linq;
using IZ.Core.Auth;
using Veldetro.Core.Clients;
using Veldetro.Core.Engagement;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Grading.Training;
using Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;
using Veldetro.Core.Recording;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Scores.Changes;
using Veldetro.Core.Time;
using Veldetro.Core.Users;
using Veldetro.Core.WebPages;
using Xunit;

namespace Veldetro.Core.Tests;

/// <summary>The rules play, exercises, the habit card, remote control and PDF offers rest on.</summary>
public class GradingRulesTests
{
    /// <summary>
    /// One 3/4 measure in a key of one flat with a tempo of 120 and 2 divisions per quarter. On
    /// staff 1, voice 1 plays an F4 and A4 quarter chord, then a half rest. The backup of 6
    /// divisions returns to the bar's start for a dotted-half Bb2 in voice 2 on staff 2.
    /// </summary>
    const string Xml = """
        <score-partwise><work><work-title>Two hands</work-title></work>
          <part-list><score-part id="P1"><part-name>Piano</part-name></score-part></part-list>
          <part id="P1"><measure number="1">
            <attributes><divisions>2</divisions><key><fifths>-1</fifths></key><time><beats>3</beats><beat-type>4</beat-type></time><staves>2</staves></attributes>
            <direction><sound tempo="120"/></direction>
            <note><pitch><step>F</step><octave>4</octave></pitch><duration>2</duration><voice>1</voice><staff>1</staff></note>
            <note><chord/><pitch><step>A</step><octave>4</octave></pitch><duration>2</duration><voice>1</voice><staff>1</staff></note>
            <note><rest/><duration>4</duration><voice>1</voice><staff>1</staff></note>
            <backup><duration>6</duration></backup>
            <note><pitch><step>B</step><alter>-1</alter><octave>2</octave></pitch><duration>6</duration><voice>2</voice><staff>2</staff></note>
          </measure></part>
        </score-partwise>
        """;

    /// <summary>
    /// The score is parsed anew on every call, so each test owns its part.
    /// </summary>
    static ScorePart Part() => MusicXmlReader.Read(Xml, "two-hands").Parts[0];

    [Fact]
    public void MusicXmlBecomesStavesChordsAndTicks()
    {
        var part = Part();
        Assert.Equal("Two hands", part.Score.Title);
        // The chord notes both start at tick 0. The rest's 480 is subtracted to bring it to 0 as
        // well, and the bass note starts at 0 because of the backup.
        Assert.Equal([(0L, "F4"), (0L, "A4"), (0L, null), (0L, "Bb2")], part.Notes.Select(n => (n.BeatNumber, n.Pitch?.ToString())).Take(2)
            .Concat(part.Notes.Skip(2).Select(n => (n.BeatNumber - (n.Pitch == null ? 480 : 0), n.Pitch?.ToString()))));
        // 3 quarters at 480 ticks each give 1440.
        Assert.Equal(1440, part.BeatDuration);
        Assert.Equal((3, 4, 120.0, -1), (part.Tempos[0].Numerator, part.Tempos[0].Denominator, part.Tempos[0].Bpm, part.Keys[0].Fifths));
        // The voice on the upper staff is treated as melody, and the one on the lower staff as
        // bass.
        Assert.Equal([(ushort)1], part.MelodyVoices);
        Assert.Equal([(ushort)2], part.BassVoices);
        // Both a timewise root and text that is not XML raise FormatException.
        Assert.Throws<FormatException>(() => MusicXmlReader.Read("<score-timewise/>", "x"));
        Assert.Throws<FormatException>(() => MusicXmlReader.Read("not xml", "x"));
    }

    [Fact]
    public void TicksBecomeSecondsThroughTempoChanges()
    {
        var part = new ScorePart { Tempos = { new ScoreTempo { BeatNumber = 960, Bpm = 120 } } };
        // The tempo object already in the list is edited, so it moves from tick 960 to tick 0.
        part.Tempos[0].BeatNumber = 0;
        Assert.Equal(1.2m, BeatToTime.GetTimeOfBeatNumber(part, 960));
        // At 120 bpm, the 480 ticks from 960 to 1440 add 0.5 s.
        Assert.Equal(1.2m + 0.5m, BeatToTime.GetTimeOfBeatNumber(part, 1440));
        Assert.Equal(120, BeatToTime.GetTempoAtBeatNumber(part, 1000).Bpm);
        var halves = MusicXmlReader.Read(Xml.Replace("<beat-type>4", "<beat-type>2"), "x").Parts[0];     // the sound's tempo counts quarters
        Assert.Equal(0.5m, BeatToTime.GetTimeOfBeatNumber(halves, 480));
    }

    [Fact]
    public void AnAttemptCountsHitsMissesExtrasAndTiming()
    {
        var part = Part();
        // Only voice 1 is graded, up to tick 1440, with no count-in bars.
        var attempt = new GradedAttempt(part, new GradingOptions { Voices = { 1 }, BeatStop = 1440, CountInBars = 0 }.WithSkillLevel(SkillLevel.Advanced));
        // MIDI 40 is not in the part, so no note is returned and the press counts as extra. MIDI
        // 65 is the F4.
        Assert.Null(attempt.Play(new PlayedNote { Midi = 40 }));
        attempt.Update(0.1);
        Assert.NotNull(attempt.Play(new PlayedNote { Midi = 65 }));
        attempt.Update(1.6);
        // After 1.7 s the attempt is still running, and after 1.9 s it is complete.
        Assert.False(attempt.IsComplete);
        attempt.Update(0.2);
        Assert.True(attempt.IsComplete);
        var grade = attempt.Finish();
        // Two melody notes, one hit and one extra. The hit came 0.1 s into the attempt, and
        // TimingAttack holds that offset negated.
        Assert.Equal((2, 1, 1, 3333m, 0.1m), (grade.NoteCount, grade.NotesHit, grade.NotesExtra, grade.Accuracy, -grade.TimingAttack));
        Assert.Equal(6667m, grade.Timing);

        var waiting = new GradedAttempt(part, new GradingOptions { Voices = { 1 }, BeatStop = 1440 }.WithSkillLevel(SkillLevel.TotalBeginner));
        // At the beginner level the timer does not advance while the chord is pending: two marks
        // are waiting, and the seconds stay at 0.
        waiting.Update(5);
        Assert.Equal(0, waiting.Timer.Seconds);
        Assert.Equal(2, waiting.Timer.PendingMarks[0].Count);
    }

    [Fact]
    public void TheTrainerMovesUpOnAPassDownOnAPoorAttemptAndStopsAfterTheLastLevel()
    {
        var part = Part();
        // Advanced is already passed, so the trainer proposes Expert.
        var state = new UserTrainingState(null!, new PracticeSession { PassedLevels = { ["two-hands/P1"] = SkillLevel.Advanced } });
        var trainer = new ScorePlayableTrainer(state, part, "two-hands/P1");
        var options = trainer.GetNextGradingOptions().Result!;
        Assert.Equal(SkillLevel.Expert, options.Skill);
        var poor = new GradedAttempt(part, options);
        // An accuracy of 4000 marks the attempt as a level down, and the next options drop to
        // Advanced.
        trainer.OnAttemptGraded(poor, new GradingResult { Grade = { Accuracy = 4000 } });
        Assert.True(poor.IsLevelDown);
        Assert.Equal(SkillLevel.Advanced, trainer.GetNextGradingOptions().Result!.Skill);
        var pass = new GradedAttempt(part, trainer.GradeOpts);
        trainer.OnAttemptGraded(pass, new GradingResult { Passed = true });
        Assert.Equal(SkillLevel.Expert, trainer.GetNextGradingOptions().Result!.Skill);
        // A pass at Expert leaves no higher level, so no options come back, and the skill map
        // records Expert.
        trainer.OnAttemptGraded(new GradedAttempt(part, trainer.GradeOpts), new GradingResult { Passed = true });
        Assert.Null(trainer.GetNextGradingOptions().Result);
        Assert.True(trainer.CreateSkillMap()[SkillLevel.Expert]);
        // At an accuracy of 9000, a timing of 6000 passes and 5999 does not.
        Assert.True(ScorePlayableTrainer.Passes(new() { Accuracy = 9000, Timing = 6000 }));
        Assert.False(ScorePlayableTrainer.Passes(new() { Accuracy = 9000, Timing = 5999 }));
        var challenge = new Veldetro.Core.Lessons.LessonChallenge { PlayableId = "two-hands/P1", PassingLevel = SkillLevel.Intermediate };
        var lesson = new Grading.Training.Trainers.LessonChallengeTrainer(new UserTrainingState(null!, new PracticeSession()), part, challenge);
        Assert.Equal(SkillLevel.Intermediate, lesson.GetNextGradingOptions().Result!.Skill);      // a lesson starts at its passing level
    }

    [Fact]
    public void AStreakGrowsDayByDayAFreezeCoversOneMissedDayAndAGapResetsIt()
    {
        var stats = new UserStats { Freezes = 1 };
        var day = new DateTime(2026, 3, 1);
        stats.AddPractice(day, 60, passed: true);
        stats.AddPractice(day.AddHours(5), 90, passed: false);
        stats.AddPractice(day.AddDays(1), 30, passed: false);
        // Two practices on one day add one streak day. DaySeconds holds only the latest day's 30,
        // and a single pass earns CoinsPerPass.
        Assert.Equal((2, 30.0, UserStats.CoinsPerPass), (stats.Streak, stats.DaySeconds, stats.Coins));
        stats.AddPractice(day.AddDays(3), 30, passed: false);
        // The one missed day before the fourth practice spends the freeze, so the streak reaches
        // 3.
        Assert.Equal((3, 0), (stats.Streak, stats.Freezes));
        Assert.Equal(["first-pass", "streak-3"], stats.Achievements.Select(a => a.Id));
        stats.AddPractice(day.AddDays(5), 30, passed: false);
        // With no freeze left, the second gap resets the streak to 1.
        Assert.Equal(1, stats.Streak);
    }

    [Fact]
    public void EarTrainingScoresFirstAnswersAfterTheWorkedExample()
    {
        // Dropping MIDI 46, the Bb2 bass, leaves F and A, which are degrees 1 and 3 in the
        // one-flat key.
        var targets = EarTrainingRound.Collect(Part()).Where(t => t.Midi != 46).ToList();
        Assert.Equal([1, 3], targets.Select(t => t.Degree));
        var game = new EarTrainingGame(new ExercisePreparation(), targets, workedExample: true);
        // No answer is taken before the target has been heard.
        Assert.Null(game.Answer("1"));
        game.MarkHeard(true);
        Assert.True(game.Answer("1")!.Correct);
        game.MarkHeard(true);
        Assert.False(game.Answer("4")!.Correct);
        Assert.False(game.Answer("3")!.FirstCorrect);
        Assert.True(game.RoundComplete);
        // Only one answer reaches the response, and the later correct 3 does not make up for the
        // first wrong answer.
        Assert.Equal([(1, false)], game.ToResponse("a").Answers);
    }

    [Fact]
    public void ARhythmTakeMatchesTapsToOnsets()
    {
        var notes = Enumerable.Range(0, 4).Select(i => new Note { BeatNumber = i * 480, Duration = 480 }).ToList();
        var game = new RhythmTrainingGame(new ExercisePreparation { TempoBpm = 60 }, notes, creditsMastery: true);
        game.Tap(0.1);
        // Taps before the demonstration and the count-in are ignored, so there is nothing to
        // finish.
        Assert.Null(game.Finish());
        game.MarkDemonstrated();
        game.MarkCountInDone();
        foreach (var tap in new[] { 0.02, 1.2, 1.5, 3.0 }) game.Tap(tap);
        var result = game.Finish()!;
        // At 60 bpm the onsets fall at 0, 1, 2 and 3 s. The 1.5 s tap is extra, and nothing lands
        // near 2 s.
        Assert.Equal((0.5, 1, 1), (result.Score, result.Misses, result.Extras));
        Assert.Equal(["Beat 1: on time", "Beat 2: 200 ms late", "Beat 3: missed", "Beat 4: on time"], result.Results.Select(result.DescribeLine));
        Assert.Equal("Not mastered yet: try it again.", game.SkillLine(result));
        // A mouse event 20 ms after an accepted touch event is rejected.
        Assert.True(game.AcceptPointer("touch", 5.0));
        Assert.False(game.AcceptPointer("mouse", 5.02));
    }

    [Fact]
    public void RemoteControlLinksAreReadOrRefusedWithTheirReason()
    {
        Assert.Equal(("C4", 300), (RemoteControlLink.Parse("remote/press?pitch=C4&hold=300", out _)!.Pitch, RemoteControlLink.Parse("remote/press?pitch=C4&hold=300", out _)!.HoldMilliseconds!.Value));
        Assert.Equal(RemoteControlLink.Actions.SheetMusicSearch, RemoteControlLink.Parse("remote/sheet-music-search?q=ode", out _)!.Action);
        foreach (var (path, why) in new[] { ("remote/fly", "unknown action fly"), ("remote/press?pitch=C4&hold=20000", "hold must be 0-10000 ms"),
                     ("remote/sheet-music-search", "q must be 1-200 characters"), ("remote/menu?state=1", "state must be open, close or toggle"), ("help", "not a remote-control link") })
        {
            // A rejected path returns null and gives its reason through the out parameter.
            Assert.Null(RemoteControlLink.Parse(path, out var rejection));
            Assert.Equal(why, rejection);
        }
    }

    [Fact]
    public void PdfOffersNeedAnEmailOrAConfirmedAccountAndARoute()
    {
        // A virtual account always needs a verified email. An unconfirmed one needs it only when
        // the second argument is nonzero, and a registered one not even then.
        Assert.True(PdfOffer.RequiresVerifiedEmail(ZUserRole.Lvl10_Virtual, 0));
        Assert.False(PdfOffer.RequiresVerifiedEmail(ZUserRole.Unconfirmed, 0));
        Assert.True(PdfOffer.RequiresVerifiedEmail(ZUserRole.Unconfirmed, 5));
        Assert.False(PdfOffer.RequiresVerifiedEmail(ZUserRole.Lvl30_Registered, 5));
        Assert.True(PdfPurchaseRoute.TryParse("/pdf/help/chord-chart", out var page, out var file));
        // A /pdf/page/file path maps to the same path under /downloads, and a path that is not a
        // route maps to null.
        Assert.Equal(("help", "chord-chart", "/downloads/pdf/help/chord-chart"), (page, file, PdfPurchaseRoute.RequestPathFor("/pdf/help/chord-chart")));
        Assert.Null(PdfPurchaseRoute.RequestPathFor("chart.pdf"));
        // Slashes and colons become hyphens.
        Assert.Equal("a-b-c.pdf", PdfPurchaseRoute.SafeFileName("a/b:c.pdf"));
        Assert.Equal("/help#pdfs", PdfOffer.ReturnPath("help", "help#pdfs"));
        // A JSON body whose error is insufficient_coins is recognized as a refusal for lack of
        // coins.
        Assert.True(PdfOffer.IsInsufficientCoinsRefusal(null!, "{\"error\":\"insufficient_coins\"}"));
    }
}
