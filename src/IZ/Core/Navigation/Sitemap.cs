using System;
using System.Collections.Generic;

namespace IZ.Core.Navigation
{
    /// <summary>The site's pages.</summary>
    public class Sitemap
    {
        public List<SitePage> Pages { get; } = new List<SitePage>();

        /// <summary>
        /// The page whose path is the longest whole-segment prefix of the route, compared without
        /// case: "lessons/intro?x#y" finds "lessons", "lessonsx" does not.
        /// </summary>
        public SitePage GetPage(string path)
        {
            if (path == null) return null;
            int end = path.IndexOfAny(new[] { '?', '#' });
            string route = (end < 0 ? path : path.Substring(0, end)).Trim('/');
            SitePage found = null;
            foreach (var page in Pages)
            {
                string own = page.CanonicalPath.Trim('/');
                if ((route.Equals(own, StringComparison.OrdinalIgnoreCase)
                        || route.StartsWith(own + "/", StringComparison.OrdinalIgnoreCase))
                    && (found == null || own.Length > found.CanonicalPath.Trim('/').Length))
                    found = page;
            }
            return found;
        }
    }
}
