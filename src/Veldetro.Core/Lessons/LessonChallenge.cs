using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Lessons;

/// <summary>A challenge of a lesson: a playable to pass at a level.</summary>
public class LessonChallenge {
	public string Id { get; set; } = "";
	public string LessonId { get; set; } = "";
	public string PlayableId { get; set; } = "";
	public SkillLevel PassingLevel { get; set; }
	public InstrumentType InstrumentType { get; set; }
}
