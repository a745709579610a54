/*
 * Holds an ordered list of part trainers and hands them out one after another. Parts come from a
 * playable id or from lesson challenges, each fetched as a score from the server and narrowed to
 * one part, or from a part already loaded. GetNextScoreTrainer walks the list by position, and
 * after EndSessionNow it returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;
using Veldetro.Core.Lessons;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Scores.Playables;

namespace Veldetro.Core.Grading.Training;

/// <summary>What one play session trains, part after part.</summary>
public class TrainingSession {
	/// <summary>
	/// Kept in the order the parts were added, which is the order GetNextScoreTrainer returns them.
	/// </summary>
	private readonly List<IPlayableTrainer> _trainers = new();
	/// <summary>
	/// Set only by EndSessionNow and never cleared, so an ended session cannot be resumed.
	/// </summary>
	private bool _ended;

	public TrainingSession(UserTrainingState state) {
		UserState = state;
	}

	public UserTrainingState UserState { get; }

	/// <summary>Adds the part a playable id names (loaded from the server).</summary>
	public async Task<TrainingSession> AddPlayableId(PlayableIdentifier playable) {
		var score = await UserState.Context.BeginRequest<SongsQuery>().GetScore(playable.ScoreId).Execute();
		return WithScore(PartOf(score, playable.PartId));
	}

	public async Task<TrainingSession> AddLessonChallenges(params LessonChallenge[] challenges) {
		foreach (var challenge in challenges) {
			var playable = new PlayableIdentifier(challenge.PlayableId);
			var score = await UserState.Context.BeginRequest<SongsQuery>().GetScore(playable.ScoreId).Execute();
			// Each challenge gets a lesson trainer rather than WithScore's score trainer. Scores
			// are fetched one at a time, so if a fetch fails, the challenges before it stay added.
			_trainers.Add(new LessonChallengeTrainer(UserState, PartOf(score, playable.PartId), challenge));
		}
		return this;
	}

	/// <summary>Adds a part already loaded.</summary>
	public TrainingSession WithScore(ScorePart part) {
		// The trainer's id joins score and part, e.g. score "abc" with part "p1" gives "abc/p1".
		_trainers.Add(new ScorePlayableTrainer(UserState, part, part.Score.Id + "/" + part.Id));
		return this;
	}

	/// <summary>The trainer after <paramref name="previous"/> (the first without one); null at the end or once ended.</summary>
	public Task<IPlayableTrainer?> GetNextScoreTrainer(IPlayableTrainer? previous = null) =>
		Task.FromResult(_ended ? null : _trainers.ElementAtOrDefault(previous == null ? 0 : _trainers.IndexOf(previous) + 1));

	public void EndSessionNow() => _ended = true;

	/// <summary>
	/// With no part id, the score's first linked part is taken. A score without the part asked for
	/// throws KeyNotFoundException instead of returning null.
	/// </summary>
	private static ScorePart PartOf(Score score, string? partId) =>
		(partId == null ? score.Linked().Parts.FirstOrDefault() : score.Linked().Parts.FirstOrDefault(p => p.Id == partId))
		?? throw new KeyNotFoundException($"Score {score.Id} has no part {partId}");
}
