/*
 * Defines a sound as a pitch with an optional volume, and an abstract modulator that returns the
 * sound at time ts and exposes an abstract Td value.
 */
using IZ.Core.Data;
using Veldetro.Core.Time;
using Veldetro.Core.Sounds.Notes;

namespace Veldetro.Core.Sounds;

public class Sound {
	public NotePitch Pitch { get; set; }
	public decimal? Volume { get; set; }
}
public abstract class SoundModulator : ModelId, IMicroTimeDuration {
	public abstract decimal Td { get; }

	public abstract Sound SoundAtTime(Sound sound, float ts);

	protected SoundModulator() : base(null, null) { }
}
