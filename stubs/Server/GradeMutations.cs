// Stand-in for the game's server: practice sessions and graded attempts, kept in the in-process store. A passed
// attempt raises the player's passed level on the playable, counts in their practice stats (minutes, streak, coins)
// and finishes an onboarding that waits on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using IZ.Core.Json;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Lessons;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Users;

namespace Veldetro.Core.Grading;

[ApiAuthorize]
public class GradeMutations : ZMutationBase
{
    public const double ExercisePassScore = 0.8;

    public GradeMutations(IZContext context) : base(context)
    {
    }

    /// <summary>Begins practice on an instrument, with the levels passed in earlier sessions.</summary>
    public IZResult<PracticeSession> PracticeSessionBegin(PracticeBeginArgs args) => Result<PracticeSession>(nameof(PracticeSessionBegin), async _ =>
    {
        string userId = ZContexts.CheckCurrentUserId(Context, null);
        var practice = new PracticeSession
        {
            Id = Guid.NewGuid().ToString("N"), UserId = userId, InstrumentType = args.InstrumentType, IsReview = args.IsReview,
            StartedAt = DateTime.UtcNow, Context = Context,
        };
        foreach (var passed in Context.Data.Rows<UserScoreSession>().Where(s => s.UserId == userId && s.Passed)
                     .GroupBy(s => s.ScoreId + "/" + s.ScorePartId))
            practice.PassedLevels[passed.Key] = passed.Max(s => s.Skill);
        await Context.Data.AddAsync(practice);
        await Context.Data.SaveAsync();
        return practice;
    });

    /// <summary>Ends a listening session with the seconds heard.</summary>
    public IZResult<PracticeSession> PracticeSessionFinish(string practiceSessionId, double listenedSeconds) => Result<PracticeSession>(nameof(PracticeSessionFinish), async _ =>
    {
        var practice = Own<PracticeSession>(practiceSessionId, p => p.UserId);
        practice.ListenedSeconds = listenedSeconds;
        await Context.Data.SaveAsync();
        return practice;
    });

    public IZResult<UserScoreSession> GradePrepare(GradePrepareArgs args) => Result<UserScoreSession>(nameof(GradePrepare), async _ =>
    {
        var practice = Own<PracticeSession>(args.PracticeSessionId, p => p.UserId);
        var session = new UserScoreSession
        {
            Id = Guid.NewGuid().ToString("N"), UserId = practice.UserId, PracticeSessionId = practice.Id, ScoreId = args.ScoreId,
            ScorePartId = args.ScorePartId, Skill = args.Skill, StartedAt = DateTime.UtcNow, Context = Context,
        };
        if (args.ExerciseKind != ExerciseKind.None && Context.Data.Find<Score>(args.ScoreId)?.Linked().Parts.FirstOrDefault(p => p.Id == args.ScorePartId) is { } part)
            session.ExercisePreparation = ExerciseFinish.BuildPreparation(part, args.ExerciseKind, args.ExerciseSeed, args.StageId ?? "", args.Skill);
        await Context.Data.AddAsync(session);
        await Context.Data.SaveAsync();
        return session;
    });

    public IZResult<GradingResult> GradeFinish(GradeFinishArgs args) => Result<GradingResult>(nameof(GradeFinish), async _ =>
    {
        var session = Own<UserScoreSession>(args.ScoreSessionId, s => s.UserId);
        session.Attempts++;
        session.LastGrade = args.Grade;
        if (args.ExerciseResponse != null) args.Passed = args.ExerciseResponse.Score >= ExercisePassScore;
        if (args.Passed && (!session.Passed || args.Skill > session.Skill)) session.Skill = args.Skill;   // the level passed at
        session.Passed |= args.Passed;
        var result = new GradingResult { ScoreSessionId = session.Id, Grade = args.Grade, Passed = args.Passed };
        var user = Context.Data.Find<TuneUser>(session.UserId);
        user?.Stats.AddPractice(DateTime.UtcNow, args.PlayedSeconds, args.Passed);
        var onboarding = user?.Onboardings
            .FirstOrDefault(o => o.CompletedAt == null && o.PlayableId == session.ScoreId + "/" + session.ScorePartId);
        if (onboarding != null)
        {
            onboarding.AttemptsMade++;
            if (args.Passed)
            {
                onboarding.CompletedAt = DateTime.UtcNow;
                result.OnboardingCompleted = true;
            }
        }
        // A passed lesson challenge keeps the level it was cleared at, in a new record: the app's copy of the account
        // shows it once the app reads the account again.
        if (args.Passed && user != null) user.Lessons = ZJson.DeserializeObject<List<UserLesson>>(ZJson.SerializeObject(user.Lessons));
        var played = Context.Data.Rows<Lesson>().SelectMany(l => l.Challenges).Where(c => c.PlayableId == session.ScoreId + "/" + session.ScorePartId);
        foreach (var challenge in args.Passed && user != null ? played : Enumerable.Empty<LessonChallenge>())
        {
            var lesson = user.Lessons.FirstOrDefault(l => l.LessonId == challenge.LessonId) ?? new UserLesson { LessonId = challenge.LessonId };
            var cleared = lesson.Challenges.FirstOrDefault(c => c.ChallengeId == challenge.Id) ?? new UserLessonChallenge { ChallengeId = challenge.Id };
            cleared.ClearedLevels.Add(args.Skill);
            if (!lesson.Challenges.Contains(cleared)) lesson.Challenges.Add(cleared);
            if (!user.Lessons.Contains(lesson)) user.Lessons.Add(lesson);
        }
        await Context.Data.SaveAsync();
        return result;
    });

    private T Own<T>(string id, Func<T, string> owner) where T : IZ.Core.Data.ModelId =>
        Context.Data.Find<T>(id) is { } row && owner(row) == ZContexts.CurrentUserId(Context) ? row
            : throw new ArgumentException(typeof(T).Name + " " + id + " not found");
}
