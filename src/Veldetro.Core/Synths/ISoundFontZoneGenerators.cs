namespace Veldetro.Core.Synths;

/// <summary>The SF2 generators a zone exposes as its own fields (see <see cref="SoundFontZoneGenerator"/>);
/// null when the zone does not set them.</summary>
public interface ISoundFontZoneGenerators {
  /// <summary>Generator 17: left/right position, -500 (left) to 500 (right), in 0.1%.</summary>
  short? Pan { get; set; }

  /// <summary>Generator 57: a note in a nonzero class cuts off the sounding notes of the same class.</summary>
  short? ExclusiveClass { get; set; }
}
