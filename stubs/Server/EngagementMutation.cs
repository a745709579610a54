// Stand-in for the game's server: the musician's practice habit (targets, streak freezes, shared achievements, browser
// notifications), kept on the account in the in-process store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using Veldetro.Core.Notifications;
using Veldetro.Core.Users;

namespace Veldetro.Core.Engagement;

[ApiAuthorize]
public class EngagementMutation : ZMutationBase
{
    public EngagementMutation(IZContext context) : base(context)
    {
    }

    private TuneUser User => Context.Data.Find<TuneUser>(ZContexts.CheckCurrentUserId(Context, null))!;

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
