using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Components.EngravedDocument;
using Components.Pausing;
using Components.Splash;
using IZ.Core.Contexts;
using IZ.Core.Data.Attributes;
using IZ.Core.Utils;
using Lib.Behaviours;
using Pages.Play.InfiniteScroll;
using Veldetro.Core.Engraving;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Grading.Training;
using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;
using Veldetro.Core.Analytics;
using Veldetro.Core.Analytics.Events;
using Veldetro.Core.Time;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;
using System.IO;
using Veldetro.Core.Songs.Scores.Playables;
using Veldetro.Core.Songs.Scores.Changes;
using Veldetro.Core.Lessons;
using Veldetro.Core.Sitemap.RemoteControlLink;
using Veldetro.Core.Sounds.Notes;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Users;
using Veldetro.Midi.Recording;
using UnityEngine;
using Note = Veldetro.Core.Songs.Scores.Note;
using NotePitch = Veldetro.Core.Sounds.Notes.NotePitch;
using System.Threading;
using Zenject;
using Application = UnityEngine.Application;
using Time = UnityEngine.Time;

namespace Pages.Play
{
    [ApiDocs("Container for the song itself")]
    public class PlayBehaviour : TuneBehaviour
    {
        // ReSharper disable once NotAccessedField.Local
        // ReSharper disable once UnassignedField.Global

        [SerializeField] public LoadingScreen
            LoadingScreen;

        // ReSharper restore NotAccessedField.Local

        public bool IsPlaying => _lifecycle.IsActive;

        /// <summary>
        /// The lifecycle of the active play session.
        /// </summary>
        readonly PlayLifecycle _lifecycle = new PlayLifecycle();


        // ReSharper disable once ParameterHidesMember

        private Grader _grader;

        // the listener's real-time recording while playing
        private MidiDeviceRecording _recording;

        public TrainingSession CurrentSession => _trainingSession;
        public IPlayableTrainer CurrentTrainer { get; private set; }

        // ReSharper disable once UnusedMember.Global
        private EngravingVisualization SelectedVisualizationType => EngravingVisualization.InfiniteScroll;

        private readonly Dictionary<EngravingVisualization, PlayVisualization> _visualizations =
            new Dictionary<EngravingVisualization, PlayVisualization>();

        private PlayVisualization Visualization => _visualizations[SelectedVisualizationType];
        private TrainingSession _trainingSession;
        private string _pendingReviewPlayableId;

        // the review player sets this to replay the held score through graded training
        private string _reviewPlayableId;
        private bool _reviewTryItRequested;

        // set by the review settings panel, applied to the next grader over the recommended options
        private int _reviewSpeed;
        private List<ushort> _reviewVoices;
        private string _reviewOptionPlayableId;

        private AppFlow _appFlow;
        private InfiniteScrollViz _infiniteScroll;
        private InfiniteScrollUI _infiniteScrollUi;
        // the score held open on the strip without a session running — the created-song preview
        private string _previewFile;
        private Score _previewScore;
        private int _previewPage;
        // the document shown in place of the strip, once its pages are drawn
        private int _documentPage;
        private EngravedDocumentStage _documentStage;
        private bool _documentRendering;
        private LoadingHandle _loadingHandle;

        [Inject]
        // ReSharper disable once UnusedMember.Global
        public void Constructor([Inject] AppFlow appFlow, [Inject] InfiniteScrollViz infiniteScrollViz,
            [Inject] InfiniteScrollUI infiniteScrollUi)
        {
            _appFlow = appFlow;
            _infiniteScroll = infiniteScrollViz;
            _infiniteScrollUi = infiniteScrollUi;

            // Only the infinite scroll is registered. Visualization looks up this entry and would
            // throw for any other type.
            _visualizations[EngravingVisualization.InfiniteScroll] = infiniteScrollViz;

            foreach (var visualization in _visualizations.Values)
            {
                visualization.gameObject.SetActive(value: false);
            }

            // The page stays hidden until a play or a preview activates it.
            gameObject.SetActive(value: false);

            LoadingScreen.Hide();
        }

        /// <summary>
        /// Leaving the page: any preview is closed, and a running play session is ended.
        /// </summary>
        public async UniTask<bool> RequestQuit(string reason)
        {
            // A score opened only for review must not survive the page it was opened on.
            EndPreview();

            // With no session running, closing the preview is all leaving needs.
            if (!IsPlaying)
                return true;

            await UniTask.Delay(1);
            QuitGame(reason);
            return true;
        }

        private void QuitGame(string reason)
        {
            Log.Information("[PLAY] quitting game ({reason})...", reason);

            // The lifecycle is marked quitting before the sessions end, so loops waking from those
            // ends see CanContinue fail.
            _lifecycle.RequestQuit();

            if (_trainingSession != null)
                _trainingSession.EndSessionNow();

            if (_grader != null)
                _grader.EndSessionNow();

            _appFlow.VirtualKeyboard.Close();

            Log.Information("[PLAY] quit game ({reason})...", reason);
        }

        public UniTask<bool> PlayPlayable(IPlayBehaviourDelegate playDelegate, string playableId,
            InstrumentType instrumentType = InstrumentType.Piano)
        {
            return PlayPlayableCore(playDelegate, playableId, instrumentType, false);
        }

        /// <summary>
        /// Plays a held score back for listening through the review player.
        /// </summary>
        public UniTask<bool> PlayReviewPlayable(IPlayBehaviourDelegate playDelegate, string playableId,
            InstrumentType instrumentType = InstrumentType.Piano)
        {
            return PlayPlayableCore(playDelegate, playableId, instrumentType, true);
        }

        private UniTask<bool> PlayPlayableCore(IPlayBehaviourDelegate playDelegate, string playableId,
            InstrumentType instrumentType, bool review)
        {
            return PlayScorePart(playDelegate, async state =>
                {
                    if (string.IsNullOrWhiteSpace(playableId))
                    {
                        Log.Information("[PLAY] received NULL score ID");
                        return null;
                    }

                    PlayableIdentifier playable;
                    try
                    {
                        playable = new PlayableIdentifier(playableId);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "failed to parse playable {id}", playableId);
                        Tune.AppFlow.Toasts.ShowError("Failed to identify song");
                        return null;
                    }

                    return await new TrainingSession(state).AddPlayableId(playable);
                }, instrumentType, review);
        }

        /// <summary>
        /// Plays a lesson's challenges in one training session.
        /// </summary>
        public UniTask<bool> PlayChallenge(IPlayBehaviourDelegate playDelegate, params LessonChallenge[] challenges)
        {
            // This assumes at least one challenge. The first one's instrument is used for the
            // whole session.
            return PlayScorePart(playDelegate, async state => await new TrainingSession(state).AddLessonChallenges(challenges),
                challenges.First().InstrumentType);
        }

        public UniTask<bool> PlaySheetMusic(IPlayBehaviourDelegate playDelegate, string artistId,
            string scoreSlug,
            InstrumentType instrumentType = InstrumentType.Piano)
        {
            return PlayScorePart(playDelegate, async state =>
                {
                    var score = await Tune.Me.Cache.LoadSheetMusic(artistId, scoreSlug);

                    return new TrainingSession(state)
                        .WithScore(await Tune.Me.Cache.LoadPlayableScore(score, instrumentType));
                },
                instrumentType);
        }

        /// <summary>
        /// Plays a score that has already been loaded — a user-made song, which lives on this device
        /// and has no service URL to load from. The graded path is the same one sheet music uses.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public UniTask<bool> PlayScore(IPlayBehaviourDelegate playDelegate, Score score,
            InstrumentType instrumentType = InstrumentType.Piano)
        {
            return PlayScorePart(playDelegate, async state =>
            {
                var session = new TrainingSession(state);
                return session.WithScore(await Tune.Me.Cache.LoadPlayableScore(score, instrumentType));
            }, instrumentType);
        }

        private async UniTask<bool> PlayScorePart(
            IPlayBehaviourDelegate playDelegate, Func<UserTrainingState, UniTask<TrainingSession>> train,
            InstrumentType instrumentType, bool review = false)
        {
            // Only one lifecycle runs at a time. A second start while one is active is refused,
            // not queued.
            if (!_lifecycle.TryStart(out var lifecycleId))
            {
                Log.Information("[PLAY] ignoring a start while the current lifecycle is still active");
                return false;
            }

            // A held preview is closed before the session takes the object over.
            EndPreview();

            TrainingSession trainingSession = null;
            var finished = false;
            try
            {
                gameObject.SetActive(value: true);
                LoadingScreen.SetLoadingText("Next...");

                var userTrainingState =
                    await Tune.Me.PlaySessions.GetInstrumentTrainingState(instrumentType);

                if (userTrainingState == null)
                    return false;

                trainingSession = await train(userTrainingState);

                // Loading awaited. A quit during that wait, or a null session, ends the start
                // here, and the finally still releases the lifecycle.
                if (!_lifecycle.CanContinue(lifecycleId) || trainingSession == null)
                    return false;

                finished = review
                    ? await ReviewTrain(trainingSession, lifecycleId)
                    : await Train(playDelegate, trainingSession, lifecycleId);
            }
            catch (Exception e)
            {
                Log.Error(e, "[PLAY] score part ended due to exception");
                _appFlow.Toasts.ShowError("Play", e.Message);
                return false;
            }
            finally
            {
                // the finisher of a stale lifecycle must not tear down the one that raced it
                if (_lifecycle.Finish(lifecycleId))
                    SetPlayEnded(playDelegate);
            }

            // A score the player chose to just listen to replays through the ordinary start path,
            // after the finally above has released what this session owns.
            string practiceReplay = _pendingReviewPlayableId;
            _pendingReviewPlayableId = null;
            if (practiceReplay != null)
                return await PlayReviewPlayable(playDelegate, practiceReplay, instrumentType);

            // "Try it" leaves the review player with nothing to return to, so play opens straight
            // onto the same tune played through the ordinary practice options
            if (_reviewTryItRequested)
            {
                _reviewTryItRequested = false;
                string songPlayableId = _reviewPlayableId;
                _reviewPlayableId = null;
                if (songPlayableId != null)
                    return await PlayPlayable(playDelegate, songPlayableId, instrumentType);
            }

            return finished;
        }

        private bool DocumentShown => _infiniteScrollUi.DocumentShown;

        /// <summary>True while a score opened for review is held open outside any play session.</summary>
        public bool IsPreviewing => _previewFile != null;

        /// <summary>
        /// Holds a created score open in the viewer with no session running: its first page showing,
        /// the strip's own controls stepping through the rest, Cancel standing by to close it again.
        /// It turns away a play session that is already running, unless it is the review's own.
        /// </summary>
        public async UniTask<bool> PreviewScore(Score score, string file, System.Action confirm = null,
            Action onDismiss = null, ScorePart selectedPart = null, bool review = false)
        {
            // A session is running only for the review, which passes review so it can show its own
            // score.
            if (IsPlaying && !review)
            {
                Log.Warning("[OPEN-SCORE] rejected {file}: a play session is running", file);
                return false;
            }

            var part = selectedPart ?? score.Parts.FirstOrDefault();
            if (part == null)
            {
                Log.Warning("[OPEN-SCORE] rejected {file}: the score has no parts", file);
                return false;
            }

            EndPreview();
            gameObject.SetActive(value: true);
            LoadingScreen.Hide();

            // Cancel is offered only when the caller gave a confirm or dismiss callback. The
            // review player passes neither, so its preview has no Cancel of its own.
            System.Action cancel = onDismiss == null && confirm == null
                ? null
                : () =>
                {
                    onDismiss?.Invoke();
                    EndPreview();
                };
            await _infiniteScrollUi.ShowPreview(score.Title, ShowPreviewPage, TogglePreviewMode, confirm, cancel);

            // One yield lets the band's rectangle settle before the strip is scaled against it.
            await UniTask.Yield();
            var band = _infiniteScrollUi.PreviewBand();
            if (band == null)
                Log.Warning("[OPEN-SCORE] the preview band is not laid out; the strip was not scaled");

            var viewport = _infiniteScroll.BeginPreview(
                new ScoreEngraver(Context, score, EngravingOptions.ForPlay(Context, part.Instrument)), band);

            _previewFile = file;
            _previewScore = score;

            // Max would throw on a part with no staves, so that case is counted as 0.
            var measures = part.Staves.Count == 0 ? 0 : part.Staves.Max(s => s.Measures.Count);
            Log.Information("[OPEN-SCORE] opened {file} → {parts} parts, {measures} measures, viewport={viewport}",
                file, score.Parts.Count, measures, (int)Math.Round(viewport));

            ShowPreviewPage(0);
            return true;
        }

        /// <summary>
        /// Holds a file visible yet inert, when its text will not yield a score. The name and the
        /// reason are shown so the screen reads as a deliberate refusal.
        /// </summary>
        public async UniTask PreviewRefusal(string name, string reason, Action onDismiss = null)
        {
            // A refusal never replaces a running session.
            if (IsPlaying)
                return;

            EndPreview();
            gameObject.SetActive(value: true);
            LoadingScreen.Hide();

            _previewFile = name;
            await _infiniteScrollUi.ShowPreview(name, ShowPreviewPage, TogglePreviewMode, null, () =>
            {
                onDismiss?.Invoke();
                EndPreview();
            }, reason: reason);
        }

        /// <summary>Closes a created-score preview that nothing else would close — a cancelled load.</summary>
        public void ClosePreview() => EndPreview();

        /// <summary>
        /// Shows one of the preview's pages, moving the transport's counter with it. While the
        /// document is shown, the page is turned there instead.
        /// </summary>
        private void ShowPreviewPage(int index)
        {
            // While the document is shown, the pager turns document pages, not strip windows.
            if (_previewFile != null && DocumentShown)
            {
                ShowDocumentPage(index);
                return;
            }

            var windows = _infiniteScroll.PreviewWindows;
            if (_previewFile == null || windows.Count == 0)
                return;

            // The index is clamped to the pages there are. With 5 windows, 7 shows page 4 and −1
            // shows page 0, both zero-based.
            _previewPage = Math.Max(0, Math.Min(windows.Count - 1, index));
            var window = windows[_previewPage];
            var (issued, drawn) = _infiniteScroll.ShowPreviewPage(window);

            // The band is refit to THIS page, not the score.
            var fit = _infiniteScrollUi.PreviewBand() is var (top, bottom)
                ? _infiniteScroll.FitPreview(top, bottom, window)
                : null;

            if (fit == null)
                Log.Warning("[OPEN-SCORE] page {page}: the preview band is not laid out; the strip was not fitted",
                    _previewPage + 1);
            else
                Log.Information("[OPEN-SCORE] page {page} fit {fit}", _previewPage + 1, fit);

            _infiniteScrollUi.SetPreviewPage(_previewPage, windows.Count);

            Log.Information("[OPEN-SCORE] page {page}/{pages} beats {start}–{end} issued={issued} drawn={drawn}",
                _previewPage + 1, windows.Count, window.BeatStart, window.BeatEnd, issued, drawn);
        }

        /// <summary>
        /// Turns the preview between the engraving on the strip and the same score as a paged
        /// document. Switching back re-reads the page the strip was last on, not page one.
        /// </summary>
        private void TogglePreviewMode()
        {
            if (_previewFile == null || _previewScore == null)
                return;

            if (DocumentShown)
            {
                _infiniteScrollUi.HideDocument();
                _infiniteScroll.gameObject.SetActive(true);
                // Back on the strip, the last strip page is shown again, not page one.
                ShowPreviewPage(_previewPage);
                return;
            }

            // The stage is created once and reused. EndPreview only clears it.
            if (_documentStage == null)
                _documentStage = EngravedDocumentStage.Create(_infiniteScroll.MusicContainer.containerPrefab);
            _infiniteScroll.gameObject.SetActive(false);
            _infiniteScrollUi.ShowDocument(_documentStage.Pages.Select(p => p.Texture));
            ShowDocumentPage(0);

            // Pages already drawn stay on the stage: switching between the two modes shows them,
            // it does not draw the score again.
            if (_documentStage.Pages.Count == 0 && !_documentRendering)
                RenderDocument(_previewScore).Forget();
        }

        /// <summary>
        /// Draws the preview score as pages, showing each one as it finishes.
        /// </summary>
        private async UniTaskVoid RenderDocument(Score score)
        {
            _documentRendering = true;
            try
            {
                await _documentStage.Render(Context, score, (page, count) =>
                {
                    LogDocumentPage(page, count);
                    // Pages are logged as they finish even while the strip is shown. The document
                    // view is refreshed only while it is visible, and it keeps the page it is on
                    // while the total grows.
                    if (!DocumentShown)
                        return;
                    _infiniteScrollUi.ShowDocument(_documentStage.Pages.Select(p => p.Texture));
                    _infiniteScrollUi.SetPreviewPage(_documentPage, count);
                });
            }
            catch (Exception e)
            {
                // a failed render is logged rather than taking the scene with it
                Log.Warning("[OPEN-SCORE] the document could not be drawn: {why}", e.Message);
            }
            finally
            {
                _documentRendering = false;
            }
        }

        /// <summary>
        /// Writes a page as drawn to a PNG and records its numbers.
        /// </summary>
        private void LogDocumentPage(EngravedDocumentStage.Page page, int pages)
        {
            var file = Path.Combine(Path.Combine(Application.persistentDataPath, "open-score",
                Path.GetFileNameWithoutExtension(_previewFile ?? "score")),
                $"doc-page-{page.Index + 1:000}-app.png");
            EngravedDocumentStage.SavePng(page.Texture, file);

            Log.Information("[OPEN-SCORE] document page {page}/{pages} issued={issued} drawn={drawn} png={png}",
                page.Index + 1, pages, page.Issued, page.Drawn, file);
        }

        private void ShowDocumentPage(int index)
        {
            // The counter's total is the larger of pages drawn and pages expected, so it shows the
            // full count mid-render. The index is still clamped to drawn pages. With 2 of 6 drawn,
            // asking for index 4 shows index 1, reading "2/6".
            var pages = Math.Max(_documentStage?.Pages.Count ?? 0, _documentStage?.PageCount ?? 0);
            var drawn = _documentStage?.Pages.Count ?? 0;
            // Until a page is drawn there is nothing to scroll to.
            if (drawn == 0)
                return;

            _documentPage = Math.Max(0, Math.Min(drawn - 1, index));
            _infiniteScrollUi.ScrollDocumentTo(_documentPage);
            _infiniteScrollUi.SetPreviewPage(_documentPage, pages);
            Log.Information("[OPEN-SCORE] document shows page {page}/{pages}", _documentPage + 1, pages);
        }

        /// <summary>
        /// Takes a transport press that arrived as a command instead of a touch. The press goes
        /// through the pager button itself, exactly as a tap would.
        /// Returns the counter text that press produced, or the reason it produced none.
        /// </summary>
        public (string Node, string Reason) PressPreviewPager(PageChoices to)
        {
            if (_previewFile == null)
                return (null, "no score preview is open");

            if (!_infiniteScrollUi.PressPagerButton(to))
                return (null, $"the {to.ToString().ToLowerInvariant()} button is not on screen and enabled");

            // The counter text is read after the press, so it reflects the page the press moved
            // to.
            return DocumentShown
                ? ($"document {_documentPage + 1}/{_documentStage?.Pages.Count ?? 0}", null)
                : ($"{_previewPage + 1}/{_infiniteScroll.PreviewWindows.Count}", null);
        }

        /// <summary>
        /// Drops the preview without touching a play session — Cancel, or the app leaving.
        /// </summary>
        private void EndPreview()
        {
            // This can be called more than once. Only the first call after a preview opens does
            // anything.
            if (_previewFile == null)
                return;
            _previewFile = null;
            _previewScore = null;
            _documentPage = 0;
            if (_documentStage != null)
                _documentStage.Clear();
            _infiniteScrollUi.HidePreview();
            _infiniteScroll.EndPreview();

            // Outside a play session nothing else is left to show here.
            if (!IsPlaying)
                gameObject.SetActive(value: false);
        }

        /// <summary>
        /// Releases the finished trainer's grader and device recording, so the previous trainer's
        /// device is not still open when the next one starts.
        /// </summary>
        private void ReleaseGrader()
        {
            if (_grader == null && _recording == null)
                return;

            Log.Information("[PLAY] releasing the finished trainer's grader and its stream ({device})",
                _recording?.DeviceName ?? "no device");
            // The session is ended before the grader is disposed. Both fields are nulled, so a
            // second call returns at the guard.
            _grader?.EndSessionNow();
            _grader?.Dispose();
            _grader = null;
            _recording?.Dispose();
            _recording = null;
        }

        private void SetPlayEnded(IPlayBehaviourDelegate playDelegate)
        {
            Log.Information("[PLAY] play ended; hiding...");

            // A review's own preview ends with the play.
            EndPreview();

            _appFlow.VirtualKeyboard.Close();
            ReleaseGrader();
            _trainingSession = null;
            CurrentTrainer = null;

            gameObject.SetActive(value: false);
            LoadingScreen.Hide();

            if (playDelegate != null)
                playDelegate.OnPlayFinished();
        }

        private async UniTask<IRecordingInputDevice> EnsureInstrument(bool allowVirtual,
            InstrumentType instrumentType, IRecordingInputDevice inst, Action onJustListen = null)
        {
            // a virtual device is only kept where the score allows one
            if (inst is VirtualMidiInputDevice && !allowVirtual)
            {
                Log.Warning("[INSTRUMENT] had a virtual device, no longer allowed");
                inst = null;
            }

            // different instrument category than required (piano vs. guitar practice) → re-select
            // a device fit for the next score
            if (inst?.InstrumentCategory != InstrumentTypes.ToInstrumentCategory(instrumentType))
            {
                inst = null;
            }

            if (inst != null)
                return inst;

            // the loading text is cleared while the instrument is chosen
            LoadingScreen.SetLoadingText(null);

            // This may return null. onJustListen is how the caller tells "just listen" from
            // backing out.
            inst = await _appFlow.SelectInstrument(allowVirtual, instrumentType, onJustListen);

            return inst;
        }

        private async UniTask<bool> Train(IPlayBehaviourDelegate playDelegate,
            TrainingSession trainingSession,
            long lifecycleId,
            IRecordingInputDevice inst = null)
        {
            _trainingSession = trainingSession;

            gameObject.SetActive(value: true);

            var finished = false;
            LoadingScreen.SetLoadingText("Next...");

            IPlayableTrainer prevTrainer = null;
            UserScoreSession scoreSession = null;
            try
            {
                // Every await below is followed by a CanContinue check, so a quit stops the loop
                // before the next step uses stale state.
                while (_lifecycle.CanContinue(lifecycleId))
                {
                    var trainer = await trainingSession.GetNextScoreTrainer(prevTrainer);

                    if (!_lifecycle.CanContinue(lifecycleId))
                        break;

                    // A null trainer or null options means the session has no more work. Only
                    // these two exits count as finished.
                    if (trainer == null)
                    {
                        finished = true;
                        break;
                    }

                    CurrentTrainer = trainer;

                    Log.Information("[TRAIN] next trainer: {trainer}", CurrentTrainer);

                    // on every iteration…
                    LoadingScreen.SetLoadingText("Next...");

                    var opts = await CurrentTrainer.GetNextGradingOptions();

                    if (!_lifecycle.CanContinue(lifecycleId))
                        break;

                    if (opts == null)
                    {
                        finished = true;
                        break;
                    }

                    // a review option change is applied to this tune only, and only once
                    if (_reviewOptionPlayableId == opts.PlayableId && _reviewVoices != null)
                    {
                        opts.Speed = _reviewSpeed;
                        opts.Voices = _reviewVoices.ToList();
                        _reviewVoices = null;
                        _reviewOptionPlayableId = null;
                    }

                    var justListen = false;
                    // A virtual device is allowed only for single-staff skills.
                    inst = await EnsureInstrument(SkillLevels.IsSingleStaff(opts.Skill),
                        trainingSession.UserState.InstrumentType, inst, () => { justListen = true; });

                    if (!_lifecycle.CanContinue(lifecycleId))
                        break;

                    // No instrument was chosen: the play ends here.
                    if (inst == null)
                    {
                        // No instrument and no choice to listen means the player backed out. The
                        // play ends unfinished.
                        if (!justListen)
                            break;

                        // The listener chose to just listen. The play has ended cleanly, and the
                        // same score is replayed for listening afterwards.
                        _pendingReviewPlayableId = opts.PlayableId;
                        break;
                    }

                    playDelegate?.OnBeginningToPlay(CurrentTrainer);

                    _loadingHandle = LoadingScreen.SetLoadingText("Saving...");

                    scoreSession = await CurrentTrainer.UserState.BeginScore(CurrentTrainer.ScorePart, CurrentTrainer.GradeOpts);

                    // The previous trainer's grader and recording are released before a new
                    // recording is opened on the device, so two recordings never hold the device
                    // at once.
                    ReleaseGrader();

                    _recording = new MidiDeviceRecording(Context, inst);
                    _grader = new Grader(Context, CurrentTrainer, _recording, Visualization, scoreSession,
                        scoreSession => playDelegate?.CaptureAttemptCtaOutcome(scoreSession));

                    LoadingScreen.Hide();

                    await _grader.GradeSession(opts);

                    if (Tune.Me.CurrentUser != null)
                        Tune.Me.CurrentUser.Flags |= TuneUserFlag.PlayedSong;

                    // The trainer just graded is handed to the session to pick the next one.
                    prevTrainer = CurrentTrainer;
                }
            }
            catch (Exception e)
            {
                // An exception ends training unfinished. It is shown as a toast rather than passed
                // to the caller.
                Log.Error(e, "[PLAY] training ended due to exception");
                _appFlow.Toasts.ShowError(nameof(Train), e.Message);
            }

            Log.Information("[PLAY] training ended");
            return finished;
        }

        /// <summary>
        /// Listens through the session's score. The prompt synth sounds the chosen voices at the
        /// chosen speed, the virtual keyboard shows the notes as they sound, and the strip follows
        /// them page by page. At the chunk's end it loops if the review asks for it, or stops and
        /// shows how long was heard.
        /// </summary>
        private async UniTask<bool> ReviewTrain(TrainingSession trainingSession, long lifecycleId)
        {
            IPlayableTrainer trainer = await trainingSession.GetNextScoreTrainer();
            if (!_lifecycle.CanContinue(lifecycleId) || trainer == null)
                return false;

            var opts = await trainer.GetNextGradingOptions();
            if (!_lifecycle.CanContinue(lifecycleId) || opts == null)
                return false;

            // This is kept for "Try it", which replays this playable through ordinary practice. It
            // also names the content in the completion event.
            _reviewPlayableId = opts.PlayableId;
            _reviewVoices = null;
            _reviewOptionPlayableId = null;
            var part = trainer.ScorePart;

            // A null result means no review session was begun, and nothing is shown.
            if (await Tune.Me.PlaySessions.BeginReviewSession(trainingSession.UserState.InstrumentType) == null)
                return false;

            double heardSeconds = 0;
            var soundCancel = new CancellationTokenSource();

            try
            {
                // review is true because this method runs inside an active lifecycle, and
                // PreviewScore would otherwise turn it away. With no confirm and no dismiss
                // callback, the preview gets no Cancel.
                if (!await PreviewScore(part.Score, "listen", null, null, part, true))
                    return false;

                _reviewTryItRequested = false;
                // A speed of 0 or less means no speed was set, which is read as 100 %.
                var speedPercent = opts.Speed > 0 ? opts.Speed : 100;
                var selectedVoices = opts.Voices;
                var settingsChanged = false;

                // hand 1 is the melody, 2 the bass, anything else all voices
                void applySettings(int speed, int hand)
                {
                    speedPercent = speed;
                    selectedVoices = hand switch
                    {
                        1 => part.MelodyVoices,
                        2 => part.BassVoices,
                        _ => part.AllVoices
                    };

                    _reviewSpeed = speed;
                    _reviewVoices = selectedVoices.ToList();
                    _reviewOptionPlayableId = opts.PlayableId;
                    settingsChanged = true;
                }

                // This derives the hand button from the current voices. An empty selection, or one
                // holding every voice, is 0 (all). A selection only within the melody voices is 1,
                // and only within the bass voices is 2. A mix of both is 0. Melody is tested
                // first.
                var hand = selectedVoices.Count == 0 || part.AllVoices.All(selectedVoices.Contains) ? 0
                    : selectedVoices.All(part.MelodyVoices.Contains) ? 1 : selectedVoices.All(part.BassVoices.Contains) ? 2 : 0;
                _infiniteScrollUi.ShowReview(() => _reviewTryItRequested = true, speedPercent,
                    part.MelodyVoices.Count > 0, part.BassVoices.Count > 0, applySettings, hand);

                TuneAnalytics.Emit("review_start", new ReviewParams { ContentId = opts.PlayableId });

                LoadingScreen.Hide();

                // The chunk is clamped to the part. If nothing is left, for example when BeatStop
                // falls at or before BeatStart, the review ends without playing.
                var startBeat = Math.Max(0L, opts.BeatStart);
                var endBeat = Math.Min(part.BeatDuration, opts.BeatStop);
                if (endBeat <= startBeat)
                    return false;

                // the chunk's own notes, each at the second it sounds at the chosen speed
                var startTime = BeatToTime.GetTimeOfBeatNumber(part, startBeat);
                (Note note, double at)[] chunkNotes()
                    => part.Staves.SelectMany(s => s.Measures).SelectMany(m => m.Marks).SelectMany(m => m.Notes)
                        .Where(n => n.Pitch != null
                                    && !n.Flags.HasFlag(NoteFlag.Rest)
                                    && n.BeatNumber >= startBeat && n.BeatNumber < endBeat
                                    && (selectedVoices.Count == 0 || selectedVoices.Contains(n.MarkVoice)))
                        .Select(n => (n, (double)(BeatToTime.GetTimeOfBeatNumber(part, n.BeatNumber) - startTime)
                                          / (speedPercent / 100d)))
                        .OrderBy(n => n.Item2)
                        .ToArray();

                var notes = chunkNotes();
                var duration = (double)(BeatToTime.GetTimeOfBeatNumber(part, endBeat) - startTime)
                               / (speedPercent / 100d);
                var nextNote = 0;
                double position = 0;
                var page = 0;

                while (_lifecycle.CanContinue(lifecycleId) && !_reviewTryItRequested)
                {
                    await UniTask.Yield();

                    if (PauseSources.IsPaused(_appFlow.PauseState))
                        continue;

                    // new settings restart the chunk from its first note
                    if (settingsChanged)
                    {
                        // A cancelled token source cannot be reused, so a fresh one is made after
                        // cancelling the sounding notes. notes and duration are rebuilt because
                        // speed or voices changed.
                        soundCancel.Cancel();
                        AudioVideo.Prompt?.ReleaseAll();
                        _appFlow.VirtualKeyboard.ClearHintNotes();
                        soundCancel.Dispose();
                        soundCancel = new CancellationTokenSource();
                        notes = chunkNotes();
                        duration = (double)(BeatToTime.GetTimeOfBeatNumber(part, endBeat) - startTime)
                                   / (speedPercent / 100d);
                        position = 0;
                        nextNote = 0;
                        page = 0;
                        ShowPreviewPage(0);
                        settingsChanged = false;
                    }

                    // Each frame advances at most 0.25 s and never backwards, so a long frame
                    // skips ahead by no more than a quarter second. Paused frames return early and
                    // add nothing to position or heardSeconds.
                    var step = Math.Min(0.25, Math.Max(0f, Time.unscaledDeltaTime));
                    position += step;
                    heardSeconds += step;

                    // sound every chord whose time has come, together
                    while (nextNote < notes.Length && notes[nextNote].at <= position)
                    {
                        var at = notes[nextNote].at;
                        var chord = new List<Note>();
                        while (nextNote < notes.Length && notes[nextNote].at <= position && notes[nextNote].at == at)
                            chord.Add(notes[nextNote++].note);

                        if (chord.Count == 0)
                            break;

                        var beat = chord[0].BeatNumber;
                        var tempo = BeatToTime.GetTempoAtBeatNumber(part, beat);
                        var prompt = AudioVideo.Prompt;
                        if (prompt != null)
                            prompt.PlayNotesParallel(tempo, soundCancel.Token, chord.ToArray()).Forget();

                        _appFlow.VirtualKeyboard.ShowHintNotes(part.GetKeySignature(beat),
                            chord.Select(n => n.Pitch).ToArray());

                        // the strip turns to the page that holds the chord
                        var windows = _infiniteScroll.PreviewWindows;
                        // Pages only move forward here, assuming PreviewWindows is ordered by
                        // beat. page is reset to 0 whenever the chunk restarts from its start.
                        while (page + 1 < windows.Count && beat >= windows[page].BeatEnd)
                            page++;
                        if (page != _previewPage)
                            ShowPreviewPage(page);
                        _infiniteScroll.JumpToBeat(beat);
                    }

                    // On loop, only the play position resets. notes stays valid because speed and
                    // voices have not changed.
                    if (position >= duration)
                    {
                        if (!_infiniteScrollUi.LoopReviewChunk)
                            break;

                        position = 0;
                        nextNote = 0;
                        page = 0;
                        ShowPreviewPage(0);
                    }
                }

                // The completion panel stays up until the lifecycle ends or "Try it" is pressed.
                // Either one lets this method return.
                if (_lifecycle.CanContinue(lifecycleId) && !_reviewTryItRequested)
                {
                    _infiniteScrollUi.ShowReviewComplete(heardSeconds / 60d);
                    await UniTask.WaitUntil(
                        () => !_lifecycle.CanContinue(lifecycleId) || _reviewTryItRequested);
                }

                return true;
            }
            finally
            {
                soundCancel.Cancel();
                AudioVideo.Prompt?.ReleaseAll();
                soundCancel.Dispose();
                _appFlow.VirtualKeyboard.ClearHintNotes();
                // After "Try it" the panel's speed and voices are kept, so the practice run that
                // follows starts with them (see Train). On any other exit they are dropped.
                if (!_reviewTryItRequested)
                {
                    _reviewVoices = null;
                    _reviewOptionPlayableId = null;
                }
                // This runs on every exit, including the early returns above, once the review
                // session has begun. heardSeconds counts only unpaused time, looped repeats
                // included.
                await Tune.Me.PlaySessions.FinishReviewSession(heardSeconds);
                TuneAnalytics.Emit("review_complete", new ReviewParams
                {
                    ContentId = _reviewPlayableId ?? "",
                    Minutes = heardSeconds / 60d
                });
            }
        }
    }
}
