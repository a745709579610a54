// Stand-in for the game's server: the lessons of the in-process store (seeded from the lessons the app ships).
using System.Collections.Generic;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;

namespace Veldetro.Core.Lessons;

public class LessonQuery : ZQueryBase
{
    public LessonQuery(IZContext context) : base(context)
    {
    }

    public IZResult<Lesson> GetLesson(string lessonId) => Result<Lesson>(nameof(GetLesson), _ =>
        Task.FromResult(Context.Data.Find<Lesson>(lessonId) ?? throw new KeyNotFoundException("No lesson " + lessonId)));
}
