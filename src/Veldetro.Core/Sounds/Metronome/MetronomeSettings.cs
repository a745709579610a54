using System;
using Veldetro.Core.Songs.Scores.Changes;

namespace Veldetro.Core.Sounds.Metronome;

/// <summary>A musician's metronome: tempo, time signature, subdivision, accents, count-in, volume, whether it
/// sounds in play, and the speed trainer (raise the tempo by a step every so many bars).</summary>
public class MetronomeSettings {
	public const int MinBpm = 20;
	public const int MaxBpm = 300;

	/// <summary>Raised by <see cref="EmitChange"/> when a musician changed their settings.</summary>
	public static event Action<MetronomeSettings>? Changed;

	/// <summary>Beats (of the denominator's note) per minute.</summary>
	public int Bpm { get; set; } = 100;
	public int Numerator { get; set; } = 4;
	public int Denominator { get; set; } = 4;
	public MetronomeSubdivision Subdivision { get; set; }
	public MetronomeAccentPattern AccentPattern { get; set; }
	public int CountInBars { get; set; } = 1;

	/// <summary>0 to 1.</summary>
	public double Volume { get; set; } = 0.8;

	/// <summary>Whether it ticks while a song is played.</summary>
	public bool Enabled { get; set; } = true;

	public bool TrainerEnabled { get; set; }
	public int TrainerStep { get; set; } = 2;
	public int TrainerBars { get; set; } = 4;

	/// <summary>Brings every value into its range; returns the same settings.</summary>
	public MetronomeSettings Normalized() {
		Bpm = Math.Clamp(Bpm, MinBpm, MaxBpm);
		Numerator = Math.Clamp(Numerator, 1, 16);
		if (Denominator is not (2 or 4 or 8 or 16)) Denominator = 4;
		if (!Enum.IsDefined(Subdivision)) Subdivision = MetronomeSubdivision.None;
		if (!Enum.IsDefined(AccentPattern)) AccentPattern = MetronomeAccentPattern.Auto;
		CountInBars = Math.Clamp(CountInBars, 0, 4);
		Volume = Math.Round(Math.Clamp(Volume, 0, 1), 2);
		TrainerStep = Math.Clamp(TrainerStep, 1, 20);
		TrainerBars = Math.Clamp(TrainerBars, 1, 16);
		return this;
	}

	public MetronomeSettings Copy() => (MetronomeSettings)MemberwiseClone();

	/// <summary>These settings at a score's tempo and time signature.</summary>
	public MetronomeSettings ForScore(ScoreTempo tempo) {
		var settings = Copy();
		settings.Bpm = (int)Math.Round(tempo.Bpm);
		settings.Numerator = tempo.Numerator;
		settings.Denominator = tempo.Denominator;
		return settings.Normalized();
	}

	public void EmitChange() => Changed?.Invoke(this);
}
