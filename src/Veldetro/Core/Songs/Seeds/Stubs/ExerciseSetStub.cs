using System.Collections.Generic;

namespace Veldetro.Core.Songs.Seeds.Stubs
{
    /// <summary>A light seed record of an exercise set.</summary>
    public sealed class ExerciseSetStub
    {
        public IReadOnlyList<SongStub> Songs { get; }

        public ExerciseSetStub(params SongStub[] songs) => Songs = songs;
    }
}
