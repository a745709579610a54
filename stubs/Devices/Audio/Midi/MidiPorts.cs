// Stand-in for the device's MIDI output ports (a virtual port, and those the host names): choosing one and resetting
// the output (all notes off) are recorded and logged.
using System.Collections.Generic;
using Serilog;

namespace Audio.Midi
{
    public class MidiPorts
    {
        public MidiPorts(ILogger log)
        {
            Output = new MidiOutputPorts(log);
        }

        public MidiOutputPorts Output { get; }

        /// <summary>How many times the output was reset.</summary>
        public int Resets { get; private set; }

        /// <summary>Sends all-notes-off on the chosen output.</summary>
        public void ResetOutput()
        {
            Resets++;
            Output.Log.Debug("[MIDI] reset output {port}", Output.Selected ?? "(none)");
        }
    }

    public class MidiOutputPorts
    {
        internal readonly ILogger Log;

        internal MidiOutputPorts(ILogger log)
        {
            Log = log;
        }

        /// <summary>The ports the device has: a virtual port, and those the host adds.</summary>
        public List<string> Available { get; } = new() { "Virtual MIDI out" };

        public string Selected { get; private set; }

        /// <summary>Chooses a port by name; false when the device has none of that name.</summary>
        public bool Select(string name)
        {
            if (!Available.Contains(name)) return false;
            Selected = name;
            Log.Information("[MIDI] output {port}", name);
            return true;
        }
    }
}
