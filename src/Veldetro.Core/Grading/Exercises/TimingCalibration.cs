using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Grading.Exercises;

/// <summary>
/// How late (or early) the musician's taps land against what they hear: the offsets of calibration taps from the pulse.
/// Eight samples calibrate; taps are then corrected by their mean. A take credits mastery only once calibrated.
/// </summary>
public class TimingCalibration {
	public const int Samples = 8;

	public static TimingCalibration Current { get; set; } = new();

	public List<double> Offsets { get; set; } = new();
	public bool Skipped { get; set; }
	public double SampleRate { get; set; }

	public bool CreditsMastery => Offsets.Count >= Samples;

	private double Mean => Offsets.Count == 0 ? 0 : Offsets.Average();

	/// <summary>The offset of a tap from the nearest pulse (negative: early).</summary>
	public static double PulseOffset(double seconds, double pulse) {
		var offset = (seconds % pulse + pulse) % pulse;
		return offset > pulse / 2 ? offset - pulse : offset;
	}

	public void AddSample(double offset) {
		if (Offsets.Count < Samples) Offsets.Add(offset);
	}

	public double CorrectInputSeconds(double seconds) => CreditsMastery ? seconds - Mean : seconds;

	/// <summary>A new output rate changes what is heard when: the calibration starts again.</summary>
	public void NoteSampleRate(double sampleRate) {
		if (SampleRate != 0 && Math.Abs(SampleRate - sampleRate) > 0.5) Reset();
		SampleRate = sampleRate;
	}

	public void Reset() {
		Offsets.Clear();
		Skipped = false;
	}

	public void Skip() {
		Offsets.Clear();
		Skipped = true;
	}

	public string Describe() => CreditsMastery
		? $"Calibrated: your taps land {Math.Abs(Mean) * 1000:0} ms {(Mean >= 0 ? "late" : "early")}."
		: Skipped ? "Calibration skipped: takes grant no mastery." : "Not calibrated yet.";
}

public static class RhythmClock {
	/// <summary>When an input heard at <paramref name="inputSeconds"/> lands on the output clock, given the input's latency.</summary>
	public static double MapInputToOutput(double inputSeconds, double latency) => inputSeconds - latency;
}
