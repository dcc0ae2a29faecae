using IZ.Core.Contexts;

namespace IZ.Core.Navigation
{
    /// <summary>The page being shown, at its path.</summary>
    public class CurrentPage<TSitePage, TDeepLink, TSitemap>
        where TSitePage : SitePage
        where TDeepLink : DeepLink<TSitePage>
        where TSitemap : Sitemap
    {
        private readonly TSitemap _sitemap;

        public IZContext Context { get; }
        public string Path { get; }

        /// <summary>The deep link may be null: the title is looked up from the path alone.</summary>
        public CurrentPage(IZContext context, string path, TSitemap sitemap, TDeepLink deepLink)
        {
            Context = context;
            Path = path;
            _sitemap = sitemap;
        }

        /// <summary>The title of the page that the sitemap holds for the path; empty when none.</summary>
        public string GetSeoTitle() => _sitemap?.GetPage(Path)?.Title ?? string.Empty;
    }
}
