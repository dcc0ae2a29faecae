using System;
using System.Linq;
using System.Text;

namespace IZ.Core.Utils
{
    public static class CaseExtensions
    {
        /// <summary>Example: SheetMusic gives "sheet-music" with lowerCase, else "Sheet-Music".</summary>
        public static string ToKebabCase(this Enum value, bool lowerCase)
        {
            var name = value.ToString();
            var kebab = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) kebab.Append('-');
                kebab.Append(name[i]);
            }
            return lowerCase ? kebab.ToString().ToLowerInvariant() : kebab.ToString();
        }

        /// <summary>Each word, split on '-', '_' or space, capitalised and joined: "sheet-music" gives "SheetMusic".</summary>
        public static string ToTitleCase(this string text)
            => string.Concat(text.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => char.ToUpperInvariant(word[0]) + word.Substring(1)));
    }
}
