using System;
using Veldetro.Core.Recording;
using Veldetro.Core.Songs;

namespace Veldetro.Midi.Recording
{
    /// <summary>An on-screen keyboard as an input device: the app presses and releases its keys.</summary>
    public abstract class VirtualMidiInputDevice : IRecordingInputDevice
    {
        public virtual string DeviceName => "On-screen piano";

        public InstrumentCategory InstrumentCategory => InstrumentCategory.Piano;

        public event Action<PlayedNote, bool> NoteReceived;

        public void Press(int midi, int velocity) => NoteReceived?.Invoke(new PlayedNote { Midi = midi, Velocity = velocity }, true);

        public void Release(int midi) => NoteReceived?.Invoke(new PlayedNote { Midi = midi }, false);
    }
}
