/*
 * Runs a rhythm-tapping exercise page: it builds the UI, plays a demonstration and a count-in on
 * the metronome, collects taps, grades them and posts the result. A run goes through Prepare (or
 * Preview for Listen), then ScheduleAt, RenderScore, a polled wait on the audio DSP clock until
 * the tap window ends, and Finish. Key and pointer timestamps are moved onto the DSP clock through
 * _inputToDsp and measured from _tapZero. TimingCalibration then corrects them before they reach
 * the game. Calibration mode reuses the same input path to collect pulse offsets, which are stored
 * as a JSON pref. StopSound cancels the shared _playCts, which ends every pending wait loop.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Audio.Synths;
using Cysharp.Threading.Tasks;
using IZ.Core;
using IZ.Core.Api;
using IZ.Core.Contexts;
using IZ.Core.Json;
using Lib;
using Lib.Users;
using Pages.Play.InfiniteScroll;
using Veldetro.Core;
using Veldetro.Core.Grading;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Seeds.Exercises;
using Veldetro.Core.Songs.Seeds.Stubs;
using Veldetro.Core.Sitemap.Exercises;
using UnityEngine;
using UnityEngine.UIElements;
using Page = Components.EngravedDocument.EngravedDocumentStage.Page;
using EngravedDocument = Components.EngravedDocument.EngravedDocument;
using EngravedDocumentStage = Components.EngravedDocument.EngravedDocumentStage;
using ExercisesSeed = Veldetro.Core.TuneLib.ExercisesSeed;

namespace Pages.Exercises;

public class RhythmTrainingController : ExercisesScreenSubPageController<SongExercisesPage>
{
    /// <summary>
    /// Sent with GradeFinish; Prepare replaces it for each graded attempt.
    /// </summary>
    private string _clientAttemptId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// _stage and _tempo are set by the stage and tempo buttons; together they form the
    /// "stage|tempo" StageId, for example "quarter-pulses|80".
    /// </summary>
    private string _stage = "quarter-pulses";
    private int _tempo = 80;
    private readonly Label _status;
    private readonly Label _score;
    private readonly VisualElement _pad;
    private readonly VisualElement _resultControls = new() { name = "rhythmResultControls" };
    private readonly EngravedDocument _music = new() { name = "rhythmMusic" };
    private readonly List<Button> _controls = new();
    private RhythmTrainingGame? _game;
    private string? _sessionId;
    private CancellationTokenSource? _playCts;
    /// <summary>
    /// Audio time at which the tap window opens; each tap is measured as seconds after it.
    /// </summary>
    private double _tapZero;
    private bool _calibrating;
    private double _calibZero;
    private double _calibPulse;
    /// <summary>
    /// Gap between the DSP clock and realtimeSinceStartup. CapturedAudioTime adds it to event
    /// timestamps, and Run and Calibrate capture it again each time.
    /// </summary>
    private double _inputToDsp;
    /// <summary>
    /// Ignores repeated KeyDown events while Space is held; OnKeyUp clears it.
    /// </summary>
    private bool _spaceDown;
    /// <summary>
    /// Stops a second Run from starting while one is in progress.
    /// </summary>
    private bool _running;
    private EngravedDocumentStage? _musicStage;
    private readonly TuneUnityPrefs _outputPrefs;
    /// <summary>
    /// Last seen sample rate, so that a pref write with the same rate is not treated as an output
    /// change.
    /// </summary>
    private double _outputSampleRate;
    public SongStub? ItemData { get; set; }
    public RhythmTrainingController(ExercisesScreen screen, VisualElement root) : base(screen, root)
    {
        _status = new Label("Choose a tempo, then Start") { name = "rhythmStatus" };
        _score = new Label("") { name = "rhythmScore" };
        _pad = new VisualElement { name = "rhythmPad" }; _pad.focusable = true;
        _pad.style.minHeight = 180; _pad.style.unityTextAlign = TextAnchor.MiddleCenter;
        _pad.Add(new Label("Tap") { name = "rhythmPadText" });
        _pad.RegisterCallback<PointerDownEvent>(OnPointer);
        Root.RegisterCallback<KeyDownEvent>(OnKey);
        Root.RegisterCallback<KeyUpEvent>(OnKeyUp);
        Root.Add(_status); Root.Add(_music); Root.Add(_pad); Root.Add(Controls()); Root.Add(_score);
        _resultControls.style.flexDirection = FlexDirection.Row; _resultControls.style.flexWrap = Wrap.Wrap;
        _resultControls.style.display = DisplayStyle.None;
        // Retry starts a full graded attempt, which creates a new server session.
        _resultControls.Add(Button("Retry", () => Run(false).Forget()));
        _resultControls.Add(Button("Play this rhythm on piano", () => {
            var song = ItemData ?? ExercisesSeed.RhythmTraining.Songs.First();
            // Uses the stage of the round just played, since _stage may have been changed since.
            ExercisesScreen.PlayPlayableId(RhythmTrainingRound.StageScore(song, _game?.StageId ?? _stage).Id).Forget();
        }));
        Root.Add(_resultControls);
        ComposePortable(ExerciseDefinition.RhythmTraining);
        // The stored calibration is loaded before the current sample rate is noted, and the result
        // is saved straight away.
        LoadCalibration();
        Application.focusChanged += OnFocusChanged;
        _outputPrefs = Tune.AudioVideo.Prefs;
        _outputSampleRate = _outputPrefs.SampleRate;
        TimingCalibration.Current.NoteSampleRate(_outputPrefs.SampleRate);
        SaveCalibration();
        _outputPrefs.OnValueChanged += OnOutputConfigurationChanged;
    }

    /// <summary>
    /// Only speaker or sample-rate prefs matter. A speaker change always counts, while a rate
    /// change counts only above 0.5 Hz, so 44100 to 48000 interrupts the take and 48000 to 48000
    /// does not.
    /// </summary>
    private void OnOutputConfigurationChanged(object? sender, string key)
    {
        if (key != nameof(TuneUnityPrefs.CurrentSpeaker) && key != nameof(TuneUnityPrefs.SampleRate))
        {
            return;
        }

        var changed = key == nameof(TuneUnityPrefs.CurrentSpeaker)
            || Math.Abs(_outputSampleRate - _outputPrefs.SampleRate) > 0.5;
        _outputSampleRate = _outputPrefs.SampleRate;
        if (!changed) { return; }
        // A take that already reached Result keeps its result; any other phase is interrupted.
        if (_game is not null && _game.Phase != RhythmPhase.Result)
        {
            _game.Interrupt();
        }
        _calibrating = false;
        StopSound();
        SaveCalibration();
        _status.text = $"Audio output changed. Count in again. {TimingCalibration.Current.Describe()}";
    }

    /// <summary>
    /// Removes every subscription made in the constructor and destroys the render stage if one was
    /// created.
    /// </summary>
    public override void Dispose()
    {
        if (_musicStage != null) UnityEngine.Object.Destroy(_musicStage.gameObject);
        Application.focusChanged -= OnFocusChanged;
        _outputPrefs.OnValueChanged -= OnOutputConfigurationChanged;
        _pad.UnregisterCallback<PointerDownEvent>(OnPointer); Root.UnregisterCallback<KeyDownEvent>(OnKey); Root.UnregisterCallback<KeyUpEvent>(OnKeyUp); StopSound(); base.Dispose();
    }
    /// <summary>
    /// Only losing focus acts; regaining focus does nothing.
    /// </summary>
    private void OnFocusChanged(bool focused)
    {
        if (focused) return;
        if (_game is not null && _game.Phase != RhythmPhase.Result) _game.Interrupt();
        _calibrating = false;
        _spaceDown = false;
        StopSound();
        _status.text = "Interrupted. Count in again. This take grants no mastery.";
    }
    protected override void OnBecameHidden()
    {
        _spaceDown = false;
        if (_game is not null && _game.Phase != RhythmPhase.Result) _game.Interrupt();
        _calibrating = false; StopSound(); base.OnBecameHidden();
    }

    private VisualElement Controls()
    {
        var box = new VisualElement { name = "rhythmControls" };
        box.style.flexDirection = FlexDirection.Row; box.style.flexWrap = Wrap.Wrap;
        box.Add(Button("Listen", () => Run(true).Forget()));
        box.Add(Button("Start", () => Run(false).Forget()));
        box.Add(Button("Calibration", () => Calibrate().Forget()));
        box.Add(Button("Reset", ResetCalibration));
        box.Add(Button("Skip", SkipCalibration));
        foreach (var value in RhythmTrainingRound.Tempos)
        {
            // Each loop iteration captures its own value, so every tempo button sets its own BPM.
            box.Add(Button($"{value} BPM", () => _tempo = value));
        }
        foreach (var id in RhythmTrainingSeed.StageIds)
        {
            box.Add(Button(RhythmTrainingSeed.TitleFor(id), () => _stage = id));
        }
        return box;
    }
    private Button Button(string text, Action click)
    {
        // Every button is kept in _controls so that Run can disable all of them while it runs.
        var b = new Button(click) { text = text }; b.style.minWidth = 44; b.style.minHeight = 44; b.style.marginRight = 8; _controls.Add(b); return b;
    }
    /// <summary>
    /// _spaceDown is set before the focus checks. A Space press in a text field therefore also
    /// blocks repeats until key up.
    /// </summary>
    private void OnKey(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Space) return;
        if (_spaceDown) return;
        _spaceDown = true;
        var focus = Root.panel?.focusController.focusedElement;
        if (evt.target is TextField || focus is TextField) return;
        // Space on another focused button would click it, so the press is left alone. The tap pad
        // itself still counts.
        if (focus is UnityEngine.UIElements.Button && focus != _pad) return;
        evt.StopPropagation();
        // Event timestamps are in milliseconds and are converted to seconds first.
        var dsp = CapturedAudioTime(evt.timestamp / 1000d);
        if (_calibrating) CaptureCalibration(dsp); else Accept(dsp, "key");
    }
    private void OnKeyUp(KeyUpEvent evt) { if (evt.keyCode == KeyCode.Space) _spaceDown = false; }
    private void OnPointer(PointerDownEvent evt)
    {
        var dsp = CapturedAudioTime(evt.timestamp / 1000d);
        var kind = evt.pointerType.ToString().ToLowerInvariant();
        // When a game exists, it may refuse this pointer kind; refused presses are also kept out
        // of calibration.
        if (_game is not null && !_game.AcceptPointer(kind, dsp)) return;
        if (_calibrating) CaptureCalibration(dsp);
        else Accept(dsp, kind);
    }
    /// <summary>
    /// Maps the captured time to output time, subtracts _tapZero and applies the calibration
    /// correction. For example, a mapped time of 12.30 with _tapZero at 12.00 passes 0.30 s to
    /// CorrectInputSeconds.
    /// </summary>
    private void Accept(double dsp, string kind)
    {
        if (_game is null) return;
        if (kind == "key" && !RhythmTrainingGame.AcceptsSpace("DIV")) return;
        var time = TimingCalibration.Current.CorrectInputSeconds(
            RhythmClock.MapInputToOutput(dsp, 0) - _tapZero);
        _game.Tap(time);
    }
    private void CaptureCalibration(double dsp)
    {
        // Measured from _calibZero, the time of the first calibration pulse, and compared with the
        // pulse spacing.
        var output = RhythmClock.MapInputToOutput(dsp, 0) - _calibZero;
        TimingCalibration.Current.AddSample(TimingCalibration.PulseOffset(output, _calibPulse));
        _status.text = $"{TimingCalibration.Current.Offsets.Count} / {TimingCalibration.Samples}";
        // Once the sample count is reached, calibration stops and is saved.
        if (TimingCalibration.Current.Offsets.Count >= TimingCalibration.Samples) { _calibrating = false; SaveCalibration(); _status.text = TimingCalibration.Current.Describe(); }
    }

    /// <summary>
    /// With demoOnly set (Listen), a local round is built and only the demonstration plays; no
    /// server session is opened and nothing is graded.
    /// </summary>
    private async UniTask Run(bool demoOnly)
    {
        if (_running) return;
        _running = true; _resultControls.style.display = DisplayStyle.None;
        foreach (var b in _controls) b.SetEnabled(false);
        StopSound(); _calibrating = false;
        // The clock gap is captured again for each run, so timestamps from this take use a fresh
        // offset.
        _inputToDsp = AudioSettings.dspTime - Time.realtimeSinceStartupAsDouble;
        _playCts = new CancellationTokenSource(); var token = _playCts.Token;
        try
        {
            if (!demoOnly) await Prepare(); else _game = Preview();
            if (_game is null || token.IsCancellationRequested) return;
            _status.text = "Listen";
            // The 0.05 s lead keeps the first beat from being scheduled in the past.
            var now = AudioNow() + .05;
            // The demonstration is not awaited yet, so the score renders while the beats play.
            var demonstration = ScheduleAt(now, _game.DemonstrationTimes, token);
            await RenderScore(token);
            await demonstration;
            if (token.IsCancellationRequested || _game is null) return;
            _game.MarkDemonstrated();
            if (demoOnly) { _status.text = "Tempo " + _tempo; return; }
            // _tapZero is fixed before the count-in so that taps during the count-in are measured
            // against the same origin.
            var countStart = AudioNow() + .05; _tapZero = countStart + _game.CountInDuration;
            await ScheduleAt(countStart, _game.CountInTimes, token);
            if (token.IsCancellationRequested || _game is null) return;
            while (AudioNow() < _tapZero)
            {
                if (token.IsCancellationRequested) return;
                await UniTask.Yield();
            }
            _game.MarkCountInDone();
            _status.text = TimingCalibration.Current.CreditsMastery ? "Tap the rhythm" : TimingCalibration.Current.Describe();
            var end = _tapZero + _game.PhraseSeconds;
            while (AudioNow() < end)
            {
                if (token.IsCancellationRequested) return;
                await UniTask.Yield();
            }
            // An interrupted game is no longer in Tap, so a cancelled or interrupted take never
            // reaches Finish.
            if (token.IsCancellationRequested || _game.Phase != RhythmPhase.Tap) return;
            await Finish();
        }
        catch (Exception ex)
        {
            // Errors, such as missing audio or a missing music display, end the take and show
            // their message in the status label.
            _game?.Interrupt();
            StopSound();
            _status.text = ex.Message;
        }
        finally
        {
            // Runs on every exit path, including early returns, so the buttons are always enabled
            // again.
            _running = false;
            foreach (var b in _controls) b.SetEnabled(true);
        }
    }

    /// <summary>
    /// All beats are handed to the metronome at once. The loop then only follows the DSP clock to
    /// update the count-in label, and it returns quietly on cancellation.
    /// </summary>
    private async UniTask ScheduleAt(double start, IReadOnlyList<double> offsets,
        CancellationToken token)
    {
        // Only a MetronomeSynth can schedule beats; without one, this throws and Run's catch shows
        // the message.
        var metronome = TuneUnity.Singleton?.AudioVideo.Metronome as MetronomeSynth;
        if (metronome is null) throw new InvalidOperationException(
            "Sound is unavailable. Try again when audio is ready.");
        metronome.ScheduleBeats(start, offsets);
        for (var i = 0; i < offsets.Count; i++)
        {
            var at = start + offsets[i];
            while (AudioNow() < at)
            {
                if (token.IsCancellationRequested) return;
                await UniTask.Yield();
            }
            if (token.IsCancellationRequested) return;
            _status.text = _game?.Phase == RhythmPhase.CountIn ? _game.CountLabel(i) : _status.text;
        }
    }

    /// <summary>
    /// Builds the round locally with seed 1 and the beginner level, so each Listen of a given stage
    /// and tempo gives the same notes.
    /// </summary>
    private RhythmTrainingGame Preview()
    {
        var song = ItemData ?? ExercisesSeed.RhythmTraining.Songs.First();
        var score = RhythmTrainingRound.StageScore(song, _stage).Data;
        var part = score.Parts.First();
        var offer = ExerciseFinish.BuildPreparation(part, ExerciseKind.RhythmTraining,
            1, _stage + "|" + _tempo, SkillLevel.TotalBeginner);
        var notes = RhythmTrainingRound.Resolve(RhythmTrainingRound.Select(part,
            offer.Seed, offer.TempoBpm), offer.TargetIds);
        return new RhythmTrainingGame(offer, notes,
            TimingCalibration.Current.CreditsMastery);
    }

    /// <summary>
    /// Makes two server calls: one opens a practice session, then one prepares the graded exercise.
    /// The seed falls between 1 and int.MaxValue - 1.
    /// </summary>
    private async UniTask Prepare()
    {
        var song = ItemData ?? ExercisesSeed.RhythmTraining.Songs.First();
        var score = RhythmTrainingRound.StageScore(song, _stage).Data;
        var part = score.Parts.First();
        var practice = await ZContexts.BeginRequest<GradeMutations>(Context).PracticeSessionBegin(new()
        { Context = Context, InstrumentType = InstrumentType.Piano }).Execute();
        var seed = new System.Random().Next(1, int.MaxValue);
        var session = await ZContexts.BeginRequest<GradeMutations>(Context).GradePrepare(new()
        { Context = Context, PracticeSessionId = practice.Id, ScoreId = score.Id, ScorePartId = part.Id,
          ExerciseKind = ExerciseKind.RhythmTraining, ExerciseSeed = seed,
          StageId = _stage + "|" + _tempo }).Execute();
        _sessionId = session.Id;
        _clientAttemptId = Guid.NewGuid().ToString("N");
        // The server's preparation is used when present; otherwise the same seed builds one
        // locally.
        var offer = session.ExercisePreparation ?? ExerciseFinish.BuildPreparation(part,
            ExerciseKind.RhythmTraining, seed, _stage + "|" + _tempo, SkillLevel.TotalBeginner);
        var notes = RhythmTrainingRound.Resolve(RhythmTrainingRound.Select(part,
            offer.Seed, offer.TempoBpm), offer.TargetIds);
        _game = new RhythmTrainingGame(offer, notes,
            TimingCalibration.Current.CreditsMastery);
    }
    /// <summary>
    /// Shows the result and highlights before posting it. If posting fails, the message goes to the
    /// status label and the shown score stays.
    /// </summary>
    private async UniTask Finish()
    {
        if (_game is null || _sessionId is null) return;
        // Without a session, or when the game returns no result, nothing is shown or posted.
        var result = _game.Finish(); if (result is null) return;
        _resultControls.style.display = DisplayStyle.Flex; HighlightScore();
        // Score is a fraction, so a score of 0.874 prints as "Timing 87 percent".
        _score.text = $"Timing {(int)Math.Round(result.Score*100)} percent. Misses {result.Misses}. Extras {result.Extras}. {result.Quality}\n" + string.Join("\n", result.Results.Select(result.DescribeLine)) + "\n" + _game.SkillLine(result);
        try { await ZContexts.BeginRequest<GradeMutations>(Context).GradeFinish(new()
        { Context = Context, ScoreSessionId = _sessionId, ExerciseResponse = _game.ToResponse(_clientAttemptId), ClientAttemptId = _clientAttemptId }).Execute(); }
        catch (Exception ex) { _status.text = ex.Message; }
    }

    private async UniTask RenderScore(CancellationToken token)
    {
        // Inactive objects are searched as well. The render stage is created once from the
        // container's prefab and reused on later runs.
        var container = UnityEngine.Object.FindAnyObjectByType<InfiniteScrollContainer>(FindObjectsInactive.Include);
        if (container == null) throw new InvalidOperationException("The music display is unavailable. Retry when it is ready.");
        if (_musicStage is null) _musicStage = EngravedDocumentStage.Create(container.containerPrefab);
        var song = ItemData ?? ExercisesSeed.RhythmTraining.Songs.First();
        var part = RhythmTrainingRound.StageScore(song, _stage).Data.Parts.First();
        var pages = await _musicStage.Render(Context, part.Score);
        // After a cancellation, the rendered pages are dropped rather than shown.
        if (token.IsCancellationRequested) return;
        _music.SetPages(pages.Select(static p => p.Texture));
        HighlightScore();
    }

    /// <summary>
    /// Called from RenderScore and again from Finish. It matches each onset's notes to note heads
    /// by score uuid, highlights only the first page with any match, and gives each highlight a
    /// badge.
    /// </summary>
    private void HighlightScore()
    {
        if (_game is null || _musicStage == null) return;
        var part = RhythmTrainingRound.StageScore(ItemData ?? ExercisesSeed.RhythmTraining
            .Songs.First(), _game.StageId).Data.Parts.First();
        foreach (var page in _musicStage.Pages)
        {
            var targets = _game.Onsets.Select((onset, index) => new {
                onset, index }).SelectMany(target => RhythmScoreFeedback.Notes(part, target.onset)
                .Where(n => page.NoteHeads.ContainsKey(n.GetScoreUuid()))
                .Select(n => new { Rect = page.NoteHeads[n.GetScoreUuid()],
                    target.index })).ToList();
            if (targets.Count != 0)
            {
                _music.Highlight(page.Index, targets.Select(t => t.Rect));
                var visible = _music.Query<VisualElement>(
                    "documentNoteHighlight").ToList();
                // The i-th target is paired with the i-th element named documentNoteHighlight, up
                // to the shorter of the two counts.
                for (var i = 0; i < Math.Min(targets.Count, visible.Count); i++)
                {
                    var badge = new Label(RhythmScoreFeedback.ShortLabel(_game, targets[i].index)) {
                        tooltip = RhythmScoreFeedback.Label(_game, targets[i].index) };
                    badge.style.fontSize = 11; badge.style.top = Length.Percent(100);
                    badge.style.position = Position.Absolute;
                    visible[i].Add(badge);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Clears the stored calibration, then schedules TimingCalibration.Samples pulses, spaced by
    /// the stage's pulse length at the chosen tempo. With a 0.5 s pulse, the offsets are 0, 0.5,
    /// 1.0 and so on.
    /// </summary>
    private async UniTask Calibrate()
    {
        StopSound(); _calibrating = true; _inputToDsp = AudioSettings.dspTime - Time.realtimeSinceStartupAsDouble;
        _calibPulse = RhythmTrainingRound.PulseSeconds(_stage, _tempo);
        // Saves immediately, so a calibration that is stopped partway leaves the reset state
        // stored.
        TimingCalibration.Current.Reset(); SaveCalibration();
        _status.text = $"Tap each pulse. {TimingCalibration.Current.Describe()}";
        var offsets = new List<double>();
        for (var i = 0; i < TimingCalibration.Samples; i++) offsets.Add(i * _calibPulse);
        // StopSound has already disposed of the previous token source, so replacing it here leaves
        // nothing behind.
        _playCts = new CancellationTokenSource(); _calibZero = AudioNow() + .05;
        await ScheduleAt(_calibZero, offsets, _playCts.Token);
    }

    private void ResetCalibration() { _calibrating = false; StopSound(); TimingCalibration.Current.Reset(); SaveCalibration(); _status.text = TimingCalibration.Current.Describe(); }
    private void SkipCalibration() { _calibrating = false; StopSound(); TimingCalibration.Current.Skip(); SaveCalibration(); _status.text = TimingCalibration.Current.Describe(); }
    /// <summary>
    /// A missing or empty pref, or one that deserializes to null, keeps the current calibration.
    /// </summary>
    private void LoadCalibration()
    {
        var json = BlazorBridge.GetPref("chordzy-timing-calibration");
        if (!string.IsNullOrEmpty(json))
        {
            var loaded = ZJson.DeserializeObject<TimingCalibration>(json);
            if (loaded != null) TimingCalibration.Current = loaded;
        }
    }
    private void SaveCalibration()
    {
        BlazorBridge.SetPref("chordzy-timing-calibration", ZJson.SerializeObject(TimingCalibration.Current));
        // The pref is written and then saved, so the change is persisted at once.
        BlazorBridge.SavePrefs();
    }
    /// <summary>
    /// Cancels the metronome's scheduled beats and the run token. Every wait loop that checks the
    /// token then returns on its next frame.
    /// </summary>
    private void StopSound()
    {
        TuneUnity.Singleton?.AudioVideo.Metronome?.CancelScheduledBeats();
        if (_playCts is not null) { _playCts.Cancel(); _playCts.Dispose(); _playCts = null; }
    }
    /// <summary>
    /// All scheduling and tap timing use this DSP clock, in seconds.
    /// </summary>
    private static double AudioNow() => AudioSettings.dspTime;

    private double CapturedAudioTime(double capturedSeconds)
    {
        return capturedSeconds + _inputToDsp;
    }
}
