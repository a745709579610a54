/*
 * Declares an empty TuneBehaviour subclass with no members.
 */
using Lib.Behaviours;

namespace Pages.Exercises
{
    public class ExerciseCache : TuneBehaviour
    {
    }
}
