/*
 * Seeds two fixed exercise sets. The first has two songs of kind None, the piano sets. The second
 * has one song each of Scales, Chords and Rhythm. No song here is of kind Intervals.
 */
using System.Collections.Generic;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Songs.Seeds.Stubs;

namespace Veldetro.Core.Songs.Seeds
{
    /// <summary>The exercise sets; songs of no exercise kind are the piano sets.</summary>
    public sealed class ExercisesSeed
    {
        public IReadOnlyList<ExerciseSetStub> All { get; } = new[]
        {
            new ExerciseSetStub(
                new SongStub("first-steps", ExerciseKind.None),
                new SongStub("both-hands", ExerciseKind.None)),
            new ExerciseSetStub(
                new SongStub("major-scales", ExerciseKind.Scales),
                new SongStub("triads", ExerciseKind.Chords),
                new SongStub("steady-beat", ExerciseKind.Rhythm))
        };
    }
}
