// Stand-in for a MIDI keyboard plugged into the device: the host (a test, the player) presses and releases its keys.
using System;
using Veldetro.Core.Recording;
using Veldetro.Core.Songs;
using Veldetro.Midi.Recording;

namespace Audio.Midi
{
    public class StandInMidiInput : IRecordingInputDevice
    {
        public StandInMidiInput(string name)
        {
            DeviceName = name;
        }

        public string DeviceName { get; }

        public InstrumentCategory InstrumentCategory => InstrumentCategory.Piano;

        public event Action<PlayedNote, bool> NoteReceived;

        public void Press(int midi, int velocity = 80) => NoteReceived?.Invoke(new PlayedNote { Midi = midi, Velocity = velocity }, true);

        public void Release(int midi) => NoteReceived?.Invoke(new PlayedNote { Midi = midi }, false);
    }
}
