/*
 * Drives the on-screen music for a Play session. The On* methods set up and tear down each session
 * and attempt, and Update runs each frame: it advances the grader, scrolls the engraved root
 * toward the current beat, ticks the metronome, cues backing notes and shows or hides the note
 * hint. Subclasses supply the engraving primitives and the root, and setting Root moves it to the
 * last scrolled position. Hiding is a set of reason flags, so a pause and a prompt can each hide
 * the music, and it shows again only once every reason is cleared. A scrub pauses the grader until
 * Update glides the root to the scrub target.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Audio.Synths;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Utils;
using IZ.Core.Utils.Drawing;
using Lib.Behaviours;
using Pages.Play.Chordle;
using Pages.Play.Engraving;
using Pages.Play.Prompts;
using Veldetro.Core.Analytics;
using Veldetro.Core.Analytics.Events;
using Veldetro.Core.Sounds.Backing;
using Veldetro.Core.Sounds.Metronome;
using Veldetro.Core.Sounds.Notes;
using Veldetro.Core.Engraving;
using Veldetro.Core.Engraving.Engravings;
using Veldetro.Core.Grading;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Recording;
using Veldetro.Core.Grading.Prompts;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Time;
using Components.Pausing;
using Zenject;

namespace Pages.Play
{
    /// <summary>
    /// Abstract base: subclasses implement the five Engrave methods and assign Root, while the On*
    /// methods carry the session and attempt lifecycle.
    /// </summary>
    public abstract class PlayVisualization : TuneBehaviour, IGradedEngraver
    {
        [UnityEngine.SerializeField]
        private PlayUI _playUI;
        private BeginPlayPrompt _beginPlayPrompt;
        private PlayNotesPrompt _playNotesPrompt;
        private ChordlePrompt _chordlePrompt;
        private TimeBandBehaviour _timeBand;
        protected AppFlow AppFlow;

        // State
        private MusicRenderer _root;
        /// <summary>
        /// Bit set of HideReason flags; the music counts as hidden while any bit is set.
        /// </summary>
        private HideReason _hidden;
        private bool _isReady;
        private PauseScreen _pauseScreen;
        /// <summary>
        /// Non-null only while a scrub is underway; Update clears it on arrival, which ends the
        /// wait inside Scrub.
        /// </summary>
        private ScrubTo _scrubbing;
        /// <summary>
        /// Last anchored position given to the root; it is kept even without a root so a newly set
        /// Root can be placed there, and each scroll step starts from it.
        /// </summary>
        private UnityEngine.Vector2 _lastRoot;
        private string _metronomeAttemptId;
        /// <summary>
        /// The value -1 means nothing has ticked yet for this attempt, so the first frame always
        /// counts as a new beat.
        /// </summary>
        private int _lastBeatIndex = -1;
        private int _lastSubIndex = -1;

        /// <summary>
        /// Distances are in the root's anchored-position units, and speeds are in those units per
        /// second because Update multiplies them by Time.deltaTime.
        /// </summary>
        private const float ScrollDistFar = 500f;
        private const float ScrollSpeedMin = 2000f;

        public abstract IEngravedContainer EngraveContainer(EngravingStyle style, string uuid, ZPoint pos,
            ZSize size, IConstrainedBeatSpan range, IEngravedContainer existing,
            IEngravedContainer parentContainer,
            GradedObject grade);

        public abstract IEngravedGlyph EngraveGlyph(EngraverOptions opts, GlyphName glyphName);
        public abstract IEngravedLine EngraveLine(EngraverOptions opts);
        public abstract IEngravedPath EngravePath(EngraverOptions opts, ZPath path);
        public abstract IEngravedText EngraveText(EngraverOptions opts, string text);

        public MusicRenderer Root
        {
            get => _root;
            protected set
            {
                _root = value;
                // Restores the scroll position so a newly assigned root lines up at once instead
                // of starting at its own origin.
                JumpToPosition(_lastRoot);
            }
        }

        private long CurrentBeat => Grader?.CurrentAttempt?.Timer.CurrentBeat ?? 0;

        protected Grader Grader { get; private set; }

        /// <summary>
        /// Scrubbing keeps the view active even while the grader itself reports inactive, so the
        /// glide can finish.
        /// </summary>
        public bool IsActive => _isReady && Root != null && (IsScrubbing || Grader?.IsActive is true);

        /// <summary>
        ///   Whether engraving can happen right now: the app is running, an attempt is underway
        ///   or the host is previewing, and there is a root to engrave into.
        /// </summary>
        protected bool CanEngrave =>
            Lib.TuneUnity.Singleton.IsRunning &&
            (Grader?.CurrentAttempt != null || IsPreviewing) &&
            Root != null;

        /// <summary>
        ///   True when the host engraves a preview outside of a Play attempt.
        /// </summary>
        protected virtual bool IsPreviewing => false;

        public bool IsMusicHidden => _hidden != HideReason.None;

        protected virtual void UpdateUI()
        {
            if (Grader != null)
                _playUI.UpdateGrade(Grader);
        }

        private void SetHidden(HideReason reason, bool hidden)
        {
            // The logged result is computed before the field changes, so the log shows the old
            // set, the operation and the new set together.
            ZContexts.Information(Log, "[HIDE] {cur} {op} {reason} = {res}", _hidden, hidden ? "+" : "-", reason,
                hidden ? _hidden | reason : _hidden & ~reason);
            // OR adds the reason and AND-NOT removes only that reason, leaving other hide reasons
            // in place.
            if (hidden)
                _hidden |= reason;
            else
                _hidden &= ~reason;
            Root?.gameObject.SetActive(!IsMusicHidden);
            // The time band is also kept off while previewing, even when no reason hides the
            // music.
            _timeBand.gameObject.SetActive(!IsMusicHidden && !IsPreviewing);
            _playUI.IsHidden = IsMusicHidden;
        }

        protected void ShowTimeBand(bool shown) =>
            _timeBand.gameObject.SetActive(shown && !IsMusicHidden);

        protected virtual ZPoint ContentOffset => new ZPoint(0f, 0f);

        public bool IsScrubbing => _scrubbing != null;

        [Inject]
        public void Constructor(
            [Inject] AppFlow appFlow,
            [Inject] TimeBandBehaviour timeBand,
            [Inject] BeginPlayPrompt beginPlayPrompt,
            [Inject] PlayNotesPrompt playNotesPrompt,
            [Inject] ChordlePrompt chordlePrompt,
            [Inject] PauseScreen pauseScreen)
        {
            _timeBand = timeBand;
            _beginPlayPrompt = beginPlayPrompt;
            _playNotesPrompt = playNotesPrompt;
            _chordlePrompt = chordlePrompt;
            _pauseScreen = pauseScreen;
            AppFlow = appFlow;

            // From here on, every pause-state change is routed to OnPauseState.
            appFlow.PauseStateUpdate.AddListener(OnPauseState);
        }

        protected virtual void OnPauseState(PauseSource state, PauseSource source, PauseSource old)
        {
            // Held backing notes are released on pause so they do not keep sounding while play is
            // stopped.
            if (PauseSources.IsPaused(state))
                Lib.TuneUnity.Singleton.AudioVideo.Backing?.ReleaseAll();
            if (Grader != null)
                Grader!.IsPaused = PauseSources.IsPaused(state);
            _playUI.OnPauseState(state, source, old);
            // Pause hides the music only when PauseSources says this state should, so some pauses
            // leave the score visible.
            SetHidden(HideReason.Pause, PauseSources.IsMusicHidden(state));
            _pauseScreen.gameObject.SetActive(PauseSources.IsPauseScreenVisible(state));
            UpdateUI();
        }

        private void Update()
        {
            var grader = Grader;
            if (grader == null)
                return;
            // Without engraving ready, a root, or an active grader or scrub, the grader only
            // checks completion and nothing scrolls or sounds.
            if (!IsActive)
            {
                grader.CheckCompletion();
                return;
            }

            grader.UpdateLoop();

            var attempt = grader.CurrentAttempt;
            if (attempt == null)
                return;

            // The virtual keyboard gets the pitched notes still to come, from the current beat on,
            // in beat order; rests with no pitch are skipped.
            Tune.AppFlow.VirtualKeyboard.ShowUpcomingRange(
                attempt.AllMarks
                    .SelectMany(m => m.GradedNotes)
                    .Select(n => n.ExpectedNote)
                    .Where(n => n.Pitch != null && n.BeatNumber >= attempt.Timer.CurrentBeat)
                    .OrderBy(n => n.BeatNumber)
                    .Select(n => n.Pitch!).ToArray());

            TickMetronome(attempt);
            SoundBacking(attempt);

            // The target is the scrub destination during a scrub, otherwise the current beat's
            // position.
            var newPos = _scrubbing?.ToPosition ?? GetBeatPosition(CurrentBeat);
            var posDiff = newPos - _lastRoot;
            var scrollSpeed = _scrubbing?.Speed ?? GetPlayScrollSpeed(posDiff);
            var scrollDist = UnityEngine.Time.deltaTime * scrollSpeed;
            // Each frame moves at most speed × deltaTime. For example, at 2000 units/s and 0.016 s
            // the step is 32: a gap of 20 snaps to the target, while a gap of 100 moves 32 along
            // its direction.
            if (posDiff.magnitude <= scrollDist)
            {
                JumpToPosition(newPos);
                // Clearing the scrub here is what lets the awaiting Scrub call resume.
                _scrubbing = null;
            }
            else
            {
                var delta = scrollDist * posDiff.normalized;
                JumpToPosition(_lastRoot + delta);
            }

            UpdateHint(attempt.LastGrade);
        }

        // Plays the metronome at a sub-beat resolution tracked from the attempt's timer, and
        // updates the time band once per beat.
        private void TickMetronome(GradedAttempt attempt)
        {
            // With WaitForMe on, there is no metronome or time-band beat.
            if (attempt.Options.WaitForMe)
                return;
            // A new attempt id resets the beat and sub-beat tracking so its first beat is treated
            // as new.
            if (attempt.Id != _metronomeAttemptId)
            {
                _metronomeAttemptId = attempt.Id;
                _lastBeatIndex = -1;
                _lastSubIndex = -1;
            }

            var prefs = Tune.Me.Prefs.Metronome;
            var settings = prefs.ForScore(attempt.Timer.CurrentTempo);
            var beat = attempt.Timer.CurrentBeatIndex;
            var parts = MetronomePattern.Parts(settings.Subdivision);

            // The part of the current beat the ticker is in (0 = the beat itself), clamped in case
            // the clock reads past the beat's end.
            var subIndex = 0;
            // The sub-beat is found only when subdivisions exist and the metronome is on;
            // otherwise only whole beats are tracked.
            if (!attempt.Options.WaitForMe && parts > 1 && prefs.Enabled)
            {
                var timePerBeat = attempt.Timer.CurrentTempo.TimePerBeat;
                // The current beat is taken to start one beat before the next beat change, and a
                // negative distance into it is clamped to 0.
                var intoBeat = attempt.Timer.CurrentTime - (attempt.Timer.NextBeatChangeTime - timePerBeat);
                if (intoBeat < 0)
                    intoBeat = 0;
                // For example, with 600 per beat and 2 parts, each tick is 300: 450 into the beat
                // gives floor(1.5) = 1, and 700 gives 2, which is clamped to 1.
                var timePerTick = timePerBeat / parts;
                if (timePerTick > 0)
                    subIndex = (int)Math.Min(parts - 1, Math.Floor((double)(intoBeat / timePerTick)));
            }

            // Nothing runs until the beat or sub-beat changes, so each tick plays once however
            // many frames fall inside it.
            if (beat == _lastBeatIndex && subIndex == _lastSubIndex)
                return;
            var newBeat = beat != _lastBeatIndex;
            _lastBeatIndex = beat;
            _lastSubIndex = subIndex;

            // The time band and the beat indicator update on every new beat, even when the
            // metronome is muted or disabled.
            if (newBeat)
            {
                _timeBand.OnBeat(attempt.Timer.CurrentTempo);
                _playUI.ShowMetronomeBeat(beat, settings.Numerator, settings.Denominator);
            }

            if (!prefs.Enabled || prefs.Volume <= 0)
                return;
            var pattern = MetronomePattern.Build(settings);
            // The pattern is laid out parts-per-beat, so with 2 parts, beat 3 and sub-beat 1 give
            // index 7; an index outside the pattern plays nothing.
            var offset = beat * parts + subIndex;
            if (offset < 0 || offset >= pattern.Count)
                return;
            var tick = pattern[offset];
            Lib.TuneUnity.Singleton.AudioVideo.Metronome?.PlayTick(tick.Accent, tick.Subdivision > 0, prefs.Volume).Forget();
        }

        private float GetPlayScrollSpeed(UnityEngine.Vector2 remainingDistance)
        {
            // With no grader or attempt, the lifted comparison is false and the minimum speed
            // applies. For example, 1500 away gives 2000 × (1 + 1000/500) = 6000.
            if (Grader?.CurrentAttempt?.Options.Speed <= 0 && remainingDistance.magnitude > ScrollDistFar)
            {
                // If you're a LOOOONG way from where you need to be, then the scroll speed goes
                // up the farther you are
                return ScrollSpeedMin * (1 + (remainingDistance.magnitude - ScrollDistFar) / ScrollDistFar);
            }

            return ScrollSpeedMin;
        }

        protected virtual UnityEngine.Vector2 GetBeatPosition(long beat)
        {
            if (Grader?.Engraver == null || Grader?.CurrentAttempt == null)
                return UnityEngine.Vector2.zero;
            // The root moves left as the beat advances, so the current beat lands 200 units left
            // of the root's anchor.
            return new UnityEngine.Vector2(-Grader!.GetPositionOfBeat(beat) - 200, 0);
        }

        public void Prepare(bool debug)
        {
        }

        public void CloseContainer(IEngravedContainer container, bool done)
        {
        }

        public void FinishEngraving()
        {
            // Until this runs, IsActive stays false, and Update only checks completion.
            _isReady = true;
        }

        public virtual void EngraveExtraNote(ZPoint pos)
        {
            if (Root == null)
                return;
            ZContexts.Debug(Log, "[NOTE] extra {pos}", pos);
            var note = Root.SpawnPooledObject<ExtraNoteRenderer>();
            // The x position adds the current beat's scroll offset back to the note's position, so
            // the note sits where it was played within the scrolled root.
            note.AppearAt(Root.RectTransform,
                new UnityEngine.Vector2(-GetBeatPosition(CurrentBeat).x + pos.X + ContentOffset.X,
                    pos.Y + ContentOffset.Y));
        }

        public ZTask OnSessionBegan(Grader grader)
        {
            Grader = grader;
            // Readiness resets for each session and returns only when FinishEngraving is called.
            _isReady = false;
            _playUI.UpdateGrade(grader);
            gameObject.SetActive(true);
            return ZTask.CompletedTask;
        }

        private async Task Scrub(long beat)
        {
            // The scrub runs from wherever the root is now to the target beat's position.
            _scrubbing = new ScrubTo(beat, _lastRoot, GetBeatPosition(beat));
            ZContexts.Information(Log, "[SCRUB] {scrub} w/ {dd}",
                _scrubbing, Grader?.CurrentAttempt?.DrillDown);
            // The grader is paused for the glide and its earlier pause state is restored
            // afterwards; Grader is checked again because OnSessionEnded can clear it during the
            // wait.
            var wasPaused = Grader.IsPaused;
            Grader.IsPaused = true;
            UpdateUI();
            await Tasks.WaitUntil(() => !IsScrubbing);
            if (Grader != null) Grader.IsPaused = wasPaused;
            UpdateUI();
        }

        public void JumpToBeat(long beat) =>
            JumpToPosition(GetBeatPosition(beat));

        public virtual async ZTask OnAttemptBeginning(Grader grader, GradedAttempt attempt)
        {
            // Release any stray held backing notes from the previous attempt, then prepare the
            // backing for this one.
            _backingThrough = -1;
            Lib.TuneUnity.Singleton.AudioVideo.Backing?.ReleaseAll();
            if (attempt.ExpectedScorePart?.Score != null)
            {
                _backingPlan = BackingPlan.For(attempt.ExpectedScorePart.Score, attempt.ExpectedScorePart,
                    Tune.Me.Prefs.Backing);
                if (Lib.TuneUnity.Singleton.AudioVideo.Backing is { } backing) await backing.Prepare(_backingPlan);
                ZContexts.Information(Tune.Log, "[BACKING] plan {roles} for {attempt}", _backingPlan.Roles, attempt.Id);
            }
            _playNotesPrompt.HidePrompt();
            // A drill-down hides the music outside the new beat range and scrubs to where the
            // count-in begins; for example, range start 32 with 4 count-in beats scrubs to beat
            // 28.
            if (attempt.DrillDown != null)
            {
                _playUI.UpdateGrade(grader);
                Root?.HideForNewBeatRange(attempt.BeatRange);
                await Scrub(attempt.BeatRange.BeatNumber - attempt.CountInBeats);
            }

            _playUI.UpdateGrade(grader);
            _timeBand.UpdateStyles(grader.ScorePart.Tempos.First().GetBeatNumber(0.15M), 1);
            if (attempt.Options.ChordleChunk != null)
            {
                await _chordlePrompt.BeginAttempt(grader, attempt, attempt.Options.ChordleChunk);
            }
            else
            {
                _chordlePrompt.HidePrompt();
                // Only show initial countdown for the first piece (with Drill-Down, this will only
                // happen once)
                var showIt = attempt.DrillDown == null &&
                             await _beginPlayPrompt.LoadPrompt(grader, attempt);
                if (showIt)
                    await ShowPrompt(grader, _beginPlayPrompt);

                // If the user leaves from the countdown, the keyboard range and pause check are
                // skipped.
                if (_beginPlayPrompt.Leaving)
                    return;

                Tune.AppFlow.VirtualKeyboard.ShowPieceRange(
                    attempt.AllMarks
                        .SelectMany(m => m.GradedNotes)
                        .Select(n => n.ExpectedNote)
                        .Where(n => n.Pitch != null)
                        .OrderBy(n => n.BeatNumber)
                        .Select(n => n.Pitch!).ToArray());

                ZContexts.Debug(Log, "NEXT ATTEMPT {sk} {speed}% BEAT {b} ({bn})", attempt.Skill,
                    attempt.Options.Speed, CurrentBeat, Grader?.CurrentAttempt?.Timer.CurrentBeat ?? null);
            }

            // The app may have been paused during the awaits above, so the new attempt starts
            // paused to match.
            if (PauseSources.IsPaused(AppFlow.PauseState))
                grader.IsPaused = true;
            if (IsMusicHidden)
                ZContexts.Warning(Log, "[PLAY] attempt {attempt} begins with the music hidden by {reason}", attempt.Id, _hidden);
        }

        private void JumpToPosition(UnityEngine.Vector2 pos)
        {
            _lastRoot = pos;
            if (Root != null)
                Root.RectTransform.anchoredPosition = pos;
            else
                ZContexts.Warning(Log, "Can't jump to beat (no root)");
        }

        private void UpdateHint(IncrementalGrade grade)
        {
            // Improv attempts always show the keyboard; others follow the hint.
            if (Grader?.CurrentAttempt?.Options.IsImprov is true ||
                       (_chordlePrompt.IsActive ? _chordlePrompt.ShowKeyboard : grade?.Hint.ShowKeyboard ?? false))
                _playNotesPrompt.ShowPrompt(Grader).Forget();
            else
                _playNotesPrompt.HidePrompt();
        }

        /// <summary>
        /// The backing notes planned for the current attempt, rebuilt when the backing prefs
        /// change.
        /// </summary>
        private BackingPlan? _backingPlan;
        /// <summary>
        /// The last beat already handed to the backing player; the next call cues only what falls
        /// after it.
        /// </summary>
        private long _backingThrough = -1;

        // Cues notes that have just come due on the backing player, at the attempt's current
        // tempo scaled by its speed. Moving back in time releases the held notes first.
        private void SoundBacking(GradedAttempt attempt)
        {
            var now = attempt.Timer.CurrentBeat;
            var prefs = Tune.Me.Prefs.Backing;
            // When backing prefs change mid-attempt, the plan is rebuilt and marked as done up to
            // now, so notes already passed are not replayed.
            if (_backingPlan != null && !_backingPlan.Settings.Matches(prefs))
            {
                if (attempt.ExpectedScorePart?.Score != null)
                {
                    _backingPlan = BackingPlan.For(attempt.ExpectedScorePart.Score, attempt.ExpectedScorePart, prefs);
                    Lib.TuneUnity.Singleton.AudioVideo.Backing?.Prepare(_backingPlan).Forget();
                    _backingThrough = now;
                }
            }

            // When the timer moves backwards, held notes are released and cueing restarts from
            // just before the current beat.
            if (now < _backingThrough)
            {
                Lib.TuneUnity.Singleton.AudioVideo.Backing?.ReleaseAll();
                _backingThrough = now - 1;
            }

            var tempo = attempt.Timer.CurrentTempo;
            // Speed is a percentage, with 0 or less meaning full tempo; for example, speed 50 at
            // 120 BPM cues at 60 BPM.
            var scale = attempt.Options.Speed <= 0 ? 1d : attempt.Options.Speed / 100.0;
            var speedTempo = new Veldetro.Core.Songs.Scores.Changes.ScoreTempo
            {
                Bpm = tempo.Bpm * scale,
                Qpb = tempo.Qpb,
                Divisions = tempo.Divisions
            };
            if (_backingPlan != null)
                Lib.TuneUnity.Singleton.AudioVideo.Backing?.Play(
                    BackingSequencer.Due(_backingPlan, _backingThrough, now, speedTempo));
            _backingThrough = now;
        }

        public void OnGradeUpdated(Grader grader, IncrementalGrade? grade, bool graded)
        {
            if (!Lib.TuneUnity.Singleton.IsRunning)
                return;

            if (Root == null)
                return;

            _playUI.UpdateGrade(grader);

            // Reapplies the last scroll position to the root after the grade update.
            Root.RectTransform.anchoredPosition = _lastRoot;
            UpdateHint(grade!);

            if (graded)
                _chordlePrompt.OnGradeUpdated(grader, grade!);
        }

        public void OnAttemptFinished(Grader grader, GradedAttempt attempt)
        {
            // Backing is released before the running check so notes stop even while the app is
            // shutting down.
            Lib.TuneUnity.Singleton.AudioVideo.Backing?.ReleaseAll();

            if (!Tune.IsRunning)
                return;

            _playNotesPrompt.HidePrompt();
            Tune.AppFlow.VirtualKeyboard.ClearPieceRange();
            _playUI.UpdateGrade(grader);
        }

        public void OnAttemptGraded(Grader grader, GradingResult result)
        {
            if (!Tune.IsRunning)
                return;

            // The refresh is fire-and-forget, so grading does not wait on the session reload.
            if (result.OnboardingCompleted)
                RefreshOnboardingCompletion().Forget();
        }

        private async ZTask RefreshOnboardingCompletion()
        {
            await Tune.RefreshSession();
            if (!Tune.IsRunning)
                return;
            // Only the first onboarding record is checked, and analytics fire only once it has a
            // completion time.
            var onboarding = Tune.Me.CurrentUser?.Onboardings.FirstOrDefault();
            if (onboarding?.CompletedAt == null)
                return;

            var parameters = OnboardingParams.For(onboarding);
            parameters.Attempts = onboarding.AttemptsMade;
            TuneAnalytics.Emit("tutorial_complete", parameters);
        }

        public async ZTask OnGoalComplete(Grader grader,GradedAttempt attempt)
        {
            await _chordlePrompt.EndAttempt(grader, attempt);
        }

        public ZTask OnSessionEnded(Grader grader)
        {
            // The audio teardown runs before the running check, so backing and MIDI output are
            // reset even during shutdown.
            Lib.TuneUnity.Singleton.AudioVideo.Backing?.ReleaseAll();
            _backingPlan = null;
            Lib.TuneUnity.Singleton.AudioVideo.Midi.ResetOutput();
            if (!Lib.TuneUnity.Singleton.IsRunning)
                return ZTask.CompletedTask;
            // The remaining view and session state is cleared only while the app is still running.
            Grader = null;
            _isReady = false;
            gameObject.SetActive(false);
            _playNotesPrompt.HidePrompt();
            _chordlePrompt.HidePrompt();
            ReleaseSession();
            return ZTask.CompletedTask;
        }

        protected virtual void ReleaseSession()
        {
            // Passing the whole set clears every hide reason in one call and restores the root,
            // time band and UI.
            if (_hidden != HideReason.None)
                SetHidden(_hidden, false);
            _root = null;
            _lastRoot = UnityEngine.Vector2.zero;
            _scrubbing = null;
            // Only the beat index is reset here; TickMetronome also resets its tracking whenever
            // the attempt id changes.
            _lastBeatIndex = -1;
        }

        public bool OnNotePressRelease(PlayedNote note, bool pressed,
            params PlayedNote[] pressedNotes)
        {
            if (_chordlePrompt.IsActive)
                _chordlePrompt.OnNotePressRelease(note, pressed, pressedNotes);

            // The return value is true whenever the app isn't running or a scrub is underway; the
            // Chordle prompt still sees the note first either way.
            return !Lib.TuneUnity.Singleton.IsRunning || IsScrubbing;
        }

        private IPlayPrompt _handleNotePress;
        private async ZTask ShowPrompt(Grader grader, IPlayPrompt prompt)
        {
            // The music stays hidden for as long as the prompt is showing, and is shown again
            // after the prompt completes.
            SetHidden(HideReason.Prompt, true);
            _handleNotePress = prompt;
            ZContexts.Debug(Log, "[PROMPT] begin {type}", prompt.ScreenName);
            Context.Analytics?.ScreenView(prompt.ScreenName, prompt.GetType().Name);
            await prompt.ShowPrompt(grader);
            if (!Lib.TuneUnity.Singleton.IsRunning)
                return;
            SetCurrentScreen();
            ZContexts.Debug(Log, "[PROMPT] end {type}", prompt.ScreenName);
            // The prompt stays recorded as the note handler for a short while after it closes and
            // is then cleared without being awaited.
            DelayedClearNoteHandler().Forget();
            SetHidden(HideReason.Prompt, false);
        }

        private void SetCurrentScreen() => 
            Context.Analytics?.ScreenView("Play", GetType().Name);

        /// <summary>
        /// The default wait is 100 ms before the prompt is dropped as the note handler.
        /// </summary>
        private async UniTask DelayedClearNoteHandler(int msDelay = 100)
        {
            await UniTask.Delay(msDelay);
            _handleNotePress = null;
        }
    }
}
