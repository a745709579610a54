using System.Collections.Generic;
using Audio.Midi;
using IZ.Core.Contexts;
using Veldetro.Midi.Recording;

namespace Audio.Instruments
{
    /// <summary>The instruments: the on-screen keyboard, the MIDI keyboards plugged in, and the one played.</summary>
    public class TuneInstruments
    {
        private readonly IZContext _context;

        public TuneInstruments(IZContext context)
        {
            _context = context;
            Keyboard = new InstrumentDevice(context, null, usesSynth: true);
        }

        /// <summary>The on-screen keyboard (its input is the last <see cref="UnityVirtualMidiInputDevice"/> made).</summary>
        public InstrumentDevice Keyboard { get; }

        public List<InstrumentDevice> ConnectedMidiDevices { get; } = new();

        public InstrumentDevice CurrentInstrument { get; set; }

        /// <summary>A MIDI keyboard was plugged in.</summary>
        public InstrumentDevice Connect(IRecordingInputDevice input)
        {
            var device = new InstrumentDevice(_context, input, usesSynth: false);
            ConnectedMidiDevices.Add(device);
            _context.Log.Information("[MIDI] connected {device}", input.DeviceName);
            return device;
        }
    }
}
