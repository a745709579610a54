using Lib.Behaviours;

namespace Audio.Midi.VirtualKeyboard
{
    /// <summary>The document the on-screen piano is drawn in.</summary>
    public class VirtualKeyboardUI : TuneUiBehaviour
    {
        private VirtualKeyboardController _keyboard;

        public VirtualKeyboardController Keyboard => _keyboard ??= new VirtualKeyboardController(Context, Root);
    }
}
