using System;
using System.Linq;

using Veldetro.Core.Skills.Levels;

using IZ.Core.Data;
using IZ.Core.Data.Attributes;

using MessagePack;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;


namespace Veldetro.Core.Grading.Training.Trainers {
	/// <summary>
	/// A step that encompasses playing a ScorePlayable
	/// </summary>
	public class ScorePlayableTrainingStep : ModelId, IScoreTrainingStep {
		/// <summary>
		/// The step number
		/// </summary>
		public int Number { get; set; }

		/// <summary>
		/// The ScorePlayable id to play
		/// </summary>
		[MaxLength(128)]
		public string PlayableId { get; set; }

		/// <summary>
		/// The level that must be achieved to pass (advance to the next level)
		/// </summary>
		public SkillLevel PassingLevel { get; set; }

		/// <summary>
		/// The minimum number of coins awarded once passed
		/// </summary>
		public uint MinRewardCoins { get; set; }

		/// <summary>
		/// The maximum number of coins awarded once passed
		/// </summary>
		public uint MaxRewardCoins { get; set; }

		/// <summary>
		/// Maximum number of trial attempts until game over
		/// </summary>
		public uint? MaxAttempts { get; set; }

		/// <summary>
		/// Difficulty spot to start at
		/// </summary>
		public SkillLevel? StartingLevel { get; set; }

		/// <summary>
		/// Special flags <see cref="TrainingStepFlags">See TrainingStepFlags values</see>
		/// </summary>
		[OutputIgnore]
		public TrainingStepFlags Flags { get; set; }

		/// <summary>
		/// Flags in enum integer value
		/// </summary>
		[NotMapped]
		public uint FlagVal { 
			// Not mapped, so nothing is stored here; this reads and writes the same bits as Flags
			// as a plain integer.
			get => (uint)Flags;
			// The cast is unchecked, so any uint is accepted, including bits that match no named
			// TrainingStepFlags value.
			set => Flags = (TrainingStepFlags)value;
		}

		/// <summary>
		/// FKey id of the ScorePartTrainingPlan this step is associated with
		/// </summary>
		[MaxLength(128)]
		[ApiFormat("Full")]
		public string ScorePartTrainingPlanId { get; set; }
		/// <summary>
		/// FKey navigation of the same name
		/// </summary>
		public ScorePartTrainingPlan ScorePartTrainingPlan { get; set; }

		public override string ToString ()
		{
			// When StartingLevel has no value, the interpolation renders it as empty, giving
			// "from=" with nothing after it.
			return $"<{PlayableId} from={StartingLevel} to={PassingLevel} />";
		}

		public ScorePlayableTrainingStep () : base(null, null) {
		}
	}
}
