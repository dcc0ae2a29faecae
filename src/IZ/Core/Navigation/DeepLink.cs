using IZ.Core.Contexts;

namespace IZ.Core.Navigation
{
    /// <summary>A path into the site, with an optional hash after '#'.</summary>
    public class DeepLink
    {
        /// <summary>The page that the app's sitemap holds for the path, or null.</summary>
        protected readonly SitePage Target;

        public DeepLink(IZContext context, string path)
        {
            Path = path;
            int hash = path.IndexOf('#');
            Hash = hash < 0 ? null : path.Substring(hash + 1);
            Target = context.App.Sitemap?.GetPage(path);
        }

        public string Path { get; }
        public string Hash { get; }
        public bool IsValid => Target != null;
    }

    public class DeepLink<TPage> : DeepLink where TPage : SitePage
    {
        public DeepLink(IZContext context, string path) : base(context, path) { }

        public TPage Page => Target as TPage;
    }
}
