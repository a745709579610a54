/*
 * Subscribes to an input device's note events in the constructor and queues each press or release,
 * and a consumer drains them in arrival order through TryTakeNote. A ConcurrentQueue lets the
 * event side and the taker run on different threads. Dispose unsubscribes, and notes stop queuing
 * from then on.
 */
using System;
using System.Collections.Concurrent;
using IZ.Core.Contexts;
using Veldetro.Core.Recording;

namespace Veldetro.Midi.Recording
{
    /// <summary>Records an input device's keys, in order, for the grader to take.</summary>
    public sealed class MidiDeviceRecording : INoteRecording, IDisposable
    {
        private readonly IRecordingInputDevice _device;
        private readonly ConcurrentQueue<(PlayedNote Note, bool Pressed)> _notes = new();

        public MidiDeviceRecording(IZContext context, IRecordingInputDevice device)
        {
            _device = device;
            device.NoteReceived += OnNote;
            context.Log.Information("[RECORD] recording {device}", device.DeviceName);
        }

        public string DeviceName => _device.DeviceName;

        public bool TryTakeNote(out PlayedNote note, out bool pressed)
        {
            // On an empty queue, next is the default tuple, so note and pressed come back as
            // defaults along with false.
            var taken = _notes.TryDequeue(out var next);
            (note, pressed) = next;
            return taken;
        }

        private void OnNote(PlayedNote note, bool pressed) => _notes.Enqueue((note, pressed));

        public void Dispose() => _device.NoteReceived -= OnNote;
    }
}
