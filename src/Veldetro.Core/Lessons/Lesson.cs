using System.Collections.Generic;
using IZ.Core.Data;
using Veldetro.Core.Api;

namespace Veldetro.Core.Lessons;

/// <summary>A lesson: its text and the challenges it is passed by.</summary>
public class Lesson : ModelId, ICardItem {
	public string Title { get; set; } = "";
	public string? Description { get; set; }
	public List<LessonChallenge> Challenges { get; set; } = new();

	public string GetPath() => "lessons/" + Id;

	public string CardTitle => Title;
	public string? CardSubtitle => Description;
}
