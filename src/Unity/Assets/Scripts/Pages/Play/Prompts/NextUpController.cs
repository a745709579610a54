/*
 * Builds the block that lists what to do next, with one button per recommendation in list order
 * and a reason label under each one whose reason isn't blank. A click emits a content_open
 * analytics event, invokes OnOpened, and then opens the recommendation's deep link. When the path
 * yields no link, only a warning is logged.
 */
using System.Collections.Generic;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Veldetro.Core.Analytics;
using Veldetro.Core.Analytics.Events;
using Veldetro.Core.Engagement;
using Veldetro.Core.Sitemap;
using UnityEngine.UIElements;

namespace Pages.Play.Prompts
{
    /// <summary>
    /// The "next up" block on the result screen: one button per
    /// recommendation, each opening the recommendation's path.
    /// </summary>
    public class NextUpController : TuneUiController
    {
        /// <summary>Fires after a recommendation is opened.</summary>
        public System.Action? OnOpened { get; set; }

        /// <summary>
        /// An empty list yields an empty block with no buttons.
        /// </summary>
        public NextUpController(IZContext context, List<Recommendation> recommendations)
            : base(context, new VisualElement())
        {
            Root.AddToClassList("marginMd");
            foreach (var rec in recommendations)
            {
                var btn = new Button { text = "Next: " + rec.Title };
                btn.AddToClassList("marginTopSm");
                // Each lambda captures its own loop variable, so every button opens its own
                // recommendation.
                AddButtonCallback(btn, () => Open(rec));
                Root.Add(btn);
                // The recommendation's reason, when it has one.
                if (!string.IsNullOrWhiteSpace(rec.Reason))
                {
                    var why = new Label(rec.Reason);
                    why.AddToClassList("subtitle");
                    why.AddToClassList("wrap-label");
                    Root.Add(why);
                }
            }
        }

        void Open(Recommendation rec)
        {
            // Analytics and OnOpened both run before the path is resolved, so they happen even
            // when the link can't be built.
            TuneAnalytics.Emit("content_open", new ContentOpenParams
            {
                ContentType = rec.Kind.ToString(),
                ContentId = rec.ContentId,
                Source = "recommendation",
                Slot = rec.Slot,
                PolicyVersion = rec.PolicyVersion,
            });
            OnOpened?.Invoke();
            var link = TuneDeepLink.FromPath(Context, rec.Path);
            if (link == null)
            {
                ZContexts.Warning(Log,
                    "[NEXT] recommendation {id} has an unopenable path {path}", rec.ContentId, rec.Path);
                return;
            }
            Navigator.OpenDeepLink(link);
        }
    }
}
