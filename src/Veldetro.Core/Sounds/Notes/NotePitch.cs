using System;

namespace Veldetro.Core.Sounds.Notes;

/// <summary>The pitch of a sounded note: a letter step, its alteration (sharps positive) and its octave (C4 is middle C).</summary>
public class NotePitch {
	private const string Steps = "CDEFGAB";
	private static readonly int[] StepSemitones = { 0, 2, 4, 5, 7, 9, 11 };

	public char Step { get; set; } = 'C';
	public int Alter { get; set; }
	public int Octave { get; set; } = 4;

	/// <summary>The MIDI note number (middle C is 60).</summary>
	public int Midi => (Octave + 1) * 12 + StepSemitones[Steps.IndexOf(Step)] + Alter;

	/// <summary>The pitch of a MIDI note, spelled with sharps (or flats when <paramref name="flats"/>).</summary>
	public static NotePitch FromMidi(int midi, bool flats = false) {
		int octave = midi / 12 - 1, semitone = midi % 12;
		int step = Array.IndexOf(StepSemitones, semitone);
		if (step >= 0) return new NotePitch { Step = Steps[step], Octave = octave };
		return flats
			? new NotePitch { Step = Steps[Array.IndexOf(StepSemitones, semitone + 1)], Alter = -1, Octave = octave }
			: new NotePitch { Step = Steps[Array.IndexOf(StepSemitones, semitone - 1)], Alter = 1, Octave = octave };
	}

	/// <summary>Reads "C4", "F#3", "Bb2".</summary>
	public static NotePitch Parse(string text) {
		if (string.IsNullOrEmpty(text) || Steps.IndexOf(char.ToUpperInvariant(text[0])) < 0)
			throw new FormatException("Not a pitch: " + text);
		int at = 1, alter = 0;
		for (; at < text.Length && text[at] is '#' or 'b'; at++) alter += text[at] == '#' ? 1 : -1;
		if (!int.TryParse(text[at..], out int octave)) throw new FormatException("Not a pitch: " + text);
		return new NotePitch { Step = char.ToUpperInvariant(text[0]), Alter = alter, Octave = octave };
	}

	public override string ToString() => Step + (Alter > 0 ? new string('#', Alter) : new string('b', -Alter)) + Octave;
}
