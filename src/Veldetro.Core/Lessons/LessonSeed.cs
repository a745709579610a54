/*
 * Loads the bundled lesson list from its JSON asset and turns each lesson into a seed stub keyed
 * by its id. Before that, it fills each challenge's LessonId from the lesson that holds it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Data.Seeds;

namespace Veldetro.Core.Lessons;

public class LessonStub : DataStubId<Lesson> {
	public LessonStub(Lesson lesson) : base(lesson.Id, lesson) { }
}

/// <summary>The lessons the app ships (lessons/lessons.json); each challenge knows its lesson.</summary>
public class LessonSeed : DataSeed<Lesson, LessonStub> {
	public static string LessonsJsonResourcePath => Path.Combine("lessons", "lessons.json");

	protected override Task<List<LessonStub>> GetStubs() {
		// A missing asset reads as an empty JSON array, so no lessons are seeded.
		var lessons = Context.DeserializeObject<List<Lesson>>(Context.App.Storage.Assets.GetResourceText(LessonsJsonResourcePath) ?? "[]");
		foreach (var challenge in lessons.SelectMany(l => l.Challenges.Select(c => (l, c)))) challenge.c.LessonId = challenge.l.Id;
		return Task.FromResult(lessons.Select(l => new LessonStub(l)).ToList());
	}
}
