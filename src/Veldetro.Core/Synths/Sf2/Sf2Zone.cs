/*
 * Holds one key and velocity region of a SoundFont preset: its 16-bit samples, tuning, envelope
 * and loop settings, plus extra raw generators. Sf2Writer validates these values and turns each
 * zone into its own instrument and sample header.
 */
using System.Collections.Generic;

namespace Veldetro.Core.Synths.Sf2;

/// <summary>Application-independent SF2 zone data.</summary>
public sealed class Sf2Zone {
	public byte KeyLow { get; set; }
	/// <summary>
	/// With KeyLow and VelocityLow at 0, these defaults cover the whole 0 to 127 MIDI range.
	/// </summary>
	public byte KeyHigh { get; set; } = 127;
	public byte VelocityLow { get; set; }
	public byte VelocityHigh { get; set; } = 127;
	public int RootKey { get; set; } = 60;
	public int CoarseTune { get; set; }
	public int FineTune { get; set; }
	public int PitchCorrection { get; set; }
	public int LoopMode { get; set; }
	public int Attenuation { get; set; }
	public int Delay { get; set; } = -12000;
	public int Attack { get; set; } = -12000;
	public int Hold { get; set; } = -12000;
	public int Decay { get; set; } = -12000;
	public int Sustain { get; set; }
	public int Release { get; set; } = -12000;
	public uint SampleStart { get; set; }
	public uint SampleEnd { get; set; }
	/// <summary>
	/// When LoopMode is 1 or 3, the writer checks the loop points against SampleStart and the
	/// sample length and shifts them by SampleStart.
	/// </summary>
	public uint LoopStart { get; set; }
	public uint LoopEnd { get; set; }
	public uint SampleRate { get; set; } = 44100;
	public string SampleName { get; set; } = "Sample";
	public ushort SampleLink { get; set; }
	public ushort SampleType { get; set; } = 1;
	public short[] Samples { get; set; }
	/// <summary>
	/// Entries for ids the writer sets itself, such as the ranges, tuning and envelope, are
	/// replaced by the properties above.
	/// </summary>
	public Dictionary<ushort, short> Generators { get; set; } = new();
}
