namespace Veldetro.Core.Synths.Sf2;

/// <summary>One part handed to <see cref="Sf2Composer.Compose"/>: either recorded PCM (<see cref="Pcm"/>)
/// or the zones of a source <see cref="Preset"/> read from <see cref="File"/>, limited by <see cref="Zone"/>.</summary>
public sealed class Sf2ComposerPart
{
    public SoundFontZoneInput Zone { get; set; } = new();
    public short[]? Pcm { get; set; }
    public uint SampleRate { get; set; }
    public string SampleName { get; set; } = "Sample";
    public byte OriginalPitch { get; set; } = 60;
    public sbyte PitchCorrection { get; set; }
    public Sf2Preset Preset { get; set; }
    public Sf2File File { get; set; }
}
