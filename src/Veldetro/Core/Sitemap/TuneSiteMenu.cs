using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Sitemap
{
    /// <summary>One header/footer link; shared by Eleventy and the Unity section island.</summary>
    public sealed class TuneSiteMenuItem
    {
        public string Title { get; }
        public string Path { get; }
        public TuneSiteMenuFlags Flags { get; }
        public bool RequiresWebGl => (Flags & TuneSiteMenuFlags.RequiresWebGl) != 0;
        public bool IsAdminOnly => (Flags & TuneSiteMenuFlags.AdminOnly) != 0;
        /// <summary>
        /// Paths are stored without a leading slash; Href adds it.
        /// </summary>
        public string Href => "/" + Path;

        public TuneSiteMenuItem(string title, string path, TuneSiteMenuFlags flags = TuneSiteMenuFlags.None)
        {
            Title = title;
            Path = path;
            Flags = flags;
        }

        public override string ToString() => Title + " (" + Href + ")";
    }

    public static class TuneSiteMenu
    {
        /// <summary>Public chrome links.</summary>
        public static readonly IReadOnlyList<TuneSiteMenuItem> Items = new List<TuneSiteMenuItem>
        {
            new TuneSiteMenuItem("Lessons", "lessons", TuneSiteMenuFlags.RequiresWebGl),
            new TuneSiteMenuItem("Exercises", "exercises", TuneSiteMenuFlags.RequiresWebGl),
            new TuneSiteMenuItem("Sheet Music", "sheet-music", TuneSiteMenuFlags.RequiresWebGl),
            new TuneSiteMenuItem("Tools", "tools", TuneSiteMenuFlags.None),
            new TuneSiteMenuItem("Install App", "install", TuneSiteMenuFlags.None),
            new TuneSiteMenuItem("About", "about", TuneSiteMenuFlags.None),
            new TuneSiteMenuItem("Help", "help", TuneSiteMenuFlags.None),
            new TuneSiteMenuItem("Admin", "admin", TuneSiteMenuFlags.AdminOnly),
        };

        /// <summary>
        /// Public menu without first reading per-user flags. Admin items are always left out;
        /// items that need WebGL are shown only when <c>unitySupported</c> is true.
        /// </summary>
        public static List<TuneSiteMenuItem> GetSiteItems(bool unitySupported)
        {
            return Items
                .Where(i => !i.IsAdminOnly && (unitySupported || !i.RequiresWebGl))
                .ToList();
        }
    }
}
