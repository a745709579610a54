using Veldetro.Core.Sounds.Notes;

namespace Veldetro.Core.Recording;

/// <summary>A key pressed on an input device: its MIDI note, velocity and when (seconds on the recording's clock).</summary>
public class PlayedNote
{
    public int Midi { get; set; }
    public int Velocity { get; set; }
    public double Time { get; set; }

    public NotePitch Pitch => NotePitch.FromMidi(Midi);

    public override string ToString() => $"{Pitch}@{Time:0.000}";
}
