/*
 * Waits for the student to choose an input. The wait ends when a key is pressed on a connected
 * MIDI instrument, when the virtual keyboard's next prompt is passed, when the student asks to
 * just listen, or when the view is hidden. SelectInstrument then returns the chosen device's MIDI
 * input (and makes that device the current instrument), a new virtual MIDI input, or null.
 * RenderData switches between the prompt and the missing-instrument panel according to how many
 * MIDI devices are connected.
 */
using System.Collections.Generic;
using Audio.Instruments;
using Audio.Midi;
using Audio.Midi.VirtualKeyboard;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Lib.UI;
using Veldetro.Midi.Recording;
using UnityEngine.UIElements;

namespace Pages.Play.Prompts
{
    public class SelectInstrumentController : TuneUiController
    {
        /// <summary>
        /// Set by OnBecameHidden and reset at the start of each SelectInstrument; read after the
        /// wait ends.
        /// </summary>
        bool _canceled;

        readonly VisualElement _prompt;
        readonly VisualElement _missing;
        readonly VisualElement _virtual;
        readonly Button _virtualBtn;
        readonly ListenForAnyInstrument _instrumentListener;

        /// <summary>
        /// Replaced with the connected MIDI devices on every RenderData.
        /// </summary>
        List<InstrumentDevice>? _validInstruments = new List<InstrumentDevice>();

        /// <summary>
        /// Student asked to just listen instead of playing. Distinct from
        /// cancel or a chosen instrument.
        /// </summary>
        public bool JustListenRequested { get; private set; }

        public SelectInstrumentController(IZContext context, VisualElement root) : base(context, root)
        {
            _prompt = this.Q<VisualElement>("prompt");
            _missing = this.Q<VisualElement>("missing");
            _virtual = this.Q<VisualElement>("virtual");
            _virtualBtn = this.Q<Button>("virtualBtn");
            _instrumentListener = new ListenForAnyInstrument(Tune);

            AddButtonCallback(this.Q<Button>("missingBtn"), OnClickedMissing);
            AddButtonCallback(this.Q<Button>("listenBtn"), () => JustListenRequested = true);
        }

        /// <summary>
        /// Contact is the escape from a missing instrument.
        /// </summary>
        private void OnClickedMissing()
        {
            Tune.AppFlow.Contact();
        }

        public override void RenderData()
        {
            base.RenderData();
            _validInstruments = Tune.AudioVideo.Instruments.ConnectedMidiDevices;
            _prompt.SetDisplayVisible(_validInstruments.Count > 0);
            _missing.SetDisplayVisible(_validInstruments.Count <= 0);
        }

        protected override void OnBecameHidden()
        {
            base.OnBecameHidden();
            // Hiding ends a pending SelectInstrument: the flag breaks the wait and the listener
            // stops.
            _canceled = true;
            _instrumentListener.Stop();
        }

        public async UniTask<IRecordingInputDevice?> SelectInstrument(bool allowVirtual = true)
        {
            RenderData();
            // The flags are reset after rendering so that a cancel or listen request from an
            // earlier call doesn't end this wait at once.
            _canceled = false;
            JustListenRequested = false;
            _instrumentListener.SelectDevice();
            _virtual.SetDisplayVisible(allowVirtual);
            if (allowVirtual)
                Tune.AppFlow.VirtualKeyboard.ShowNextPrompt().Forget();
            try
            {
                await UniTask.WaitUntil(() =>
                    _instrumentListener.HasFinishedPressing
                    || _canceled
                    || JustListenRequested
                    || (allowVirtual && Tune.AppFlow.VirtualKeyboard.NextPromptPassed));
            }
            finally
            {
                // Runs even if the wait throws, so the virtual keyboard is closed and the listener
                // stopped on every exit path.
                Tune.AppFlow.VirtualKeyboard.Close();
                _instrumentListener.Stop();
            }

            // The checks run in priority order: cancel, then just-listen, then a pressed device,
            // then the virtual keyboard. Only the last two return an input.
            if (_canceled)
            {
                return null;
            }

            if (JustListenRequested)
            {
                return null;
            }

            if (_instrumentListener.SelectedDevice != null)
            {
                Tune.AudioVideo.Instruments.CurrentInstrument = _instrumentListener.SelectedDevice;
                return _instrumentListener.SelectedDevice.MidiInputDevice;
            }

            // With the virtual keyboard disallowed, the only way to get here without a device is
            // returned as null.
            if (!allowVirtual)
                return null;
            return new UnityVirtualMidiInputDevice(Tune);
        }

        public override void Dispose()
        {
            _instrumentListener.Dispose();
            base.Dispose();
        }
    }

}
