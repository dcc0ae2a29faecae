/*
 * Fills the sitemap with one page per category except Unknown. Each page is titled by its kebab
 * name with dashes turned to spaces, so SheetMusic is titled "Sheet Music". GetPage then picks,
 * for a route, the page whose path is the longest whole-segment prefix.
 */
using System;
using IZ.Core.Contexts;
using IZ.Core.Utils;

namespace Veldetro.Core.Sitemap
{
    /// <summary>The site's pages: one for each category, titled by its name ("Sheet Music").</summary>
    public class TuneSitemap : IZ.Core.Navigation.Sitemap
    {
        public TuneSitemap(IZContext context)
        {
            foreach (TuneSiteCategory category in Enum.GetValues(typeof(TuneSiteCategory)))
                if (category != TuneSiteCategory.Unknown)
                    Pages.Add(new CategoryPage(context, category));
        }

        private sealed class CategoryPage : TuneSitePage
        {
            public CategoryPage(IZContext context, TuneSiteCategory category)
                : base(context, category, category.ToKebabCase(false).Replace('-', ' ')) { }
        }
    }
}
