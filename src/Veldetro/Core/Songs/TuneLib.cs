using Veldetro.Core.Songs.Seeds;

namespace Veldetro.Core.Songs
{
    /// <summary>The seed data the app ships with.</summary>
    public static class TuneLib
    {
        public static readonly ExercisesSeed ExercisesSeed = new ExercisesSeed();
    }
}
