/*
 * Fills a root element with one label per skill level, in the map's order. A label is tagged
 * passed when the map says so and current when its level is the attempt's skill. Disposing clears
 * the root.
 */
using System;
using System.Collections.Generic;
using IZ.Core.Utils;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Skills.Levels;

namespace Components.Skills
{
    /// <summary>A part's levels as a bar: a segment per level, marked passed, and the attempt's level marked current.</summary>
    public sealed class ScorePartProgressBarController : IDisposable
    {
        private readonly VisualElement _root;

        public ScorePartProgressBarController(IReadOnlyDictionary<SkillLevel, bool> skillMap, GradedAttempt attempt, VisualElement root)
        {
            _root = root;
            // Clearing first means that reusing a root replaces its old segments instead of adding
            // to them.
            _root.Clear();
            foreach (var (level, passed) in skillMap)
            {
                var segment = new Label(level.ToProperTitle()) { name = "skill-" + level };
                segment.EnableInClassList("passed", passed);
                segment.EnableInClassList("current", level == attempt.Skill);
                _root.Add(segment);
            }
        }

        public void Dispose() => _root.Clear();
    }
}
