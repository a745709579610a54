// Stand-in for the game's server: the musician's onboarding and practice habit (targets, streak freezes, shared
// achievements, browser notifications), kept on the account in the in-process store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using IZ.Core.Utils;
using Veldetro.Core.Lessons;
using Veldetro.Core.Notifications;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Sounds;
using Veldetro.Core.Users;

namespace Veldetro.Core.Engagement;

[ApiAuthorize]
public class EngagementMutation : ZMutationBase
{
    public EngagementMutation(IZContext context) : base(context)
    {
    }

    private TuneUser User => Context.Data.Find<TuneUser>(ZContexts.CheckCurrentUserId(Context, null))!;

    /// <summary>
    /// Builds a musician's start from their answers (the same start id gives the same path): the score that fits their
    /// taste and level to play first (finishing it finishes the onboarding), the metronome, and the first lesson.
    /// </summary>
    public IZResult<OnboardingPath> StartOnboarding(OnboardingGoal goal, SkillLevel level, OnboardingDevice device, MusicGenre interest,
        OnboardingSource source, string sessionId, string startId) => Result<OnboardingPath>(nameof(StartOnboarding), async _ =>
    {
        var user = User;
        var score = Context.Data.Find<Score>(interest == MusicGenre.Classical || level >= SkillLevel.Intermediate ? "ode-to-joy" : "twinkle");
        var onboarding = user.Onboardings.FirstOrDefault(o => o.StartId == startId);
        if (onboarding == null)
        {
            onboarding = new UserOnboarding { PlayableId = score!.Id + "/" + score.Parts[0].Id, StartId = startId };
            user.Onboardings.Insert(0, onboarding);
            await Context.Data.SaveAsync();
            Context.Log.Information("[ONBOARDING] {user} from {source} ({session}): {goal}, {level}, {interest}, {device} → {playable}",
                user.Id, source, sessionId, goal, level, interest, device, onboarding.PlayableId);
        }
        var lesson = Context.Data.Rows<Lesson>().FirstOrDefault();
        return new OnboardingPath
        {
            Onboarding = onboarding, LessonId = lesson?.Id, Tomorrow = "Tomorrow: play it again, a level up.",
            Steps =
            {
                new OnboardingStep("Play " + score!.Title, $"sheet-music/{score.ArtistId}/{score.Slug}",
                    $"Fits {interest.ToName().ToLowerInvariant()} music at {level.ToProperTitle().ToLowerInvariant()} level"),
                new OnboardingStep("Keep time with the metronome", "tools/metronome", null),
            },
        };
    });

    public IZResult<PracticeTargets> SetTargets(uint minutesPerDay, uint daysPerWeek) => Result<PracticeTargets>(nameof(SetTargets), async _ =>
    {
        var targets = User.Stats.Targets;
        (targets.MinutesPerDay, targets.DaysPerWeek) = (PracticeTargets.ClampMinutes(minutesPerDay), PracticeTargets.ClampDays(daysPerWeek));
        await Context.Data.SaveAsync();
        return targets;
    });

    /// <summary>A freeze keeps the streak over one missed day; it costs coins, and one is held at a time.</summary>
    public IZResult<UserStats> BuyFreeze() => Result<UserStats>(nameof(BuyFreeze), async _ =>
    {
        var stats = User.Stats;
        if (stats.Freezes > 0) throw new InvalidOperationException("You already hold a streak freeze.");
        if (stats.Coins < UserStats.FreezeCost) throw new InvalidOperationException($"A streak freeze costs {UserStats.FreezeCost} coins.");
        stats.Coins -= UserStats.FreezeCost;
        stats.Freezes++;
        await Context.Data.SaveAsync();
        return stats;
    });

    /// <summary>The public page of one of the musician's achievements.</summary>
    public IZResult<ShareResult> Share(string achievementId) => Result<ShareResult>(nameof(Share), _ =>
        Task.FromResult(User.Stats.Achievements.Any(a => a.Id == achievementId)
            ? new ShareResult(Context.App.Url.TrimEnd('/') + "/achievements/" + User.Id + "/" + achievementId)
            : throw new KeyNotFoundException("No achievement " + achievementId)));

    public IZResult<PushStatus> PushStatus() => Result<PushStatus>(nameof(PushStatus), _ => Task.FromResult(new PushStatus(User.BrowserPush != null)));

    public IZResult<PushStatus> SubscribePush(BrowserPushRegistration registration) => Result<PushStatus>(nameof(SubscribePush), async _ =>
    {
        if (string.IsNullOrWhiteSpace(registration.Endpoint)) throw new ArgumentException("The registration has no endpoint.");
        User.BrowserPush = registration;
        await Context.Data.SaveAsync();
        return new PushStatus(true);
    });

    public IZResult<PushStatus> UnsubscribePush() => Result<PushStatus>(nameof(UnsubscribePush), async _ =>
    {
        User.BrowserPush = null;
        await Context.Data.SaveAsync();
        return new PushStatus(false);
    });
}

/// <summary>Where a shared achievement can be seen.</summary>
public record ShareResult(string ShareUrl);
