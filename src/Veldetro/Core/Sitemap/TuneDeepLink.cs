/*
 * Reads a page category and launch intent from a path's hash. The play-, listen- and watch-
 * prefixes carry an item id, and a trailing ! requests launch.
 */
using System;
using System.Linq;
using IZ.Core.Navigation;
using IZ.Core.Utils;
using IZ.Core.Contexts;

namespace Veldetro.Core.Sitemap
{
    public class TuneDeepLink : DeepLink<TuneSitePage>
    {
        public TuneDeepLink(IZContext context, string path)
            : base(context, path) { }
        public TuneSiteCategory Category => Page?.Category ?? TuneSiteCategory.Unknown;
        public bool ShouldLaunch => Hash?.EndsWith("!") ?? false;
        /// <summary>
        /// For example, hash play-abc! gives abc with ShouldLaunch true, while play-abc gives abc
        /// without launch. TrimEnd removes every trailing !, not just one.
        /// </summary>
        public string PlayableId => Hash?.StartsWith("play-") ?? false
                ? Hash.Substring("play-".Length).TrimEnd("!".ToCharArray())
                : null;
        public string ListenableId => Hash?.StartsWith("listen-") ?? false
                ? Hash.Substring("listen-".Length).TrimEnd("!".ToCharArray())
                : null;
        public string WatchableId => Hash?.StartsWith("watch-") ?? false
                ? Hash.Substring("watch-".Length).TrimEnd("!".ToCharArray())
                : null;
        /// <summary>
        /// Null for a null path or for one the base marks invalid, so callers never get back an
        /// invalid link.
        /// </summary>
        public static TuneDeepLink FromPath(IZContext context, string path)
            => path == null ? null
                : new TuneDeepLink(context, path) is { IsValid: true } deepLink
                    ? deepLink
                    : null;
        /// <summary>
        /// Joins the kebab-cased category and the parts with slashes; for example, parts a and b
        /// give category/a/b.
        /// </summary>
        public static TuneDeepLink FromCategory(IZContext context, TuneSiteCategory category, params string[] parts)
            => TuneDeepLink.FromPath(context, category.ToKebabCase(true) + "/" + String.Join("/", parts));
    }
}
