namespace Veldetro.Core.Sitemap
{
    /// <summary>A part of a site page, at a path below it.</summary>
    public class TuneSubPage
    {
        public TuneSitePage SitePage { get; }

        public TuneSubPage(TuneSitePage sitePage, string path) => SitePage = sitePage;
    }
}
