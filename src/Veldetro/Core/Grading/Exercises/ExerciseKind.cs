/*
 * Exercise kinds; each kind but None has an "exercises/<kebab>" path.
 */
namespace Veldetro.Core.Grading.Exercises
{
    public enum ExerciseKind
    {
        None,
        Scales,
        Chords,
        Rhythm,
        Intervals
    }
}
