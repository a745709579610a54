/*
 * Runs a metronome page: each button edits one shared MetronomeSettings object, which is
 * normalized, saved to Prefs and repainted on every change. While started, Tick is polled with the
 * audio DSP clock and turns the time elapsed since an anchor point into a tick index. It plays
 * each due step of the pattern that MetronomePattern builds from those settings, and lights the
 * matching beat dot. Editing a setting while running re-anchors the clock so the new tempo counts
 * from that moment. Button heights are kept at a minimum on-screen size by rescaling from panel to
 * screen pixels whenever layout geometry changes.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lib.Behaviours;
using Veldetro.Core.Sitemap.Tools;
using Veldetro.Core.Sounds.Metronome;
using UnityEngine;
using UnityEngine.UIElements;

namespace Pages.Tools
{
    /// <summary>
    /// The full-page metronome editor. Every control edits one MetronomeSettings value that is
    /// read from and saved to Prefs. The beat row is drawn from the same pattern that is played.
    /// </summary>
    public class MetronomeController : TuneScreenSubPageController<MetronomeToolsPage>
    {
        private MetronomeSettings _settings = new MetronomeSettings();

        /// <summary>
        /// Recent tap-tempo timestamps, newest last: at most eight, cleared after a gap longer than
        /// two seconds.
        /// </summary>
        private readonly List<DateTime> _taps = new List<DateTime>();

        private readonly Label _bpm;
        private readonly Label _volume;
        private readonly Label _trainer;
        private readonly VisualElement _dots;
        private readonly Button _toggle;

        private bool _running;
        /// <summary>
        /// DSP time at which tick 0 falls; set on start and on every edit while running.
        /// </summary>
        private double _origin;
        /// <summary>
        /// -1 means no tick has been dispatched since the last anchor, so the next Tick plays only
        /// the current tick and none before it.
        /// </summary>
        private int _lastTick = -1;
        /// <summary>
        /// Zero-based index of the beat dot to light, taken from the 1-based Beat of the last
        /// quarter step played.
        /// </summary>
        private int _beat;

        public bool IsRunning => _running;

        public MetronomeController(ToolsScreen screen, VisualElement root) : base(screen, root)
        {
            root.style.flexDirection = FlexDirection.Column;
            root.style.alignItems = Align.Center;
            root.style.flexShrink = 0;
            root.style.paddingTop = 12;
            root.style.paddingBottom = 12;

            _bpm = new Label { name = "bpm" };
            _dots = new VisualElement { name = "beats" };
            _dots.style.flexDirection = FlexDirection.Row;
            _dots.style.flexShrink = 0;
            _volume = new Label { name = "volume" };
            _trainer = new Label { name = "trainer" };
            _toggle = new Button { name = "toggle" };
            // The toggle is built directly rather than through the Button helper, so it is
            // registered for minimum-height sizing here and gets its callback separately below.
            SizeButton(_toggle);

            var tempo = Row(_bpm,
                Button("slower", "Slower", () => Edit(s => s.Bpm -= 1)),
                Button("faster", "Faster", () => Edit(s => s.Bpm += 1)));

            var signatures = Row(
                Button("signature-2-4", "2/4", () => SetSignature(2, 4)),
                Button("signature-3-4", "3/4", () => SetSignature(3, 4)),
                Button("signature-4-4", "4/4", () => SetSignature(4, 4)),
                Button("signature-6-8", "6/8", () => SetSignature(6, 8)));

            var subdivision = Row(
                Button("subdivision-quarters", "Quarters", () => Edit(s => s.Subdivision = MetronomeSubdivision.None)),
                Button("subdivision-eighths", "Eighths", () => Edit(s => s.Subdivision = MetronomeSubdivision.Eighths)),
                Button("subdivision-triplets", "Triplets", () => Edit(s => s.Subdivision = MetronomeSubdivision.Triplets)),
                Button("subdivision-sixteenths", "Sixteenths", () => Edit(s => s.Subdivision = MetronomeSubdivision.Sixteenths)));

            var loudness = Row(
                Button("count-in-0", "Count-in 0", () => Edit(s => s.CountInBars = 0)),
                Button("count-in-1", "Count-in 1", () => Edit(s => s.CountInBars = 1)),
                Button("count-in-2", "Count-in 2", () => Edit(s => s.CountInBars = 2)),
                Button("quieter", "Quieter", () => Edit(s => s.Volume -= 0.1)),
                _volume,
                Button("louder", "Louder", () => Edit(s => s.Volume += 0.1)));

            var playback = Row(
                Button("on-in-play", "On in play", () => Edit(s => s.Enabled = !s.Enabled)),
                Button("trainer-toggle", "Trainer", () => Edit(s => s.TrainerEnabled = !s.TrainerEnabled)),
                Button("trainer-step-down", "Step -", () => Edit(s => s.TrainerStep -= 1)),
                Button("trainer-step-up", "Step +", () => Edit(s => s.TrainerStep += 1)),
                Button("trainer-bars-down", "Bars -", () => Edit(s => s.TrainerBars -= 1)),
                Button("trainer-bars-up", "Bars +", () => Edit(s => s.TrainerBars += 1)),
                _trainer);

            var transport = Row(
                Button("tap-tempo", "Tap tempo", Tap),
                _toggle);
            AddButtonCallback(_toggle, Toggle);

            // Keep the buttons at a minimum rendered height whenever the panel's layout changes.
            SubscribeToMinimumHeight(root.panel);
            // root.panel is null until the element is attached, so the subscription is repeated
            // when it joins a panel.
            root.RegisterCallback<AttachToPanelEvent>(e => SubscribeToMinimumHeight(e.destinationPanel));
            root.RegisterCallback<GeometryChangedEvent>(_ => ApplyMinimumHeight());

            root.Add(tempo);
            root.Add(_dots);
            root.Add(signatures);
            root.Add(subdivision);
            root.Add(loudness);
            root.Add(playback);
            root.Add(transport);

            // Runs last because Paint writes to the labels and toggle created above.
            Load();
        }

        /// <summary>
        /// The transport stops when you leave the tool rather than carrying the pulse into a song.
        /// </summary>
        public void SetOnTool(bool on)
        {
            IsVisible = on;
            // Stopping also repaints the dots with none lit.
            if (!on) Stop();
        }

        /// <summary>
        /// Dispatches the clicks that fall due up to the given DSP time.
        /// </summary>
        public void Tick(double dspTime)
        {
            if (!_running) return;

            // The pattern and period are rebuilt from the current settings on each call, so any
            // edit takes effect on the next frame.
            var pattern = MetronomePattern.Build(_settings);
            if (pattern.Count == 0) return;

            var period = MetronomeClock.SecondsPerTick(_settings);
            if (period <= 0) return;

            // Example: a 0.5 s period and 1.3 s since the anchor give tick 2; a dspTime before the
            // anchor gives a negative tick, which is ignored.
            var tick = (int)Math.Floor((dspTime - _origin) / period);
            if (tick < 0 || tick == _lastTick) return;

            // Never dispatch further than two ticks back. A hiccup or an unpause
            // shouldn't machine-gun a bar that already happened.
            for (var i = _lastTick < 0 ? tick : Math.Max(_lastTick + 1, tick - 2); i <= tick; i++)
            {
                // Steps repeat cyclically, so with a 4-step pattern, tick 9 plays step 1.
                var step = pattern[i % pattern.Count];
                Tune.AudioVideo.Metronome?.PlayTick(step.Accent, step.Subdivision > 0, _settings.Volume).Forget();

                // Quarter ticks drive the pulse, not every ticklet within them.
                if (step.Subdivision == 0) _beat = step.Beat - 1;
            }

            // Example catch-up: with _lastTick 3 and tick 9, ticks 7, 8 and 9 are played and 4 to
            // 6 are skipped.
            _lastTick = tick;
            PaintDots();
        }

        #region State

        private void Load()
        {
            _settings = Read();

            _settings.Bpm = _settings.Bpm;
            _settings.Numerator = _settings.Numerator;
            _settings.Denominator = _settings.Denominator;
            _settings.Subdivision = _settings.Subdivision;
            _settings.AccentPattern = _settings.AccentPattern;
            _settings.CountInBars = _settings.CountInBars;
            _settings.Volume = _settings.Volume;
            _settings.Enabled = _settings.Enabled;
            _settings.TrainerEnabled = _settings.TrainerEnabled;
            _settings.TrainerStep = _settings.TrainerStep;
            _settings.TrainerBars = _settings.TrainerBars;

            MetronomePattern.Build(_settings);
            Paint();
        }

        /// <summary>
        /// Works on a copy of the stored settings; edits reach Prefs only through Save.
        /// </summary>
        private MetronomeSettings Read() => Tune.Me.Prefs.Metronome.Copy();

        private void Edit(Action<MetronomeSettings> edit)
        {
            edit(_settings);
            // Normalized runs before Save, so the stored settings are the adjusted ones.
            _settings.Normalized();
            Save();

            // Re-anchor on a change so the new settings count from now.
            if (_running)
            {
                _origin = AudioSettings.dspTime;
                // With _lastTick reset, the next Tick plays only the current tick counted from the
                // new anchor, not a backlog.
                _lastTick = -1;
            }
            Paint();
        }

        private void SetSignature(int numerator, int denominator) =>
            Edit(s => { s.Numerator = numerator; s.Denominator = denominator; });

        private void Save()
        {
            Tune.Me.Prefs.Metronome = _settings;
            // Other listeners, such as in-play clicks, hear about the change through EmitChange.
            _settings.EmitChange();
        }

        private void Toggle()
        {
            if (_running) Stop();
            else
            {
                _running = true;
                // Anchoring at the current DSP time puts tick 0 at once, so the first click plays
                // on the next Tick call.
                _origin = AudioSettings.dspTime;
                _lastTick = -1;
                _beat = 0;
                _toggle.text = "Stop";
            }
        }

        private void Stop()
        {
            _running = false;
            _toggle.text = "Start";
            PaintDots();
        }

        private void Tap()
        {
            var now = DateTime.UtcNow;

            // A pause between taps starts a new tempo rather than averaging the outlier in.
            if (_taps.Count > 0 && (now - _taps[_taps.Count - 1]).TotalSeconds > 2)
                _taps.Clear();

            _taps.Add(now);
            // Only the last eight taps are averaged, so the tempo follows a changing pulse.
            if (_taps.Count > 8) _taps.RemoveAt(0);
            // A single tap has no interval yet.
            if (_taps.Count < 2) return;

            // Mean interval from first to last tap: taps at 0, 0.5 and 1.0 s give 1.0 / 2 = 0.5 s,
            // so 60 / 0.5 = 120 bpm; the change then goes through Edit like any other.
            var seconds = (_taps[_taps.Count - 1] - _taps[0]).TotalSeconds / (_taps.Count - 1);
            Edit(s => s.Bpm = (int)Math.Round(60 / seconds));
        }

        #endregion

        #region Rendering

        private void Paint()
        {
            // Normalizes again so the labels never show values outside what Normalized allows.
            _settings.Normalized();

            _bpm.text = $"{_settings.Bpm} bpm";
            // Volume is a fraction shown as a rounded percentage, e.g. 0.7 shows as 70%.
            _volume.text = $"{(int)Math.Round(_settings.Volume * 100)}%  {(_settings.Enabled ? "on in play" : "off in play")}";
            _trainer.text = $"{(_settings.TrainerEnabled ? "Trainer on" : "Trainer off")} +{_settings.TrainerStep} / {_settings.TrainerBars}";
            _toggle.text = _running ? "Stop" : "Start";

            PaintDots();
        }

        /// <summary>
        /// One dot per beat in the bar, so 3/4 draws three and 6/8 draws six.
        /// </summary>
        private void PaintDots()
        {
            // The row is rebuilt from scratch on each paint, so a signature change adds or removes
            // dots.
            _dots.Clear();
            var pattern = MetronomePattern.Build(_settings);

            for (var beat = 0; beat < _settings.Numerator; beat++)
            {
                // The beat's own tick, not its subdivisions.
                var accent = 0;
                // If several quarter steps share a beat number, the last one's accent wins; a beat
                // with no quarter step stays unaccented.
                foreach (var step in pattern)
                    if (step.Beat == beat + 1 && step.Subdivision == 0) accent = step.Accent;

                var dot = new VisualElement();
                dot.style.width = 14;
                dot.style.height = 14;
                dot.style.marginLeft = 4;
                dot.style.marginRight = 4;
                // A radius of half the 14-pixel size makes each dot a circle.
                dot.style.borderTopLeftRadius = 
                    dot.style.borderTopRightRadius =
                    dot.style.borderBottomLeftRadius =
                    dot.style.borderBottomRightRadius = 7;

                // Only the current beat is lit, and only while running; otherwise accented beats
                // and plain beats get different colors.
                var lit = _running && beat == _beat;
                dot.style.backgroundColor = lit
                    ? new Color(0.95f, 0.75f, 0.2f)
                    : accent > 0 ? new Color(0.75f, 0.55f, 0.2f) : new Color(0.45f, 0.45f, 0.45f);

                _dots.Add(dot);
            }
        }

        private Button Button(string name, string text, Action click)
        {
            var button = new Button { name = name, text = text };
            SizeButton(button);
            AddButtonCallback(button, click);
            return button;
        }

        private readonly List<Button> _buttons = new List<Button>();
        /// <summary>
        /// -1 never matches a computed minimum, so the first call always applies one.
        /// </summary>
        private float _appliedMinimum = -1;
        internal const float MinimumRenderedHeight = 36;

        private void SizeButton(Button button)
        {
            _buttons.Add(button);
            button.style.flexShrink = 0;
            button.style.marginLeft = 4;
            button.style.marginRight = 4;
        }

        private void ApplyMinimumHeight()
        {
            var visualTree = Root.panel?.visualTree;
            if (visualTree is null || visualTree.layout.height <= 0 || UnityEngine.Screen.height <= 0) return;

            // Converts a 36-pixel screen height into panel units, e.g. a panel 1080 tall on a
            // 2160-pixel screen gives ceil(36 * 1080 / 2160) = 18.
            var minimum = (float)Math.Ceiling(
                MinimumRenderedHeight * visualTree.layout.height / UnityEngine.Screen.height);
            // Skips restyling when the value is unchanged, because geometry events fire often.
            if (Math.Abs(minimum - _appliedMinimum) < 0.01f) return;
            _appliedMinimum = minimum;

            // Covers every button registered through SizeButton, including the toggle.
            foreach (var button in _buttons)
                button.style.minHeight = minimum;
        }

        private static VisualElement Row(params VisualElement[] children)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;
            // Rows wrap rather than shrink, so buttons keep their size on narrow screens.
            row.style.flexWrap = Wrap.Wrap;
            row.style.flexShrink = 0;
            row.style.width = new Length(100, LengthUnit.Percent);
            row.style.marginBottom = 8;
            foreach (var child in children) row.Add(child);
            return row;
        }

        private void SubscribeToMinimumHeight(IPanel panel)
        {
            if (panel is null) return;
            panel.visualTree.RegisterCallback<GeometryChangedEvent>(_ => ApplyMinimumHeight());
        }

        #endregion
    }
}
