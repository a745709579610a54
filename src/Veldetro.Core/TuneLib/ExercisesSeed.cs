/*
 * Builds the shipped exercise songs in code, one song per field. Each song's scores come from
 * Melody, which lays MIDI notes and quarter lengths out as ticks on one staff. Melody opens a
 * measure when a note starts on a four-quarter boundary.
 */
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Seeds.Stubs;
using Veldetro.Core.Sounds.Notes;

namespace Veldetro.Core.TuneLib;

/// <summary>The songs of one kind of exercise.</summary>
public record ExerciseSongs(List<SongStub> Songs);

/// <summary>The exercise songs the app ships, written here: ear training (a C major scale), rhythm training (a score
/// per stage on one key), sight reading, and a five-finger piece to play along.</summary>
public static class ExercisesSeed {
  public static readonly ExerciseSongs EarTraining = new(new() {
    Song("ear-training", "Ear training", "Hear the degrees of the scale", ExerciseKind.EarTraining,
      Melody("ear-tonic-triad", "C major scale", (60, 1), (62, 1), (64, 1), (65, 1), (67, 1), (69, 1), (71, 1), (72, 1))),
  });

  /// <summary>
  /// The eighths melody sums to 8 quarters, so its sixth note, starting at quarter 4, opens measure
  /// 2.
  /// </summary>
  public static readonly ExerciseSongs RhythmTraining = new(new() {
    Song("rhythm-training", "Rhythm training", "Tap what you hear", ExerciseKind.RhythmTraining,
      Melody("rhythm-quarter-pulses", "Quarter notes", Enumerable.Repeat((60, 1.0), 8).ToArray()),
      Melody("rhythm-eighths", "Eighth notes", (60, 1), (60, 0.5), (60, 0.5), (60, 1), (60, 1), (60, 0.5), (60, 0.5), (60, 0.5), (60, 0.5), (60, 2))),
  });

  public static readonly ExerciseSongs SightReading = new(new() {
    Song("sight-reading", "Sight reading", "Name the notes", ExerciseKind.SightReading,
      Melody("sight-reading-c-position", "Notes around middle C", (60, 1), (64, 1), (62, 1), (67, 1), (65, 1), (60, 1), (71, 1), (69, 1))),
  });

  public static readonly ExerciseSongs PlayAlong = new(new() {
    Song("five-fingers", "Five fingers", "Play along in C position", ExerciseKind.PlayAlong,
      Melody("five-fingers-up", "Up and down", (60, 1), (62, 1), (64, 1), (65, 1), (67, 2), (65, 1), (64, 1), (62, 1), (60, 2))),
  });

  /// <summary>
  /// Static fields initialise in textual order, so this must stay below the four fields or it would
  /// hold nulls.
  /// </summary>
  public static IReadOnlyList<ExerciseSongs> All { get; } = new[] { EarTraining, RhythmTraining, SightReading, PlayAlong };

  /// <summary>
  /// Each score becomes a ScoreStub of its Linked() form, in argument order.
  /// </summary>
  private static SongStub Song(string id, string title, string subtitle, ExerciseKind kind, params Score[] scores) =>
    new() { Id = id, Title = title, Subtitle = subtitle, ExerciseKind = kind, Scores = scores.Select(s => new ScoreStub(s.Linked())).ToList() };

  /// <summary>A one-staff piano score of MIDI notes and their lengths in quarters, at 90 bpm in 4/4.</summary>
  private static Score Melody(string id, string title, params (int Midi, double Quarters)[] notes) {
    var staff = new ScoreStaff();
    long beat = 0;
    foreach (var (midi, quarters) in notes) {
      // A note crossing a barline keeps later notes in its measure until one starts on a boundary.
      // For example, lengths 3, 2 and 3 start notes at 0, 3 and 5, all in measure 1. The first
      // note is at 0, so a measure exists before Measures[^1] is used.
      if (beat % (4 * MusicXmlReader.Divisions) == 0) staff.Measures.Add(new ScoreMeasure { Number = staff.Measures.Count + 1, BeatNumber = beat });
      // Ticks are quarters times Divisions, truncated to a whole tick.
      var note = new Note { Pitch = NotePitch.FromMidi(midi), BeatNumber = beat, Duration = (long)(quarters * MusicXmlReader.Divisions), MarkVoice = 1 };
      staff.Measures[^1].Marks.Add(new ScoreMark { BeatNumber = beat, Voice = 1, Notes = { note } });
      beat += note.Duration;
    }
    return new Score { Id = id, Title = title, Parts = { new ScorePart { Id = "piano", Name = "Piano", Staves = { staff }, Tempos = new() { new() { Bpm = 90 } } } } };
  }
}
