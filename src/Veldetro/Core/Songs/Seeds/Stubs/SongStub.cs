/*
 * Pairs a song id with an exercise kind. The constructor sets both once, and the class has no way
 * to change them.
 */
using Veldetro.Core.Grading.Exercises;

namespace Veldetro.Core.Songs.Seeds.Stubs
{
    /// <summary>A light seed record of a song.</summary>
    public sealed class SongStub
    {
        public string Id { get; }
        public ExerciseKind ExerciseKind { get; }

        public SongStub(string id, ExerciseKind exerciseKind)
        {
            Id = id;
            ExerciseKind = exerciseKind;
        }
    }
}
