/*
 * Builds a dropdown of every backing style, preselected from the saved preference; choosing one
 * replaces the saved backing settings, which the prefs setter writes to disk.
 */
using System.Linq;
using IZ.Core.Contexts;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Sounds.Backing;

namespace Lib.UI
{
    /// <summary>The backing choice for the next attempt (saved as the musician's default).</summary>
    public static class BackingControls
    {
        public static VisualElement Create(IZContext context, GradedAttempt attempt, bool centered)
        {
            var root = new VisualElement { name = "backingDefaults" };
            root.EnableInClassList("centered", centered);
            var prefs = TuneUnity.Singleton.Me.Prefs;
            var styles = BackingStyles.All.ToList();
            // If the saved style id matches no style, FindIndex gives -1 and no entry is
            // preselected.
            var choice = new DropdownField("Backing", styles.Select(s => s.Name).ToList(), styles.FindIndex(s => s.Id == prefs.Backing.StyleId)) { name = "backingStyle" };
            choice.RegisterValueChangedCallback(_ => prefs.Backing = new BackingSettings { StyleId = styles[choice.index].Id });
            // A null score makes the comparison false, so the dropdown stays disabled unless the
            // score has at least two parts.
            choice.SetEnabled(attempt.ExpectedScorePart.Score?.Parts.Count > 1);
            root.Add(choice);
            return root;
        }
    }
}
