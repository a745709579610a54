/*
 * Builds two dropdowns in the root, level and speed, and raises OnSkillSpeedChange with both
 * current choices whenever either one changes. The level list puts the intro levels first, in the
 * given order, then every other SkillLevel value in enum order. Each speed is labelled with the
 * tempo it gives at the passed bpm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Contexts;
using IZ.Core.Utils;
using Lib.Behaviours;
using UnityEngine.Events;
using UnityEngine.UIElements;
using Veldetro.Core.Skills.Levels;

namespace Pages.Skills
{
    /// <summary>Chooses the next attempt's level (the part's intro levels first) and speed, shown with the tempo it plays at.</summary>
    public class SkillLevelSelector : TuneUiController
    {
        public static readonly int[] Speeds = { 50, 75, 100 };
        private readonly DropdownField _level, _speed;
        private readonly List<SkillLevel> _levels;

        public SkillLevelSelector(IZContext context, VisualElement root, SkillLevel current, ushort bpm, List<SkillLevel> introLevels) : base(context, root)
        {
            Root.Clear();
            // Except drops the intro levels from the enum values so no level appears twice;
            // IndexOf gives -1 when current is not in the list.
            _levels = introLevels.Concat(Enum.GetValues<SkillLevel>().Except(introLevels)).ToList();
            _level = new DropdownField("Level", _levels.Select(l => l.ToProperTitle()).ToList(), _levels.IndexOf(current)) { name = "skillLevelChoice" };
            // Integer arithmetic truncates the tempo: at 90 bpm, 75% shows 67 bpm (6750 / 100).
            // The initial choice is the last speed, 100%.
            _speed = new DropdownField("Speed", Speeds.Select(s => $"{s}% ({bpm * s / 100} bpm)").ToList(), Speeds.Length - 1) { name = "skillSpeedChoice" };
            _level.RegisterValueChangedCallback(_ => Changed());
            _speed.RegisterValueChangedCallback(_ => Changed());
            Root.Add(_level);
            Root.Add(_speed);
        }

        /// <summary>The level and the speed (percent) chosen.</summary>
        public UnityEvent<SkillLevel, int> OnSkillSpeedChange { get; } = new();

        /// <summary>
        /// Max(0, …) turns an index of -1 into the first level or the first speed (50%).
        /// </summary>
        private void Changed() => OnSkillSpeedChange.Invoke(_levels[Math.Max(0, _level.index)], Speeds[Math.Max(0, _speed.index)]);

        public override void Dispose()
        {
            // Removing the listeners before clearing Root means no subscriber hears from this
            // selector after disposal.
            OnSkillSpeedChange.RemoveAllListeners();
            Root.Clear();
            base.Dispose();
        }
    }
}
