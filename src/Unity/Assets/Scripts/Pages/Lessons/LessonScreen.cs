/*
 * Shows one lesson whose id is the second part of the deep link. It queries the lesson, writes its
 * title and description, refreshes the session, and then lists each challenge with stars worked
 * out from the user's best cleared level. A lesson the query does not find gets a not-found title
 * and description instead. The list is rebuilt when a link arrives and, while the screen is
 * visible, after play ends, so stars earned in play appear.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Lessons;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Lessons;

namespace Pages.Lessons
{
    /// <summary>A lesson ("lessons/{id}"): its title and description, and each challenge with the stars earned and a
    /// button to play it.</summary>
    public class LessonScreen : TuneScreen
    {
        private string _lessonId;

        public override TuneSitePage Page => Tune.Sitemap.GetPage<LessonsPage>();

        protected override void InflateUI()
        {
        }

        public override async UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            await base.HandleDeepLink(link, isWebNav);
            // The id is stored before Show runs, because Show reads it.
            _lessonId = link.GetPart(1);
            await Show();
        }

        /// <summary>Play ended: the stars earned are shown again.</summary>
        public override void OnPlayFinished()
        {
            base.OnPlayFinished();
            // A finished play redraws only a visible screen; a hidden one is redrawn by its next
            // deep link.
            if (IsVisible) Show().Forget();
        }

        private async UniTask Show()
        {
            var challenges = Q<VisualElement>("challenges");
            // The list is cleared before the query, so a not-found lesson leaves no buttons from
            // the previous lesson.
            challenges.Clear();
            Lesson lesson;
            try
            {
                lesson = await Context.BeginRequest<LessonQuery>().GetLesson(_lessonId).Execute();
            }
            catch (KeyNotFoundException)
            {
                Q<Label>("lessonTitle").text = "Lesson not found";
                Q<Label>("lessonDescription").text = "There is no lesson " + _lessonId + ".";
                return;
            }
            Q<Label>("lessonTitle").text = lesson.Title;
            Q<Label>("lessonDescription").text = lesson.Description ?? "";
            // The session is refreshed before progress is read, so the stars reflect the user's
            // latest stored results.
            await Tune.RefreshSession();
            var progress = Tune.Me.CurrentUser?.Lessons.FirstOrDefault(l => l.LessonId == lesson.Id);
            foreach (var challenge in lesson.Challenges)
            {
                // best is null when the user has no progress on this lesson or challenge, and
                // StarRating.Stars receives that null. Each challenge line shows its passing level
                // and the stars out of StarRating.MaxStars.
                var best = progress?.Challenges.FirstOrDefault(c => c.ChallengeId == challenge.Id)?.BestClearedLevel();
                challenges.Add(new Label($"{challenge.PlayableId} at {challenge.PassingLevel}: {StarRating.Stars(challenge.PassingLevel, best)} of {StarRating.MaxStars} stars"));
                challenges.Add(new Button(() => Tune.AppFlow.Play.PlayChallenge(this, challenge).Forget()) { text = "Play " + challenge.PlayableId });
            }
        }
    }
}
