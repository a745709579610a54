using System;
using System.Collections.Generic;
using System.Linq;
using Audio.Midi;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Synths;
using Veldetro.Core.Users.Instruments;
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

        /// <summary>Each plugged keyboard that is one of the musician's sounds through the synthesizer set on it, or through
        /// none when it has none.</summary>
        public async UniTask PlayUserSynths(IEnumerable<UserInstrument> keyboards)
        {
            foreach (var keyboard in keyboards)
            foreach (var device in ConnectedMidiDevices.Where(d => d.Name == keyboard.DisplayName))
                await device.ChangeSynth(keyboard.SynthId == null ? null : _context.Data.Find<InstrumentSynthesizer>(keyboard.SynthId));
        }

        /// <summary>A MIDI keyboard was plugged in (after it is in <see cref="ConnectedMidiDevices"/>).</summary>
        public event Action Connected;

        /// <summary>A MIDI keyboard was plugged in.</summary>
        public InstrumentDevice Connect(IRecordingInputDevice input)
        {
            var device = new InstrumentDevice(_context, input, usesSynth: false);
            ConnectedMidiDevices.Add(device);
            Connected?.Invoke();
            _context.Log.Information("[MIDI] connected {device}", input.DeviceName);
            return device;
        }
    }
}
