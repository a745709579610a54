/*
 * Coordinates the app's page flow: a combined pause state, deep-link routing to screens, choice of
 * the start page, the cards shown after play, and popups. It also runs remote-control dispatch
 * when the command line arms it. Awake arms single-use login and capture inputs and, for an armed
 * launch, a listener whose URL and login callbacks are posted onto Unity's synchronization
 * context. Those callbacks reach RunRemoteControlLink, which drives only visible, enabled,
 * pickable UI and replies with one result or rejection line. Dependencies arrive through the
 * injected Constructor. Links delivered before OpenStartupPage runs are held in a single slot,
 * where the latest one wins.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Audio.Midi.VirtualKeyboard;
using IZ.Core.Api;
using IZ.Core.Auth;
using IZ.Core.Navigation;
using IZ.Core.Utils;
using Lib;
using Lib.UI;
using Lib.Behaviours;
using Lib.Users;
using Pages.Play;
using Pages.WebPages;
using Components.Popups;
using Components.Pausing;
using Components.Screens;
using Components.Toasts;
using Components.Splash;
using Components.AppBar;
using Components.SideMenu;
using BrewedInk.MarkdownSupport;
using Veldetro.Core.Songs;
using Veldetro.Core.Engagement;
using Veldetro.Core.Users;
using Veldetro.Core.Sitemap.Auths;
using Veldetro.Core.Clients;
using Veldetro.Core.Sitemap;
using IZ.Core.Contexts;
using Microsoft.Extensions.DependencyInjection;
using Veldetro.Core.Synths;
using Veldetro.Core.Songs.Scores;
using Veldetro.Midi.Recording;
using Zenject;
using Pages.Play.Prompts;
using Pages.SheetMusic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using Audio.Wave;
using Audio.Wave.BassNet.Speakers;
using Audio.Instruments;

namespace Pages
{
    public class AppFlow : TuneBehaviour
    {
        /// <summary>
        /// Each PauseSource is a bit in this flags value, so several sources can hold a pause at
        /// the same time; clearing one source's bit leaves the bits of the others set.
        /// </summary>
        public PauseSource PauseState { get; private set; }
        /// <summary>
        /// HasFlag needs every bit of the argument, so a composite source counts as pausing only
        /// when all of its bits are set.
        /// </summary>
        public bool IsPausedBy(PauseSource source) => PauseState.HasFlag(source);

        public void SetPausedBy(PauseSource source, bool isPaused)
        {
            // The old state is captured before the change so that listeners get it as the third
            // event argument.
            var prev = PauseState;

            // Setting a bit that is already set, or clearing one that is not set, leaves the value
            // unchanged, but the event below still fires.
            if (isPaused)
                PauseState |= source;
            else
                PauseState &= ~source;

            // The uptimer is stopped while any pause counts as paused and is started only when it
            // is not already running.
            var uptimer = Tune.App.Uptimer;
            
            if (PauseSources.IsPaused(PauseState))
                uptimer.Stop();
            else if (!uptimer.IsRunning)
                uptimer.Start();

            // The arguments are the new combined state, the source that was just set or cleared,
            // and the previous combined state.
            PauseStateUpdate.Invoke(PauseState, source, prev);
        }

        public UnityEvent<PauseSource, PauseSource, PauseSource> PauseStateUpdate = new();
        public LoadingScreen LoadingScreen { get; private set; }
        public ToastManager Toasts { get; private set; }
        /// <summary>
        /// Started in Awake just before the capture session is armed; its elapsed milliseconds go
        /// to the session's Arm and TryBegin calls.
        /// </summary>
        private readonly Stopwatch _captureClock = new();
        /// <summary>
        /// Measures time since Awake; Update revokes the launch login input once this reaches 30000
        /// ms.
        /// </summary>
        private readonly Stopwatch _loginClock = new();
        private RemoteControlListener _remoteListener;
        /// <summary>
        /// Set once in Awake from the command line; OnDeepLinkActivated runs remote paths only
        /// while this is true.
        /// </summary>
        private bool _remoteArmed;
        /// <summary>
        /// Set in OnDestroy so that callbacks already posted to the Unity context cancel or reject
        /// instead of touching a destroyed behaviour.
        /// </summary>
        private bool _remoteDestroyed;
        private SmokeCaptureFrame.Session _captureInput;
        private AppBarUI _appBar;
        private SideMenuController _sideMenu;
        public PlayBehaviour Play;
        private VirtualKeyboardUI _virtualKeyboard;
        private SmokeLoginInput _loginInput;

        /// <summary>
        /// Called by the remote listener, possibly off the main thread. It posts the work to the
        /// captured Unity context and returns a task completed there.
        /// RunContinuationsAsynchronously keeps the listener's awaiting code from running inline on
        /// the Unity thread.
        /// </summary>
        private Task<string> DispatchNativeLink(string url, SynchronizationContext unityContext)
        {
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            unityContext.Post(_ =>
            {
                // After destruction the task is cancelled rather than left pending forever.
                if (_remoteDestroyed) { completion.TrySetCanceled(); return; }
                var path = url["chordzy://".Length..];
                // Remote-control paths reply through RunRemoteControlLink's respond callback. Any
                // other path goes to the ordinary deep-link handler and replies at once with a
                // dispatch line.
                if (RemoteControlLink.IsRemoteControlPath(path))
                {
                    CompleteNativeControl(path, completion).Forget();
                    return;
                }
                OnDeepLinkActivated(url);
                completion.TrySetResult("[NAV] dispatched " + RemoteControlLink.LogPath(path));
            }, null);
            return completion.Task;
        }

        /// <summary>
        /// Bridges the UniTask run to the listener's task. A normal run has already set the result
        /// through respond, and a thrown exception faults the task with a generic message. TrySet
        /// calls let whichever completion comes first win.
        /// </summary>
        private async UniTask CompleteNativeControl(string path, TaskCompletionSource<string> completion)
        {
            try { await RunRemoteControlLink(path, result => completion.TrySetResult(result)); }
            catch { completion.TrySetException(new InvalidOperationException("Remote control dispatch failed.")); }
        }

        /// <summary>
        /// Handles a raw login frame of count bytes on the Unity thread. The armed login input is
        /// consumed once, the credentials are parsed, and they are submitted only when the current
        /// screen is the auth screen showing the login sub-page. The finally block always revokes
        /// the input, so each launch gets one attempt whatever the outcome.
        /// </summary>
        private Task<string> DispatchNativeLogin(byte[] frame, int count, SynchronizationContext unityContext)
        {
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            unityContext.Post(_ =>
            {
                // This is the reply unless every check below passes and the submission is
                // accepted.
                var result = "[REMOTE] rejected login-submit";
                try
                {
                    // The input is null after revocation or after the 30 s timeout, and the
                    // null-coalescing turns that into a rejection.
                    if (!_remoteDestroyed && (_loginInput?.TryConsume(_loginClock.ElapsedMilliseconds) ?? false))
                    {
                        // The credentials are disposed as soon as the submit call returns.
                        using var credentials = SmokeLoginCredentials.Parse(frame, count);
                        if (credentials != null && Screens.CurrentScreen is Pages.Auth.AuthScreen screen &&
                            screen.GetSubPageController<LoginAuthPage>() is Pages.Auth.LoginController login &&
                            login.SubmitLaunchInput(credentials))
                            result = "[REMOTE] login-submit submitted";
                    }
                }
                catch { }
                finally { ClearLaunchLoginInput(); }
                // The task always completes with a string here, either the default rejection or
                // the submitted line.
                completion.TrySetResult(result);
            }, null);
            return completion.Task;
        }
        public PopupManager Popups { get; private set; }
        public ScreenManager Screens { get; private set; }
        [SerializeField] public SplashScreen SplashScreen;
        public VisualTreeAsset SelectInstrumentPromptTemplate;

        TuneSitemap Sitemap => Tune.Navigator.Sitemap;
        /// <summary>
        /// Throws when the keyboard UI was not injected or has no Keyboard yet.
        /// </summary>
        public VirtualKeyboardController VirtualKeyboard => _virtualKeyboard?.Keyboard ?? throw new ArgumentNullException(nameof(VirtualKeyboard));

        /// <summary>
        /// Play counts as the current content while it is active and enabled, for example over
        /// Sheet Music. Otherwise the current screen is returned, and that may be null.
        /// </summary>
        public MonoBehaviour CurrentContent
        {
            get
            {
                if (Play.isActiveAndEnabled)
                    return Play;
                
                return Screens.CurrentScreen;
            }
        }

        /// <summary>
        /// Splash and deep-link subscription come first, then login arming, remote listening and
        /// capture arming. The login input is armed before the listener so the listener knows
        /// whether to receive a login callback.
        /// </summary>
        void Awake()
        {
            SplashScreen.gameObject.SetActive(true);
            Application.deepLinkActivated += OnDeepLinkActivated;
            
            // The inferred environment as a lowercase invariant string, passed to each arming
            // check.
            var launchEnv = TuneUnityApp.InferEnv().ToString().ToLowerInvariant();
            _loginClock.Start();
            // The login clock has just started, so the arming time passed here is close to zero.
            _loginInput = SmokeLoginInput.ArmLoopback(
                Environment.GetCommandLineArgs(), launchEnv, allowOutsideAttended: true,
                false, _loginClock.ElapsedMilliseconds);

            _remoteArmed = RemoteControlLaunch.IsSmokeLaunch(Environment.GetCommandLineArgs(), launchEnv);
            if (_remoteArmed)
            {
                // Awake runs on Unity's main thread, so this captures the context that the
                // listener's callbacks post back to. The launch fails loudly if no context exists.
                var unityContext = SynchronizationContext.Current ??
                                   throw new InvalidOperationException("Unity synchronization context unavailable.");
                // The login dispatcher is passed only when a login input was armed, and null
                // otherwise.
                _remoteListener = RemoteControlListener.Start(Environment.GetCommandLineArgs(),
                    url => DispatchNativeLink(url, unityContext),
                    _loginInput == null ? null : (frame, count) => DispatchNativeLogin(frame, count, unityContext));
            }

            _captureClock.Start();
            // The capture session is armed whether or not the listener started. Capture requests
            // arriving through OS deep links still need _remoteArmed.
            _captureInput = SmokeCaptureFrame.Session.Arm(
                Environment.GetCommandLineArgs(), Application.identifier,
                allowOutsideAttended: true, false, _captureClock.ElapsedMilliseconds, launchEnv);
        }

        /// <summary>
        /// The destroyed flag is set before the listener is disposed, so work already posted sees
        /// it. The capture and login inputs are then revoked.
        /// </summary>
        void OnDestroy()
        {
            Application.deepLinkActivated -= OnDeepLinkActivated;
            _remoteDestroyed = true;
            _remoteListener?.Dispose();
            _remoteListener = null;
            _captureInput?.Revoke();
            ClearLaunchLoginInput();
        }

        void Update()
        {
            // Once the input has been consumed or revoked, this returns early on every frame.
            if (_loginInput == null ||
                _loginClock.ElapsedMilliseconds < 30000L)
                return;
            // The login input lapses 30 s after Awake even when it was never used.
            ClearLaunchLoginInput();
        }

        /// <summary>
        /// Can be called more than once: revoking and then nulling means later checks see no input.
        /// </summary>
        void ClearLaunchLoginInput()
        {
            _loginInput?.Revoke();
            _loginInput = null;
        }

        /// <summary>
        /// Returns "captured" or null. It claims a capture id, waits for the end of the frame, and
        /// accepts the screenshot only when the screen size, the rendered frame and the UI layout
        /// stay the same throughout. The elements marked private in the UI report become redaction
        /// boxes for Encode. The geometry and PNG files are written under temporary names and then
        /// moved, and the finally block clears every buffer.
        /// </summary>
        private async UniTask<string> CapturePrivateFrame()
        {
            // Returns before the try block, so End in the finally block runs only for a capture
            // that TryBegin actually started.
            if (_captureInput == null || !_captureInput.TryBegin(_captureClock.ElapsedMilliseconds, out var id))
                return null;
            // These are declared outside the try so that the finally block can clear, destroy or
            // delete whatever was created before an early return.
            Texture2D source = null;
            Texture2D safe = null;
            Color32[] colors = null;
            byte[] rgba = null;
            byte[] png = null;
            string output = null;
            string partial = null;
            string geometry = null;
            string geometryPartial = null;
            try
            {
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    this.GetCancellationTokenOnDestroy());
                // The wait is cancelled by destruction or after 30 s, whichever comes first.
                cancellation.CancelAfter(30000);
                await UniTask.WaitForEndOfFrame(this, cancellation.Token);
                // The rendered frame count is recorded here and compared later; a new frame during
                // the work means the capture no longer matches.
                var frame = Time.renderedFrameCount;
                var width = Screen.width;
                var height = Screen.height;
                // A 1920×1080 screen passes, while 0 or 10000 wide fails. The 8192 cap also keeps
                // width*height*4 at most 268,435,456, well inside int range.
                if (width <= 0 || height <= 0 || width > 8192 || height > 8192)
                    return null;
                source = ScreenCapture.CaptureScreenshotAsTexture();
                // A screenshot whose size differs from the sampled screen size is discarded.
                if (source == null || source.width != width || source.height != height)
                    return null;
                var documents = 0;
                foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>().Where(document =>
                             document.isActiveAndEnabled && document.rootVisualElement?.panel != null))
                {
                    documents++;
                    var tree = document.rootVisualElement.panel.visualTree;
                    // A single active document with zero, NaN or infinite layout size aborts the
                    // whole capture.
                    if (tree.layout.width <= 0f || tree.layout.height <= 0f ||
                        float.IsNaN(tree.layout.width) || float.IsInfinity(tree.layout.width) ||
                        float.IsNaN(tree.layout.height) || float.IsInfinity(tree.layout.height))
                        return null;
                }
                // Without any laid-out document there is no UI tree to redact, so nothing is
                // captured.
                if (documents == 0)
                    return null;
                // A report that reaches the 16384 limit is treated as possibly incomplete and
                // rejected, since a missing private element would go unredacted.
                var report = UiTreeReport.Build(new Vector2(width, height), 16384);
                if (report.Count >= 16384 || Time.renderedFrameCount != frame ||
                    Screen.width != width || Screen.height != height)
                    return null;
                // Only entries flagged Private become boxes, using the report's box coordinates
                // unchanged.
                var boxes = report.Where(e => e.Private).Select(e => new SmokeCaptureFrame.PrivateBox(
                    e.Box.x, e.Box.y, e.Box.width, e.Box.height)).ToArray();
                colors = source.GetPixels32();
                // Four bytes per pixel: pixel i occupies bytes 4i to 4i+3 in r, g, b, a order, so
                // pixel 2 fills bytes 8 to 11.
                rgba = new byte[width * height * 4];
                if (colors.Length != width * height)
                    return null;
                for (var index = 0; index < colors.Length; index++)
                {
                    rgba[index * 4] = colors[index].r;
                    rgba[index * 4 + 1] = colors[index].g;
                    rgba[index * 4 + 2] = colors[index].b;
                    rgba[index * 4 + 3] = colors[index].a;
                }
                // Encode gets the raw bytes and the boxes and calls back with the pixels to
                // encode. The callback builds an RGBA32 texture from them and returns its PNG. The
                // texture is kept in safe so the finally block destroys it.
                png = SmokeCaptureFrame.Encode(rgba, width, height, boxes, (pixels, w, h) =>
                {
                    safe = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    safe.LoadRawTextureData(pixels);
                    safe.Apply();
                    return safe.EncodeToPNG();
                });
                // The state is checked again after encoding, including cancellation, which may
                // have fired during the synchronous work.
                if (Time.renderedFrameCount != frame || Screen.width != width ||
                    Screen.height != height || cancellation.IsCancellationRequested)
                    return null;
                // The files are placed beside the player's console log, whose path must be
                // absolute.
                var diagnosticsRoot = Application.consoleLogPath;
                if (string.IsNullOrEmpty(diagnosticsRoot) || !Path.IsPathRooted(diagnosticsRoot))
                    return null;
                // With id 42 and a log at Player.log, the image is Player.log.frame-000042.png and
                // the geometry is Player.log.frame-000042.png.geometry.json; D6 pads the id to six
                // digits.
                output = diagnosticsRoot + ".frame-" + id.ToString("D6", CultureInfo.InvariantCulture) + ".png";
                partial = output + ".partial";
                geometry = output + ".geometry.json";
                geometryPartial = geometry + ".partial";
                // The geometry is written and moved into place before the image, so a finished PNG
                // always has its geometry beside it.
                File.WriteAllText(geometryPartial,
                    UiTreeReport.PrivateGeometryJson(new Vector2(width, height), report, id, frame));
                File.Move(geometryPartial, geometry);
                File.WriteAllBytes(partial, png);
                File.Move(partial, output);
                ZContexts.Information(Log, "[FRAME] complete id={id} frame={frame} width={width} height={height} redacted={count}",
                    id, frame, width, height, boxes.Length);
                // Nulling these marks success, so the finally block keeps the final files. Any
                // earlier return or exception leaves them set, and they are deleted.
                output = null;
                geometry = null;
                return "captured";
            }
            catch
            {
                // Every failure, cancellation included, becomes null, and the caller reports that
                // as a rejection.
                return null;
            }
            finally
            {
                // The colors are zeroed and then written back into the source texture before it is
                // destroyed, so the captured pixels are overwritten there as well.
                if (colors != null)
                {
                    Array.Clear(colors, 0, colors.Length);
                    if (source != null)
                    {
                        try
                        {
                            source.SetPixels32(colors);
                            source.Apply();
                        }
                        catch { }
                    }
                }
                if (rgba != null)
                    Array.Clear(rgba, 0, rgba.Length);
                if (png != null)
                    Array.Clear(png, 0, png.Length);
                if (source != null)
                    Destroy(source);
                if (safe != null)
                    Destroy(safe);
                // Each delete has its own try so that one failure does not skip the rest.
                if (partial != null)
                { try { File.Delete(partial); } catch { } }
                if (output != null)
                { try { File.Delete(output); } catch { } }
                if (geometryPartial != null)
                { try { File.Delete(geometryPartial); } catch { } }
                if (geometry != null)
                { try { File.Delete(geometry); } catch { } }
                // Closes the capture that TryBegin opened, on every path out of the try.
                _captureInput.End();
            }
        }

        /// <summary>
        /// Lets other code deliver a URL through the same path as the platform's deep-link event.
        /// </summary>
        public void ActivateDeepLink(string url) => OnDeepLinkActivated(url);

        void OnDeepLinkActivated(string url)
        {
            if (!url.StartsWith("chordzy://", StringComparison.OrdinalIgnoreCase))
                return;
            var path = url["chordzy://".Length..];
            ZContexts.Information(Log, "[DL] activated {url}", "chordzy://" + RemoteControlLink.LogPath(path));
            if (RemoteControlLink.IsRemoteControlPath(path))
            {
                // A remote path from the platform event runs only on an armed launch that has not
                // been destroyed.
                if (_remoteArmed && !_remoteDestroyed)
                    RunRemoteControlLink(path).Forget();
                else
                    ZContexts.Warning(Log, "[REMOTE] rejected {path}: {why}", RemoteControlLink.LogPath(path),
                        "remote control requires a smoke launch");
                return;
            }

            // Other paths become a TuneDeepLink and take the normal delivery route, which queues
            // them until the start page opens.
            OpenDeliveredLink(TuneDeepLink.FromPath(Context, path), isWebNav: false);
        }

        /// <summary>
        /// Parses the path and runs at most one action. Each branch sets either result or
        /// rejection, and a null result counts as rejected with the last reason set. The same
        /// outcome is logged and, when respond is given, sent back as one line.
        /// </summary>
        async UniTask RunRemoteControlLink(string path, Action<string> respond = null)
        {
            var link = RemoteControlLink.Parse(path, out var rejection);
            string result = null;
            if (link?.Action == RemoteControlLink.Actions.Synth)
            {
                // A general reason is set first and replaced by a more specific one further down.
                rejection = "catalog synth diagnostic requires a test install and a drawn instrument";
                if (TuneUnity.Singleton.IsTestInstall &&
                    _virtualKeyboard?.Keyboard?.SelectedDevice is { UsesSynth: true } instrument)
                {
                    var cache = TuneUnity.Singleton.Me.SynthDefCache;
                    // The catalog is awaited so a lookup by id does not miss synths that are still
                    // loading.
                    await cache.WaitUntilSynthsLoaded();
                    var synth = cache.PublicSynthesizers.FirstOrDefault(s => s.Id == link.SynthId);
                    if (synth == null)
                        rejection = "synth id is not in the public catalog";
                    else
                    {
                        try
                        {
                            await instrument.ChangeSynth(synth);
                            // Success requires the instrument to have a synth once loading has
                            // finished, not just a ChangeSynth call that did not throw.
                            await UniTask.WaitUntil(() => !instrument.IsLoadingSynth);
                            if (instrument.Synth != null)
                                result = "loaded synth " + synth.Id;
                            else
                                rejection = "catalog synth could not load";
                        }
                        catch
                        {
                            rejection = "catalog synth could not load";
                        }
                    }
                }
            }
            else if (link?.Action == RemoteControlLink.Actions.CaptureFrame)
            {
                result = await CapturePrivateFrame();
                // Set after the await; it is used only when the capture returned null.
                rejection = "launch-armed same-frame diagnostic unavailable";
            }
            else if (link?.Action == RemoteControlLink.Actions.LoginSubmit)
                rejection = "launch login input or visible enabled login form unavailable";
            else if (link?.Action == RemoteControlLink.Actions.Audio)
            {
                // Only a BassNetSpeaker can capture output, and it returns its own result or
                // rejection.
                if (TuneUnity.Singleton.AudioVideo.Speakers?.CurrentDevice is BassNetSpeaker speaker)
                    (result, rejection) = await speaker.CaptureOutput(link.AudioStart);
                else
                    rejection = "the current speaker has no native BASS output";
            }
            else if (link?.Action == RemoteControlLink.Actions.Output)
            {
                if (TuneUnity.Singleton.AudioVideo.Midi.Output.Select(link.OutputDevice!))
                    result = "output " + link.OutputDevice;
                else
                    rejection = "the MIDI output is not available";
            }
            else if (link?.Action == RemoteControlLink.Actions.Menu)
            {
                // A press is needed for Toggle, or when the wanted open state differs from the
                // current one. For Open with the menu hidden, true differs from false, so it
                // presses. Any other state with the menu hidden gives "already closed".
                var wasOpen = !_sideMenu.IsHidden;
                if (link.MenuState == RemoteControlLink.MenuStates.Toggle || (link.MenuState == RemoteControlLink.MenuStates.Open) != wasOpen)
                {
                    // The result is read after the press, so it reports the state the button
                    // produced.
                    if (_appBar.PressMenuButton())
                        result = _sideMenu.IsHidden ? "closed" : "open";
                    else
                        rejection = "the menu button is not on screen and enabled";
                }
                else
                    result = wasOpen ? "already open" : "already closed";
            }
            else if (link?.Action == RemoteControlLink.Actions.SheetMusicSearch)
            {
                if (SubmitSheetMusicSearch(link.SearchText!))
                    result = "submitted visible sheet-music query through Return";
                else
                    rejection = "the sheet-music query is not visible, enabled and pickable on the current screen";
            }
            else if (link?.Action == RemoteControlLink.Actions.Press)
            {
                // A named button takes priority. Otherwise a piano key is tapped, with the held
                // form limited to test installs.
                if (link.ButtonName != null)
                {
                    if (SubmitShownButton(link.ButtonName, out var submitReason))
                        result = "submitted visible button " + link.ButtonName;
                    else
                        rejection = submitReason;
                }
                else if (link.HoldMilliseconds != null && !TuneUnity.Singleton.IsTestInstall)
                    rejection = "held press requires a test install";
                else
                {
                    // TapKey returns a pitch or a reason. When no keyboard is drawn, the fallback
                    // tuple supplies the reason.
                    var sent = _virtualKeyboard?.Keyboard?.TapKey(link.KeyChoice, link.Pitch, link.HoldMilliseconds)
                               ?? (null, "the on-screen piano is not drawn");
                    if (sent.Pitch != null)
                        result = "pressed " + sent.Pitch + (link.HoldMilliseconds != null
                            ? " held " + link.HoldMilliseconds : "");
                    else
                        rejection = sent.Reason;
                }
            }
            else if (link?.Action == RemoteControlLink.Actions.Page)
            {
                var pressed = Play.PressPreviewPager(link.PageTo);
                if (pressed.Node != null)
                    result = "page " + pressed.Node;
                else
                    rejection = pressed.Reason;
            }
            else if (link?.Action == RemoteControlLink.Actions.Links)
            {
                // Every link is inspected and each faulty one is logged. The result is always set,
                // so this action is never rejected once parsed.
                var inspected = LinkElement.InspectShown();
                var off = 0;
                foreach (var (title, fault) in inspected)
                    if (fault != null)
                    {
                        off++;
                        ZContexts.Warning(Log, "[LINKS] off \"{title}\": {fault}", title, fault);
                    }
                result = $"{inspected.Count} link(s) on screen, {off} off";
            }
            else if (link?.Action == RemoteControlLink.Actions.Inspect)
            {
                var size = new Vector2(Screen.width, Screen.height);
                // One more than the 2000 accepted is requested, so a count above 2000 shows that
                // the inventory did not fit in a complete report.
                var view = UiTreeReport.Build(size, 2001);
                if (view.Count > 2000)
                    rejection = "visible inventory exceeds its complete-report bound";
                else
                {
                    ZContexts.Information(Log, "[INSPECT] {json:l}", UiTreeReport.ReportJson(size, view));
                    result = $"{view.Count} element(s)";
                }
            }
            else if (link?.Action == RemoteControlLink.Actions.Tree)
            {
                var size = new Vector2(Screen.width, Screen.height);
                // Uses the limits carried by the link and logs whatever comes back, without a
                // completeness check.
                var view = UiTreeReport.Build(size, link.TreeMax, link.TreeDoc);
                ZContexts.Information(Log, "[TREE] {json:l}", UiTreeReport.ReportJson(size, view));
                result = $"{view.Count} element(s)";
            }
            else if (link?.Action == RemoteControlLink.Actions.Scroll)
            {
                // Only web-page and sheet-music screens expose a content document to scroll.
                var current = (Screens.CurrentScreen as WebPageScreen)?.CurrentWebPageController
                    ?? (Screens.CurrentScreen as SheetMusicScreen)?.CurrentWebPageController;
                if (current == null)
                    rejection = "the current screen has no content document";
                else
                {
                    // Both the result and the rejection come from the controller unchanged.
                    var scrolled = current.ScrollDocument(link);
                    result = scrolled.Result;
                    rejection = scrolled.Rejection;
                }
            }
            else if (link?.Action == RemoteControlLink.Actions.Hover)
            {
                var position = HoverLink(link.HoverTarget!);
                if (position != null)
                    result = "hovered " + link.HoverTarget + " \"" + position + "\"";
                else
                    rejection = "no " + link.HoverTarget + " is visible, enabled and under the panel pointer on screen";
            }

            if (link == null || result == null)
                ZContexts.Warning(Log, "[REMOTE] rejected {path}: {why}", RemoteControlLink.LogPath(path), rejection);
            else
                ZContexts.Information(Log, "[REMOTE] {action} {query} → {result}",
                    link.Action == RemoteControlLink.Actions.LoginSubmit ? "login-submit" :
                    link.Action == RemoteControlLink.Actions.CaptureFrame ? "capture-frame" : link.Action.ToString().ToLowerInvariant(), link.Query, result);
            // The reply carries the same text as the log line, so the caller sees exactly what was
            // recorded.
            respond?.Invoke(link == null || result == null
                ? "[REMOTE] rejected " + RemoteControlLink.LogPath(path) + ": " + rejection
                : "[REMOTE] " + (link.Action == RemoteControlLink.Actions.LoginSubmit ? "login-submit" :
                    link.Action == RemoteControlLink.Actions.CaptureFrame ? "capture-frame" : link.Action.ToString().ToLowerInvariant()) + " " + link.Query + " → " + result);
        }

        // One value into the visible, attached, enabled query field,
        // then the field's ordinary Return.
        bool SubmitSheetMusicSearch(string text)
        {
            // A field counts only when it is the "query" element of an inflated, visible
            // sheet-music screen and is neither a password nor read-only.
            if (Screens.CurrentScreen is not SheetMusicScreen screen || !screen.IsInflated || !screen.IsVisible)
                return false;
            var field = screen.Root.Q<TextField>("query");
            if (field == null || field.isPasswordField || field.isReadOnly || !field.IsOnScreenAndEnabled() || field.panel == null)
                return false;
            // Any ancestor at or below 0.01 opacity makes the field count as invisible.
            for (VisualElement p = field; p != null; p = p.parent)
                if (p.resolvedStyle.opacity <= 0.01f)
                    return false;
            if (field.worldBound.width <= 0f || field.worldBound.height <= 0f)
                return false;
            var picked = field.panel.Pick(field.worldBound.center);
            // The pick can land on a child such as the inner text input. Climbing parents reaches
            // the field only when it is an ancestor, and otherwise ends at null.
            for (; picked != null && picked != field; picked = picked.parent) { }
            if (picked != field)
                return false;
            field.Focus();
            // The value is set directly after focusing, and Return is then sent to the field so
            // its own submit handling runs.
            field.value = text;
            using (var e = KeyDownEvent.GetPooled('\n', KeyCode.Return))
            {
                e.target = field;
                field.SendEvent(e);
            }
            return true;
        }

        // A visible, attached, enabled, non-transparent, pickable button in the
        // front-most panel, pressed through the ordinary navigation submit event.
        static bool SubmitShownButton(string name, out string rejection)
        {
            // This reason is overwritten for each candidate that fails, so the final rejection
            // describes the last failing button seen. Panels are ordered by their settings'
            // sortingOrder and then the document's, front-most first. Distinct removes documents
            // that share a panel.
            rejection = "the named button is not visible, enabled and pickable on the current panel" +
                "; guard=no-named-button";
            foreach (var panel in UnityEngine.Object.FindObjectsByType<UIDocument>()
                         .Where(document => document.isActiveAndEnabled && document.rootVisualElement?.panel != null)
                         .OrderByDescending(document => document.panelSettings != null ? document.panelSettings.sortingOrder : 0f)
                         .ThenByDescending(document => document.sortingOrder)
                         .Select(document => document.rootVisualElement.panel)
                         .Distinct())
            {
                // Buttons are matched by element name and snapshotted with ToList before the
                // checks run.
                foreach (var button in panel.visualTree.Query<Button>(name).ToList())
                {
                    if (!button.IsOnScreenAndEnabled() || button.pickingMode != PickingMode.Position)
                    {
                        rejection = "the named button is not visible, enabled and pickable on the current panel" +
                            $"; guard=on-screen-enabled-or-picking-mode; attached={button.panel != null}; enabled={button.enabledInHierarchy}; picking={button.pickingMode}; button={DescribeElement(button)}";
                        continue;
                    }
                    var transparent = false;
                    // The loop does not break, but a single ancestor at or below 0.01 opacity
                    // marks the button transparent.
                    for (VisualElement p = button; p != null; p = p.parent)
                        if (p.resolvedStyle.opacity <= 0.01f)
                            transparent = true;
                    if (transparent || button.worldBound.width <= 0f || button.worldBound.height <= 0f)
                    {
                        rejection = "the named button is not visible, enabled and pickable on the current panel" +
                            $"; guard=opacity-or-bounds; transparent={transparent}; width={button.worldBound.width}; height={button.worldBound.height}; button={DescribeElement(button)}";
                        continue;
                    }
                    var picked = panel.Pick(button.worldBound.center);
                    // The first picked element is kept for the diagnostic reason before the walk
                    // changes it.
                    var before = picked;
                    for (; picked != null && picked != button; picked = picked.parent) { }
                    if (picked != button)
                    {
                        rejection = "the named button is not visible, enabled and pickable on the current panel" +
                            "; guard=pick-center; button=" + DescribeElement(button) + "; picked=" + DescribeElement(before);
                        continue;
                    }
                    // The first button to pass every guard gets a navigation submit, like a
                    // keyboard or gamepad activation, and the search stops there.
                    using var press = NavigationSubmitEvent.GetPooled();
                    press.target = button;
                    button.SendEvent(press);
                    return true;
                }
            }

            return false;
        }

        // A pointer move over a shown link in the target's section of the page.
        static string HoverLink(string target)
        {
            foreach (var panel in UnityEngine.Object.FindObjectsByType<UIDocument>()
                         .Where(d => d.isActiveAndEnabled && d.rootVisualElement?.panel != null)
                         .OrderByDescending(d => d.panelSettings != null ? d.panelSettings.sortingOrder : 0f)
                         .ThenByDescending(d => d.sortingOrder)
                         .Select(d => d.rootVisualElement.panel)
                         .Distinct())
            {
                var root = panel.visualTree;
                IEnumerable<TextElement> links = target == "toc-link"
                    ? root.Query<Label>(className: "toc-entry").Build().ToList()
                    : root.Query<LinkElement>().Build().ToList();
                var section = target == "toc-link" ? "toc" :
                    target == "related-link" ? "related" : "body";
                foreach (var candidate in links)
                {
                    if (!candidate.IsOnScreenAndEnabled() || candidate.pickingMode != PickingMode.Position)
                        continue;
                    var inSection = false;
                    var transparent = false;
                    for (var parent = candidate.parent; parent != null; parent = parent.parent)
                    {
                        if (parent.name == section)
                            inSection = true;
                        if (parent.resolvedStyle.opacity <= 0.01f)
                            transparent = true;
                    }
                    if (!inSection || transparent)
                        continue;
                    var box = candidate.worldBound;
                    var position = box.center;
                    // The centre must lie within the root's layout rectangle; a link that has
                    // scrolled off the panel is skipped.
                    if (box.width <= 0f || box.height <= 0f || !new Rect(0, 0, root.layout.width, root.layout.height).Contains(position))
                        continue;
                    if (!ReferenceEquals(panel.Pick(position), candidate))
                        continue;
                    // An IMGUI mouse-move event at the centre is turned into a pooled pointer move
                    // and sent to the root, so the panel dispatches it to whatever lies under that
                    // point.
                    var move = new Event { type = EventType.MouseMove, mousePosition = position };
                    using var enter = PointerMoveEvent.GetPooled(move);
                    root.SendEvent(enter);
                    return candidate.text;
                }
            }

            return null;
        }

        /// <param name="restore">Whether the screen comes back (false when play opened another page).</param>
        public void OnReturnedToScreenAfterPlaying(TuneScreen screen, bool restore = true)
        {
            if (restore)
            {
                screen.IsVisible = true;
                Screens.SetCurrentScreen(screen, restore: true);
            }

            _appBar.RestoreDefaultTitle();

            ShowAfterPlayCard().Forget();
        }

        // After an attempt: offer the sign-up card once to a virtual user with
        // finished onboarding, otherwise a next-up card. Failures are only logged.
        async UniTask ShowAfterPlayCard()
        {
            try
            {
                // The account prompt takes priority; when it is shown, the next-up card is
                // skipped.
                if (await TryPromptForAccount())
                    return;
                await ShowNextUp();
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[PLAY] no post-attempt card");
            }
        }

        /// <summary>
        /// Kept per AppFlow instance and not saved, so it resets when the behaviour is recreated.
        /// </summary>
        private bool _askedForAccount;

        /// <summary>
        /// Shown only to a virtual user whose first onboarding record has a completion time.
        /// Returns true once the popup has been answered, whatever the answer.
        /// </summary>
        async UniTask<bool> TryPromptForAccount()
        {
            if (_askedForAccount)
                return false;

            // The role is checked before the session refresh to avoid the refresh for other users,
            // and checked again after it in case the role changed.
            if (!ZRoles.IsVirtualUser(Tune.Me.CurrentUser?.Role ?? ZUserRole.Visitor))
                return false;

            await Tune.RefreshSession();

            var user = Tune.Me.CurrentUser;
            if (user == null || !ZRoles.IsVirtualUser(user.Role))
                return false;

            var onboarding = user.Onboardings.FirstOrDefault();
            if (onboarding == null || !onboarding.CompletedAt.HasValue)
                return false;

            // Set before the popup is awaited, so a second call during the popup cannot prompt
            // again.
            _askedForAccount = true;

            const string title = "Keep what you just did";
            const string body = "That is your first session done. Your streak, your skills and your minutes live on this device only — a free account keeps them if you switch browsers, or lose this one.";
            var answer = await Popups.ShowYesNoPopupAsync(title, body);
            // Yes opens the sign-up sub-page of the auth page; No just closes the prompt.
            if (answer)
                Tune.Navigator.OpenPage<AuthPage, SignupAuthPage>();
            return true;
        }

        async UniTask ShowNextUp()
        {
            // Asks for at most three recommended playables; nothing is shown when none come back.
            var result = await Context.BeginRequest<EngagementQuery>().RecommendedPlayables(limit: 3).Execute();
            var recommendations = result!;
            if (recommendations == null || !recommendations.Any())
                return;

            var controller = new NextUpController(Context, recommendations);
            var popup = Popups.ShowPopup("Next up", controller);
            // Opening a recommendation closes the popup; the handler is wired after the popup
            // exists.
            controller.OnOpened = () => Popups.ClosePopup(popup);
        }

        /// <summary>
        /// Called by Zenject with the scene's components. _appBar being set is what
        /// AwaitConstruction waits for.
        /// </summary>
        [Inject]
        public void Constructor(AppBarUI appBarUI, LoadingScreen loadingScreen,
            PopupManager popupManager, SideMenuController sideMenu, ToastManager toastManager,
            PlayBehaviour playBehaviour, VirtualKeyboardUI virtualKeyboard, ScreenManager screenManager)
        {
            _appBar = appBarUI;
            Popups = popupManager;
            _sideMenu = sideMenu;
            Play = playBehaviour;
            Screens = screenManager;
            LoadingScreen = loadingScreen;
            Toasts = toastManager;
            _virtualKeyboard = virtualKeyboard;
        }
        
        public UniTask AwaitConstruction()
        {
            // Returns at once after injection; otherwise it polls each frame until _appBar is set.
            if (_appBar != null)
                return UniTask.CompletedTask;
            
            ZContexts.Information(Log, "[AF] awaiting construction...");
            return UniTask.WaitUntil(() => _appBar != null);
        }

        /// <summary>
        /// Starts at negative infinity so the first open can never count as a duplicate.
        /// </summary>
        float _lastOpenedAt = float.NegativeInfinity;

        public void OpenDeliveredLink(TuneDeepLink link, bool isWebNav)
        {
            if (link == null)
                return;

            // Before start-up only one link is held, and a later delivery replaces an earlier one.
            if (!_startPageOpened)
            {
                _deliveredBeforeStart = (link, isWebNav);
                return;
            }

            OpenLink(link, isWebNav).Forget();
        }
        
        /// <summary>
        /// Set once by OpenStartupPage and never cleared, so every later link opens directly.
        /// </summary>
        bool _startPageOpened;
        (TuneDeepLink Link, bool IsWebNav)? _deliveredBeforeStart;
        /// <summary>
        /// The startup link is opened as a normal navigation, with the screen transition shown.
        /// </summary>
        const bool StartupIsWebNav = false;
        
        /// <summary>
        /// A link queued before start-up replaces the default startup link, and a score preview
        /// from the launch arguments replaces both. The splash is hidden after whichever opens,
        /// then the email warning and compatibility notices follow.
        /// </summary>
        public async UniTask OpenStartupPage()
        {
            ZContexts.Information(Log, "[DL] opening start page...");
            
            // Set before any await, so links delivered while start-up is still opening go straight
            // to OpenLink instead of landing in the slot that was just emptied.
            _startPageOpened = true;
            
            var start = _deliveredBeforeStart ?? (StartupLink, StartupIsWebNav);
            _deliveredBeforeStart = null;
            
            if (!await OpenScorePreviewIfLaunched())
                await OpenLink(start.Link, start.IsWebNav);
            SplashScreen.gameObject.SetActive(false);
            
            if (EmailConfirmationRequired)
                Toasts.ShowWarning("Confirm Email", "Please confirm your email address.");

            ShowCompatibilityNotices().Forget();
        }

        // Compatibility notices, each shown in a popup; a notice that cannot be
        // shown is only logged.
        async UniTask ShowCompatibilityNotices()
        {
            foreach (var notice in TuneUnityApp.Singleton.CompatibilityNotices)
            {
                try
                {
                    var controller = new CompatibilityNoticeController(Context, notice);
                    var popup = await Popups.ShowPopupWhenReady(
                        notice.Title, controller, controller.Footer);
                    // The footer's continue action closes this notice's popup.
                    controller.OnContinue = popup.OnClickedClose;
                    ZContexts.Information(Log, "[COMPAT] {key} notice shown", notice.Key);
                }
                catch (Exception ex)
                {
                    ZContexts.Warning(Log, ex, "[COMPAT] {key} notice could not be shown", notice.Key);
                }
            }
        }

        /// <summary>
        /// Returns true only when a score from the launch arguments was imported and previewed. A
        /// missing argument, a parse rejection, a refused preview or any exception returns false,
        /// so the normal start link opens instead.
        /// </summary>
        async UniTask<bool> OpenScorePreviewIfLaunched()
        {
            var arguments = TuneUnityApp.GetLaunchArguments();
            var argument = OpenScoreLaunch.FindArgument(arguments);
            if (argument == null)
                return false;

            var launch = OpenScoreLaunch.Parse(arguments, out var rejection);
            if (launch == null)
            {
                ZContexts.Warning(Log, "[OPEN-SCORE] rejected {file}: {why}", argument, rejection);
                return false;
            }

            try
            {
                var score = await launch.Import(Context);
                if (!await Play.PreviewScore(score, launch.Path))
                    return false;
                SplashScreen.gameObject.SetActive(false);
                return true;
            }
            catch (Exception e)
            {
                ZContexts.Warning(Log, "[OPEN-SCORE] rejected {file}: {why}", launch.Path, e.Message);
                return false;
            }
        }

        bool EmailConfirmationRequired
            => Tune.Me.CurrentUser?.Role == ZUserRole.Unconfirmed;

        /// <summary>
        /// Precedence: the forced confirm-email page, then the saved restore link, then the root
        /// page.
        /// </summary>
        TuneDeepLink DefaultStartupLink =>
            GetForcedStartupLink()
            ?? Tune.Me.Prefs.RestoreLink
            ?? GetFallbackStartupLink();
        
        /// <summary>
        /// A launch URL with the app's scheme, matched case-insensitively, wins. If it yields no
        /// link, the default chain applies.
        /// </summary>
        TuneDeepLink StartupLink
            => (Application.absoluteURL.StartsWith("chordzy://", StringComparison.OrdinalIgnoreCase)
                   ? TuneDeepLink.FromPath(Context, Application.absoluteURL["chordzy://".Length..])
                   : null)
               ?? DefaultStartupLink;
        
        /// <summary>
        /// The empty path resolves to the sitemap's root page.
        /// </summary>
        public TuneDeepLink GetFallbackStartupLink() => TuneDeepLink.FromPath(Context, "");

        public UniTask Ready()
        {
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Returns a link only for an unconfirmed user, sending them to the confirm-email sub-page
        /// of the auth page.
        /// </summary>
        TuneDeepLink GetForcedStartupLink()
        {
            if (!EmailConfirmationRequired)
                return null;            
            
            return Sitemap.GetPage<AuthPage>()
                .GetSubPage<ConfirmEmailAuthPage>()
                .GetTuneDeepLink();
        }

        /// <summary>
        /// The same URL within DuplicateLinkSeconds is ignored. The URL and time are recorded
        /// before the await, so a repeat during a slow open is also dropped. When the open fails,
        /// the root link is opened instead, unless the failing link already is the root link.
        /// </summary>
        public async UniTask OpenLink(TuneDeepLink deepLink = null, bool isWebNav = false)
        {
            if (deepLink == null)
                return;
            
            var url = deepLink.ToDeepLinkUrl();
            // If the same URL opens at 10.0 s and again at 13.5 s, the gap of 3.5 s is under 5 s
            // and the second open is ignored. Another try at 15.1 s opens.
            if (url == _lastOpenedUrl && (Time.realtimeSinceStartup - _lastOpenedAt) < DuplicateLinkSeconds)
            {
                ZContexts.Information(Log, "[FLOW] ignoring duplicate open of {dl} (web nav: {web})", deepLink, isWebNav);
                return;
            }

            _lastOpenedUrl = url;
            _lastOpenedAt = Time.realtimeSinceStartup;

            try
            {
                await OpenDeepLink(deepLink, isWebNav);
            }
            catch (Exception ex)
            {
                var startupPath = "(startup link)";

                var fallback = GetFallbackStartupLink();
                if (fallback == null)
                {
                    ZContexts.Error(Log, ex, "[FLOW] failed to open {dl}, and no fallback resolves for {path}", deepLink, startupPath);
                }
                else if (deepLink.Equals(fallback))
                {
                    ZContexts.Error(Log, ex, "[FLOW] fallback deep-link failed! {dl}", deepLink);
                }
                else if (deepLink.ToDeepLinkUrl() == fallback.ToDeepLinkUrl())
                {
                    ZContexts.Error(Log, ex, "[FLOW] failed to open {dl}, which is the default {fb}", deepLink, fallback);
                }
                else
                {
                    ZContexts.Warning(Log, ex, "[FLOW] failed to open {dl}, falling back on {fb}", deepLink, fallback);
                    // The fallback is saved as the restore link so the next launch does not
                    // restore the failing page.
                    Tune.Me.Prefs.SaveRestoreLink(fallback.Path);
                    await OpenLink(fallback, isWebNav);
                }
            }
        }

        /// <summary>
        /// Log upload starts without being awaited. The query always carries the client id, adds
        /// the user id when there is one, and adds the URL-encoded name and email for registered or
        /// higher roles. The page opens outside the app through BlazorBridge.
        /// </summary>
        public void Contact()
        {
            Tune.Me.SubmitLogFiles().Forget();
            
            var contactUrl = $"contact?clientId={Tune.Install.ClientId}";
            if (ZContexts.CurrentUserId(Tune) != null)
                contactUrl += $"&userId={ZContexts.CurrentUserId(Tune)}";

            var user = Tune.Me.CurrentUser;
            // Relies on the ordering of the role enum: any role at or above Lvl30_Registered
            // shares name and email.
            if (user is { Role: >= ZUserRole.Lvl30_Registered })
            {
                contactUrl += $"&name={System.Web.HttpUtility.UrlEncode(user.Username)}";
                contactUrl += $"&email={System.Web.HttpUtility.UrlEncode(user.Email)}";
            }

            var websiteUrl = $"{Context.App.Url}/{contactUrl}";
            Toasts.ShowInfo("A new window has been opened to contact us.");
            BlazorBridge.OpenUrl(websiteUrl);
        }

        void HideOtherPages(TuneSiteCategory category, bool isWebView)
        {
            // Sheet Music may show Play simultaneously
            if (category != TuneSiteCategory.SheetMusic)
                Play.gameObject.SetActive(false);
        }

        /// <summary>
        /// Waits for Tune to start, then asks Play to confirm quitting; declining leaves everything
        /// unchanged. The category chooses the screen. Web navigation skips the transition because
        /// the host already moved.
        /// </summary>
        async UniTask OpenDeepLink(TuneDeepLink deepLink, bool isWebNav = false)
        {
            await Tune.AwaitStart();

            if (deepLink.Page == null)
                ZContexts.Warning(Log, "[DL] unknown page in {dl} ({cat})", deepLink, deepLink.Category);

            var sure = await Play.RequestQuit($"Open page {deepLink.Page?.Title ?? deepLink.Path}");
            if (!sure)
                return;

            var screen = Screens.GetScreenByCategory(deepLink.Category);

            if (screen != null)
            {
                await screen.HandleDeepLink(deepLink, isWebNav);
                Screens.SetCurrentScreen(screen, showTransition: !isWebNav);
            }
            else if (deepLink.Category == TuneSiteCategory.Install)
            {
                await Popups.ShowPopupWhenReady("Chordzy App", "You're already using the Chordzy app!");
                // The install page is recorded as current without being saved, since Save is
                // false.
                Tune.Navigator.SetCurrentPage(deepLink, new SetPageOptions
                {
                    Save = false // Don't let install cause page restore
                });
            }
            else
            {
                // Unknown categories leave no current screen and are only logged.
                Screens.SetCurrentScreen(null!, true);
                ZContexts.Information(Log, "[DL] unhandled category: {cat} :: {parts}", deepLink.Category, deepLink.Parts);
            }

            // Sheet Music can keep Play showing; every other category hides it. The side menu is
            // then closed.
            if (deepLink.Category != TuneSiteCategory.SheetMusic)
                Play.gameObject.SetActive(false);
            
            _sideMenu.IsHidden = true;
        }

        /// <summary>
        /// Returns true when logged in. Otherwise it switches to the auth screen and returns false,
        /// and callers stop there.
        /// </summary>
        public bool RequireLogin()
        {
            if (ZContexts.IsLoggedIn(Tune))
                return true;
            
            Screens.SetCurrentScreen(Screens.Auth);
            return false;
        }

        public void ToggleSideMenu()
        {
            // When the menu closes, focus returns to the menu button.
            _sideMenu.IsHidden = !_sideMenu.IsHidden;
            if (_sideMenu.IsHidden)
                _appBar.FocusMenuButton();
        }

        public void OpenPrivacyChoices() => _appBar.OpenPrivacyChoices();

        // On regaining focus the tracking permission is re-read, as the player
        // may have changed it outside the app.
        void OnApplicationFocus(bool hasFocus)
        {
            // Acts only after injection and once Tune is running.
            if (hasFocus && _appBar != null && Tune.IsRunning)
                ReapplyTrackingPermission();
        }

        // (Re-)applies the tracking permission, from the host's answer when given,
        // and refreshes the privacy display. Failures are only logged.
        public void ReapplyTrackingPermission(string hostPermission = null)
        {
            // The two try blocks are separate, so the privacy display is refreshed even when
            // applying the permission failed.
            try
            {
                if (hostPermission != null)
                    Tune.ApplyHostTrackingPermission(hostPermission);
                else
                    Tune.ApplyTrackingPermission();
                ZContexts.Information(Log, "[EVENT] tracking permission reapplied: optional collection {allowed}",
                    Tune.Events.OptionalCollectionAllowed);
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[EVENT] could not re-apply the tracking permission");
            }
            
            try
            {
                if (_appBar != null && Tune.IsRunning) _appBar.RefreshPrivacy();
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[EVENT] could not refresh the privacy verdict");
            }
        }

        /// <summary>
        /// An existing current instrument is returned without prompting. Otherwise the sound-check
        /// popup waits for a choice, runs the just-listen callback when asked, and closes before
        /// returning.
        /// </summary>
        public async UniTask<IRecordingInputDevice> SelectInstrument(bool allowVirtual, InstrumentType type = InstrumentType.Piano, Action onJustListen = null)
        {
            if (Tune.AudioVideo.Instruments.CurrentInstrument != null)
                return Tune.AudioVideo.Instruments.CurrentInstrument.MidiInputDevice;
            
            var controller = new SelectInstrumentController(Context, SelectInstrumentPromptTemplate.Instantiate());
            var popup = Popups.ShowPopup("sound-check", controller);
            var instrument = await controller.SelectInstrument(allowVirtual);
            if (controller.JustListenRequested)
                onJustListen?.Invoke();
            Popups.ClosePopup(popup);
            
            return instrument;
        }

        public void ClosePopups()
        {
            Popups.CloseAllPopups();
        }

        string _lastOpenedUrl;
        /// <summary>
        /// Real time in seconds, so pausing or time scaling does not stretch the window.
        /// </summary>
        const float DuplicateLinkSeconds = 5f;

        internal static string DescribeElement(VisualElement element)
        {
            var parts = new List<string>();
            for (var depth = 0; element != null && depth < 8; depth++, element = element.parent)
            {
                var name = element.name ?? "";
                if (name.Length > 64)
                    name = name.Substring(0, 64);
                name = name.Replace('\r', ' ').Replace('\n', ' ');
                parts.Add(element.GetType().Name + "#" + name);
            }
            return parts.Count == 0 ? "<none>" : string.Join(" > ", parts);
        }
    }
}
