using System.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Users;

namespace Veldetro.Core.Grading.Training;

/// <summary>A musician's practice on one instrument: the practice session on the server and the levels passed.</summary>
public class UserTrainingState {
	public UserTrainingState(IZContext context, PracticeSession practice) {
		Context = context;
		Practice = practice;
	}

	public IZContext Context { get; }
	public PracticeSession Practice { get; }
	public InstrumentType InstrumentType => Practice.InstrumentType;

	/// <summary>Begins graded attempts at a part.</summary>
	public async Task<UserScoreSession> BeginScore(ScorePart part, GradingOptions options) =>
		await Context.BeginRequest<GradeMutations>().GradePrepare(new GradePrepareArgs {
			Context = Context, PracticeSessionId = Practice.Id, ScoreId = part.Score.Id, ScorePartId = part.Id, Skill = options.Skill,
		}).Execute();
}
