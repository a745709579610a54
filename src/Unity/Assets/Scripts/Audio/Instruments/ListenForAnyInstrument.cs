/*
 * Subscribes a handler to each connected MIDI device and selects the device whose key is pressed
 * first and then released. Callers poll SelectedDevice and HasFinishedPressing, and Stop or
 * Dispose removes the handlers.
 */
using System;
using System.Collections.Generic;
using Lib;
using Veldetro.Core.Recording;

namespace Audio.Instruments
{
    /// <summary>Waits for a key played on any plugged-in instrument: the first one pressed and released is selected.</summary>
    public sealed class ListenForAnyInstrument : IDisposable
    {
        private readonly TuneUnity _tune;
        private readonly List<(InstrumentDevice Device, Action<PlayedNote, bool> Handler)> _listening = new();
        private InstrumentDevice _pressed;

        public ListenForAnyInstrument(TuneUnity tune)
        {
            _tune = tune;
        }

        public InstrumentDevice SelectedDevice { get; private set; }

        public bool HasFinishedPressing { get; private set; }

        public void SelectDevice()
        {
            // Clearing earlier handlers first means a repeated SelectDevice never subscribes a
            // device twice.
            Stop();
            SelectedDevice = null;
            _pressed = null;
            HasFinishedPressing = false;
            foreach (var device in _tune.AudioVideo.Instruments.ConnectedMidiDevices)
            {
                // Each handler closes over its own device, so OnNote knows which instrument
                // played.
                Action<PlayedNote, bool> handler = (_, pressed) => OnNote(device, pressed);
                device.MidiInputDevice.NoteReceived += handler;
                _listening.Add((device, handler));
            }
        }

        private void OnNote(InstrumentDevice device, bool pressed)
        {
            // Only the first press counts. A release selects only if it comes from that same
            // device, and once a device is selected, later notes change nothing.
            if (pressed) _pressed ??= device;
            else if (_pressed == device && !HasFinishedPressing)
            {
                SelectedDevice = device;
                HasFinishedPressing = true;
            }
        }

        public void Stop()
        {
            foreach (var (device, handler) in _listening) device.MidiInputDevice.NoteReceived -= handler;
            _listening.Clear();
        }

        public void Dispose() => Stop();
    }
}
