namespace Veldetro.Core.Sitemap
{
    /// <summary>The first segment of a route; the kebab-case name is the segment.</summary>
    public enum TuneSiteCategory
    {
        Unknown,
        Lessons,
        Exercises,
        SheetMusic,
        Tools,
        Install,
        About,
        Help,
        Admin,
        Jam,
        Account,
        Auth,
        Start,
        Synthesizers
    }
}
