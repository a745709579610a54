using IZ.Core.Contexts;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Engraving;

/// <summary>The engraving's scale: pixels per beat, and the room for each staff and each semitone.</summary>
public class EngravingOptions {
	public float PixelsPerBeat { get; set; } = 80f;
	public float StaffHeight { get; set; } = 160f;
	public float PixelsPerSemitone { get; set; } = 3f;
	public InstrumentType Instrument { get; set; }

	/// <summary>The scale play engraves at.</summary>
	public static EngravingOptions ForPlay(IZContext context, InstrumentType instrument) => new() { Instrument = instrument };
}
