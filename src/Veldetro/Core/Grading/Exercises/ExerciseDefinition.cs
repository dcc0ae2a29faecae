using System;
using System.Linq;
using IZ.Core.Utils;

namespace Veldetro.Core.Grading.Exercises
{
    public static class ExerciseDefinition
    {
        /// <summary>True for "exercises/&lt;kind&gt;" and the paths below it, kind being the kebab name of a kind.</summary>
        public static bool IsLightweightPath(string path)
            => Enum.GetValues(typeof(ExerciseKind)).Cast<ExerciseKind>()
                .Where(kind => kind != ExerciseKind.None)
                .Select(kind => "exercises/" + kind.ToKebabCase(true))
                .Any(p => path == p || path.StartsWith(p + "/", StringComparison.Ordinal));
    }
}
