using IZ.Core.Navigation;

namespace IZ.Core.Contexts
{
    /// <summary>The app as a site: the host sets both.</summary>
    public class IZApp
    {
        public string CanonicalUrl { get; set; }
        public Sitemap Sitemap { get; set; }
    }
}
