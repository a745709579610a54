using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Exercises;

/// <summary>A round of an exercise as prepared: its seed, stage, tempo and the notes it asks (by id).</summary>
public class ExercisePreparation {
	public int Seed { get; set; }
	public string StageId { get; set; } = "";
	public int TempoBpm { get; set; }
	public List<int> TargetIds { get; set; } = new();

	/// <summary>The seed a launch link names (?seed=N), or null.</summary>
	public static int? ParseSeed(string? query) =>
		int.TryParse(HttpUtility.ParseQueryString(query ?? "")["seed"], out var seed) && seed > 0 ? seed : null;
}

public static class ExerciseFinish {
	public const int EarTrainingTargets = 13;

	/// <summary>Prepares a round from a seed: ear training asks a worked example and twelve notes of the part, drawn by the
	/// seed; rhythm training taps the part's notes at the stage's tempo ("stage|bpm").</summary>
	public static ExercisePreparation BuildPreparation(ScorePart part, ExerciseKind kind, int seed, string stageId, SkillLevel level) {
		var notes = part.Notes.Where(n => n.Pitch != null && !n.Flags.HasFlag(NoteFlag.Rest)).Count();
		var random = new Random(seed);
		var stage = stageId.Split('|');
		return new ExercisePreparation {
			Seed = seed, StageId = stage[0],
			TempoBpm = stage.Length > 1 && int.TryParse(stage[1], out var bpm) ? bpm : (int)Math.Round(part.GetTempo(0).Bpm),
			TargetIds = kind == ExerciseKind.EarTraining
				? Enumerable.Range(0, EarTrainingTargets).Select(_ => random.Next(notes)).ToList()
				: Enumerable.Range(0, notes).ToList(),
		};
	}
}

/// <summary>A round's answers as sent to the server: each asked note's id and whether it was right at once (ear
/// training), or each onset's timing error in seconds (rhythm training; null: missed).</summary>
public class ExerciseResponse {
	public string ClientAttemptId { get; set; } = "";
	public List<(int TargetId, bool FirstCorrect)> Answers { get; set; } = new();
	public List<double?> TimingErrors { get; set; } = new();

	/// <summary>Right (ear) or on time (rhythm, within 0.1 s), from 0 to 1.</summary>
	public double Score => Answers.Count > 0 ? Answers.Count(a => a.FirstCorrect) / (double)Answers.Count
		: TimingErrors.Count > 0 ? TimingErrors.Count(e => e is { } error && Math.Abs(error) <= 0.1) / (double)TimingErrors.Count : 0;
}
