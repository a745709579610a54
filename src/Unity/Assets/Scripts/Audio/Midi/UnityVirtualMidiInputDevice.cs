using Lib;
using Veldetro.Midi.Recording;

namespace Audio.Midi
{
    /// <summary>The app's on-screen keyboard as the input device: made, it becomes the one the keyboard's taps play.</summary>
    public class UnityVirtualMidiInputDevice : VirtualMidiInputDevice
    {
        public UnityVirtualMidiInputDevice(TuneUnity tune)
        {
            tune.AudioVideo.Instruments.Keyboard.MidiInputDevice = this;
        }
    }
}
