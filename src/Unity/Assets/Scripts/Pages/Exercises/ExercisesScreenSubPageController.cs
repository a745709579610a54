/*
 * Base for ExercisesScreen's sub-page controllers. It keeps a typed reference to the screen and
 * offers ComposePortable. That method wraps whatever already sits in Root into a vertical scroll
 * view holding one card with the definition's title, a fixed subtitle and the introduction
 * paragraphs. Derived controllers call it after adding their own elements, as
 * EarTrainingController does at the end of its constructor.
 */
using System.Linq;
using Lib.Behaviours;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Sitemap.Exercises;
using UnityEngine.UIElements;

namespace Pages.Exercises
{
    public abstract class ExercisesScreenSubPageController<T> : TuneScreenSubPageController<T>
     where T: ExercisesSubPage
    {
        public readonly ExercisesScreen ExercisesScreen;

        protected ExercisesScreenSubPageController(
            ExercisesScreen screen,
            VisualElement root) : base(screen, root)
        {
            ExercisesScreen = screen;
        }
        protected void ComposePortable(ExerciseDefinition definition)
        {
            // Children are copied to a list before Root is cleared, so they can be moved into the
            // card in their original order.
            var existing = Root.Children().ToList();
            Root.Clear();
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "portableContent" };
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.style.flexGrow = 1;
            scroll.style.width = Length.Percent(100);
            var card = new VisualElement { name = "portableCard" };
            card.AddToClassList("card");
            card.style.width = Length.Percent(100);
            var title = new Label(definition.PageTitle) { name = "portableTitle" };
            title.AddToClassList("title");
            title.AddToClassList("h1");
            card.Add(title);
            var subtitle = new Label("No instrument required") { name = "portableSubtitle" };
            subtitle.AddToClassList("subtitle");
            card.Add(subtitle);
            var exercise = new VisualElement { name = "portableExercise" };
            // The moved elements sit between the subtitle and the introduction.
            foreach (var child in existing)
            {
                exercise.Add(child);
            }
            card.Add(exercise);
            var intro = new VisualElement { name = "portableIntroduction" };
            // Each introduction paragraph becomes its own wrapping label with top spacing.
            foreach (var paragraph in definition.Introduction)
            {
                var label = new Label(paragraph);
                label.style.whiteSpace = WhiteSpace.Normal;
                label.AddToClassList("marginTopLg");
                intro.Add(label);
            }
            card.Add(intro);
            scroll.Add(card);
            Root.Add(scroll);
        }
    }
}
