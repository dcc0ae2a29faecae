/*
 * Current-page state specialised to the site's page, deep-link and sitemap types, adding the URL
 * and title reported to analytics.
 */
using System;
using IZ.Core.Navigation;
using IZ.Core.Utils;

namespace Veldetro.Core.Sitemap
{
    public class TuneCurrentPage : CurrentPage<TuneSitePage, TuneDeepLink, TuneSitemap>
    {
        /// <summary>
        /// Drops any fragment, keeps the query, trims slashes from the route and prefixes the
        /// canonical URL. For example, /songs/x/?a=1#play gives the canonical root + /songs/x?a=1.
        /// </summary>
        public (string GaURL, string GaTitle) GaPage
        {
            get
            {
                string pathname=Path.Split('#')[0];
                int query=pathname.IndexOf('?');
                string suffix=query < 0 ? string.Empty : pathname.Substring(query);
                string route=(query < 0 ? pathname : pathname.Substring(0, query)).Trim('/');
                string url = Context.App.CanonicalUrl.TrimEnd('/') + "/" + route + suffix;
                return (url, this.GetSeoTitle());
            }
        }
        /// <summary>
        /// FromPath yields null for an invalid path, and that null is passed on to the base.
        /// </summary>
        public TuneCurrentPage(IZ.Core.Contexts.IZContext context, string path, TuneSitemap sitemap)
            : base(context, path, sitemap, TuneDeepLink.FromPath(context, path)) { }
        public TuneCurrentPage(IZ.Core.Contexts.IZContext context, TuneDeepLink deepLink, TuneSitemap sitemap)
            : base(context, deepLink.Path, sitemap, deepLink) { }
    }
}
