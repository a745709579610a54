/*
 * Wraps the account card's engagement calls. Each method begins a query or mutation request on the
 * context given at construction, executes it and returns the server's result, with no caching or
 * retry here. Besides recommendations, the methods buy a freeze, set practice targets, share an
 * achievement, and read, subscribe or unsubscribe browser push.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Engagement;
using Veldetro.Core.Notifications;

namespace Veldetro.Client
{
    /// <summary>The account card's calls to the server, as the context's caller.</summary>
    public class AccountCardClient
    {
        /// <summary>
        /// How many recommended playables LoadNext asks for.
        /// </summary>
        public const int NextCount = 3;
        private readonly IZContext _context;

        public AccountCardClient(IZContext context)
        {
            _context = context;
        }

        public async UniTask<List<Recommendation>> LoadNext() =>
            await _context.BeginRequest<EngagementQuery>().RecommendedPlayables(NextCount).Execute();

        public async UniTask<UserStats> BuyFreeze() => await _context.BeginRequest<EngagementMutation>().BuyFreeze().Execute();

        public async UniTask<PracticeTargets> SetTargets(uint minutesPerDay, uint daysPerWeek) =>
            await _context.BeginRequest<EngagementMutation>().SetTargets(minutesPerDay, daysPerWeek).Execute();

        public async UniTask<ShareResult> Share(string achievementId) => await _context.BeginRequest<EngagementMutation>().Share(achievementId).Execute();

        /// <summary>
        /// Although it only reads the push status, this is sent as an EngagementMutation request.
        /// </summary>
        public async UniTask<PushStatus> PushStatus() => await _context.BeginRequest<EngagementMutation>().PushStatus().Execute();

        public async UniTask<PushStatus> SubscribePush(BrowserPushRegistration registration) =>
            await _context.BeginRequest<EngagementMutation>().SubscribePush(registration).Execute();

        public async UniTask<PushStatus> UnsubscribePush() => await _context.BeginRequest<EngagementMutation>().UnsubscribePush().Execute();
    }
}
