/*
 * Runs one ear-training round per showing of the page. StartRound opens a practice session, then a
 * graded session, and builds an EarTrainingGame from the server's preparation or a locally built
 * one. It then renders one answer button per choice and plays a cadence followed by the target
 * sound. Answers and reveals advance the game, and once the round is complete Finish sends the
 * response under the current client attempt id. The _round counter and the launch query decide
 * when an in-flight round is abandoned or a new one starts. All playback shares one cancellation
 * source, so a new cue set or a hidden page stops earlier notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Audio.Synths;
using Cysharp.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using Veldetro.Core.Analytics;
using Veldetro.Core.Analytics.Events;
using Veldetro.Core.Grading;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Seeds.Stubs;
using Veldetro.Core.Sitemap.Exercises;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.TuneLib;
using UnityEngine.UIElements;

namespace Pages.Exercises
{
    public class EarTrainingController : ExercisesScreenSubPageController<SongExercisesPage>
    {
        private readonly Label _prompt, _feedback, _score;
        private readonly VisualElement _buttons;
        private readonly Button _replay, _hearKey, _reveal;
        private EarTrainingGame _game;
        private string _sessionId;
        /// <summary>
        /// Replaced each time StartRound gets a graded session, so the GradeFinish for that session
        /// carries the same id in its response and in its arguments.
        /// </summary>
        private string _clientAttemptId = Guid.NewGuid().ToString("N");
        private CancellationTokenSource _playCts;
        private string _launchQuery;
        private string _startedQuery;
        private int _round;     // a new round each time the page shows; an older one still loading stops

        public SongStub ItemData { get; set; }

        public EarTrainingController(ExercisesScreen screen, VisualElement root) : base(screen, root)
        {
            _prompt = new Label("Which degree?") { name = "earPrompt" };
            _feedback = new Label("Press Start") { name = "earFeedback" };
            _score = new Label("") { name = "earScore" };
            _buttons = new VisualElement { name = "earButtons" };
            _buttons.style.flexDirection = FlexDirection.Row;
            _buttons.style.flexWrap = Wrap.Wrap;
            _replay = new Button { text = "Replay", name = "earReplay" };
            _replay.clicked += () => ReplayTarget().Forget();
            _hearKey = new Button { text = "Hear the key", name = "earHearKey" };
            _hearKey.clicked += () => HearKey().Forget();
            _reveal = new Button { text = "Show the answer", name = "earReveal" };
            _reveal.clicked += () => OnReveal();
            var controls = new VisualElement { name = "earControls" };
            controls.style.flexDirection = FlexDirection.Row;
            controls.style.flexWrap = Wrap.Wrap;
            controls.Add(_replay);
            controls.Add(_hearKey);
            controls.Add(_reveal);
            Root.Add(_prompt);
            Root.Add(_feedback);
            Root.Add(_score);
            Root.Add(_buttons);
            Root.Add(controls);
            ComposePortable(ExerciseDefinition.EarTraining);
        }

        /// <summary>The link's query; another one while the page shows starts its round as the page shows again.</summary>
        public void ApplyLaunch(string query)
        {
            // Hiding first, when the query changed, lets the screen's following IsVisible = true
            // show the page afresh; OnBecameVisible then sees _startedQuery differ from the new
            // _launchQuery and starts a round.
            if (IsVisible && query != _launchQuery) IsVisible = false;
            _launchQuery = query;
        }

        protected override void OnBecameVisible()
        {
            base.OnBecameVisible();
            // A round starts on the first showing or after a new link query; showing again with
            // the same query keeps the current game and its answers.
            if (_game == null || _startedQuery != _launchQuery) StartRound().Forget();
        }

        protected override void OnBecameHidden()
        {
            // Any StartRound still awaiting a server call captured the old value, so it returns at
            // its next round check instead of replacing the game.
            _round++;
            CancelPlayback();
            base.OnBecameHidden();
        }

        private async UniTask StartRound()
        {
            // _game is cleared so the answer, reveal and playback handlers do nothing until the
            // new game exists; a hide and show while loading starts a second round and the older
            // one stops at its check.
            _startedQuery = _launchQuery;
            _game = null;
            var round = _round;
            // Without ItemData the first seeded ear-training song is used, and always its first
            // score and first part.
            var song = ItemData ?? ExercisesSeed.EarTraining.Songs.First();
            var score = song.Scores.First().Data;
            var part = score.Parts.First();
            var practice = await Context.BeginRequest<GradeMutations>().PracticeSessionBegin(new PracticeBeginArgs
            {
                Context = Context,
                InstrumentType = InstrumentType.Piano
            }).Execute();
            if (round != _round) return;
            var launchSeed = ExercisePreparation.ParseSeed(_launchQuery);
            // A seed parsed from the link query is reused, so the same link asks for the same
            // exercise; otherwise a random seed in [1, int.MaxValue) is drawn.
            var seed = launchSeed ?? new System.Random().Next(1, int.MaxValue);
            var session = await Context.BeginRequest<GradeMutations>().GradePrepare(new GradePrepareArgs
            {
                Context = Context,
                PracticeSessionId = practice.Id,
                ScoreId = score.Id,
                ScorePartId = part.Id,
                ExerciseKind = ExerciseKind.EarTraining,
                ExerciseSeed = seed,
                StageId = "tonic-triad"
            }).Execute();
            if (round != _round) return;
            _sessionId = session.Id;
            _clientAttemptId = Guid.NewGuid().ToString("N");
            // The server's preparation wins; the local fallback uses the same part, seed and stage
            // at TotalBeginner level.
            var prepared = session.ExercisePreparation
                ?? ExerciseFinish.BuildPreparation(
                    part,
                    ExerciseKind.EarTraining,
                    seed,
                    "tonic-triad",
                    SkillLevel.TotalBeginner);
            var targets = EarTrainingRound.ResolvePrepared(
                EarTrainingRound.Collect(part),
                prepared.TargetIds);
            // With workedExample set, the first item is a worked example that RenderPrompt labels
            // as not scored.
            _game = new EarTrainingGame(prepared, targets, workedExample: true);
            RenderPrompt();
            // Answer buttons stay disabled until this playback marks the current item heard.
            await PlayCadenceAndTarget();
        }

        private void RenderPrompt()
        {
            if (_game == null) return;
            _prompt.text = _game.ShowingExample
                ? "Worked example — not scored"
                : _game.Answers.Count == 0
                    ? "Example complete — first scored sound"
                    : "Which degree?";
            // A playback error replaces the feedback text; with no error the previous feedback
            // stays.
            _feedback.text = _game.PlaybackError ?? _feedback.text;
            // The count of answers is shown over a fixed 12.
            _score.text = $"{_game.Answers.Count} / {12}";
            // Buttons are rebuilt on every render; each one's click captures its own label, and it
            // is enabled only once the current item has been heard.
            _buttons.Clear();
            foreach (var button in _game.Buttons)
            {
                var value = _game.ChoiceValue(button);
                var b = new Button { text = button, name = $"answer-{value}" };
                b.clicked += () => OnAnswer(button);
                b.style.minWidth = 44;
                b.style.minHeight = 44;
                b.style.marginRight = 8;
                b.style.marginBottom = 8;
                b.SetEnabled(_game.HeardCurrent);
                _buttons.Add(b);
            }
        }

        private void OnAnswer(string choice)
        {
            if (_game == null || _game.RoundComplete) return;
            var feedback = _game.Answer(choice);
            // A null result from Answer means no feedback, so the page is left unchanged.
            if (feedback == null) return;
            _feedback.text = feedback.Explanation;
            if (_game.RoundComplete)
            {
                Finish().Forget();
                return;
            }
            RenderPrompt();
            // Sound plays only when the current item is not yet heard, so an answer that leaves an
            // already-heard item current does not replay it.
            if (!_game.HeardCurrent) PlayCadenceAndTarget().Forget();
        }

        private void OnReveal()
        {
            if (_game == null || _game.RoundComplete) return;
            var feedback = _game.Reveal();
            _feedback.text = feedback.Explanation;
            if (_game.RoundComplete)
            {
                Finish().Forget();
                return;
            }
            RenderPrompt();
            // Unlike OnAnswer, a reveal always plays the cadence and target for the item that is
            // now current.
            PlayCadenceAndTarget().Forget();
        }

        private UniTask ReplayTarget() => _game == null
            ? UniTask.CompletedTask
            : PlayCues(EarTrainingPlayback.Target(_game.Current), heard: true);

        /// <summary>
        /// Passing heard false means hearing only the key never enables the answers. Through heard
        /// || HeardCurrent in PlayCues, it also does not clear an earlier heard state.
        /// </summary>
        private UniTask HearKey() => _game == null
            ? UniTask.CompletedTask
            : PlayCues(EarTrainingPlayback.Cadence(_game.Current.Key, _game.Current.Octave), heard: false);

        private UniTask PlayCadenceAndTarget() => _game == null
            ? UniTask.CompletedTask
            : PlayCues(EarTrainingPlayback.CadenceThenTarget(_game.Current), heard: true);

        private async UniTask PlayCues(IReadOnlyList<EarTrainingCue> cues, bool heard)
        {
            if (_game == null) return;
            // Any earlier cue set is cancelled first, so pressing Replay mid-phrase stops the old
            // notes.
            CancelPlayback();
            _playCts = new CancellationTokenSource();
            var ct = _playCts.Token;
            var prompt = Tune.AudioVideo.Prompt;
            // With no synth yet, the item is marked unheard with a retry message and re-rendered,
            // which keeps the answer buttons disabled.
            if (prompt == null)
            {
                _game.MarkHeard(false, "Piano sound is still loading. Retry.");
                TuneAnalytics.Emit("playback_failed", new PlaybackParams { Failure = "soundfont_load" });
                RenderPrompt();
                return;
            }
            prompt.ReleaseAll();
            Tune.AudioVideo.Midi.ResetOutput();
            try
            {
                // Every cue starts at once and waits for its own StartSeconds offset, so the cue
                // timings, not the list order, sequence the notes; for example, cues at 0 and 1.5
                // seconds sound 1.5 seconds apart.
                await UniTask.WhenAll(cues.Select(cue => PlayOne(prompt, cue, ct)).ToArray());
                // A run that was cancelled but still finished without throwing does not mark the
                // item heard.
                if (!ct.IsCancellationRequested)
                {
                    _game.MarkHeard(heard || _game.HeardCurrent);
                    if (heard) TuneAnalytics.Current?.CtaPromptPresented("ear_training");
                    RenderPrompt();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation only silences output; game state and the prompt stay as they were.
                prompt.ReleaseAll();
                Tune.AudioVideo.Midi.ResetOutput();
            }
            catch (Exception)
            {
                // Failure is explicit; the student can retry without advancing.
                _game.MarkHeard(false, "Sound did not start. Retry.");
                TuneAnalytics.Emit("playback_failed", new PlaybackParams { Failure = "audio_suspend" });
                RenderPrompt();
            }
        }

        private static async UniTask PlayOne(PromptSynth prompt, EarTrainingCue cue, CancellationToken ct)
        {
            // A start of zero or less plays at once with no delay.
            if (cue.StartSeconds > 0) await UniTask.Delay(TimeSpan.FromSeconds(cue.StartSeconds), cancellationToken: ct);
            await prompt.PlayMidiAsync(cue.Semitone, TimeSpan.FromSeconds(cue.DurationSeconds), 80, ct);
        }

        private void CancelPlayback()
        {
            // This also releases notes and resets MIDI output when nothing is playing, which is
            // how hiding the page silences it.
            _playCts?.Cancel();
            _playCts?.Dispose();
            _playCts = null;
            Tune.AudioVideo.Prompt?.ReleaseAll();
            Tune.AudioVideo.Midi.ResetOutput();
        }

        private async UniTask Finish()
        {
            // Without a session id, StartRound never reached GradePrepare, so nothing is sent.
            if (_game == null || _sessionId == null) return;
            await Context.BeginRequest<GradeMutations>().GradeFinish(new GradeFinishArgs
            {
                Context = Context,
                ScoreSessionId = _sessionId,
                ExerciseResponse = _game.ToResponse(_clientAttemptId),
                ClientAttemptId = _clientAttemptId
            }).Execute();
            TuneAnalytics.Current?.CtaRoundCompleted("ear_training");
            // Only feedback entries flagged FirstCorrect are counted.
            _score.text = $"Round complete — {_game.Feedback.Count(f => f.FirstCorrect)} first-answer correct";
            _feedback.text = $"Hear the phrase, or open the related piano score at /{_game.RelatedPianoPath}";
        }
    }
}
