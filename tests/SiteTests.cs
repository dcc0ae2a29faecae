/*
 * Exercises the site's routing and sharing helpers with xUnit facts: which paths need the game
 * client or start it at load, how deep links and analytics page names are read from paths, how
 * site pages build paths, what the menu and share links hold, and how a NUL-separated login frame
 * splits. Context-bound facts each take a fresh context from Site, so pages one test adds to its
 * sitemap never reach another; route, menu, share and login checks call static or standalone
 * helpers.
 */
using System;
using System.Linq;
using System.Text;
using IZ.Core.Contexts;
using Serilog.Core;
using Veldetro.Core.Sitemap;
using Xunit;

namespace Program.Tests
{
    public class SiteTests
    {
        /// <summary>A context as the host builds it: a canonical URL and the site's pages.</summary>
        internal static IZContext Site()
        {
            // Logger.None is Serilog's silent logger, so tests produce no log output.
            var context = new IZContext(Logger.None);
            // Canonical URL is set before the sitemap is built, and GaPage joins it to page paths
            // without doubling the slash.
            context.App.CanonicalUrl = "https://site.example/";
            context.App.Sitemap = new TuneSitemap(context);
            return context;
        }

        private sealed class SongPage : TuneSitePage
        {
            /// <summary>
            /// Keywords is params, so calling with none passes an empty array, which the
            /// OwnsKeywords check below treats as owning nothing.
            /// </summary>
            public SongPage(IZContext context, params string[] keywords)
                : base(context, TuneSiteCategory.SheetMusic, "Moonlight", new[] { "moonlight" }, null, null, keywords) { }
        }

        [Fact]
        public void GameRoutesNeedTheClient()
        {
            // Matching ignores case and leading or trailing slashes, yet compares whole segments:
            // "jam/joined" fails where "jam/join/x" passes.
            Assert.True(TuneGameRoutes.IsGameRoute("jam/join/x"));
            Assert.True(TuneGameRoutes.IsGameRoute("/Exercises/abc/"));
            Assert.False(TuneGameRoutes.IsGameRoute("exercises"));
            Assert.False(TuneGameRoutes.IsGameRoute("exercises/first-steps"));
            // A hash ending in "!" turns an otherwise ordinary exercise page into a game route;
            // the same hash without it does not.
            Assert.True(TuneGameRoutes.IsGameRoute("exercises/first-steps#play-x!"));
            Assert.False(TuneGameRoutes.IsGameRoute("exercises/first-steps#play-x"));
            // Named exercise pages such as scales stay off the game route even with a deeper
            // segment, unlike an arbitrary id like abc.
            Assert.False(TuneGameRoutes.IsGameRoute("exercises/scales"));
            Assert.False(TuneGameRoutes.IsGameRoute("exercises/scales/two"));
            Assert.False(TuneGameRoutes.IsGameRoute("jam/joined"));
        }

        [Fact]
        public void ClientStartsAtLoadForItsRoutes()
        {
            Assert.True(TuneGameRoutes.StartsClientAtLoad("account/me"));
            Assert.True(TuneGameRoutes.StartsClientAtLoad("tools/metronome"));
            // An empty segment from a doubled slash is tolerated.
            Assert.True(TuneGameRoutes.StartsClientAtLoad("synthesizers//eq"));
            Assert.False(TuneGameRoutes.StartsClientAtLoad("administrator"));
            Assert.False(TuneGameRoutes.StartsClientAtLoad("tools/chord-finder"));
            // The chord finder starts the client only with a query: a leading "?" and
            // percent-encoded values are accepted, but composition must be nonempty and measure a
            // nonnegative whole number, so -1, an empty composition and 2.5 each fail.
            Assert.True(TuneGameRoutes.StartsClientAtLoad("tools/chord-finder", "?composition=a%20b&measure=4"));
            Assert.False(TuneGameRoutes.StartsClientAtLoad("tools/chord-finder", "composition=a&measure=-1"));
            Assert.False(TuneGameRoutes.StartsClientAtLoad("tools/chord-finder", "composition=&measure=2"));
            Assert.False(TuneGameRoutes.StartsClientAtLoad("tools/chord-finder", "composition=a&measure=2.5"));
        }

        [Fact]
        public void DeepLinksReadTheirPageAndHash()
        {
            var context = Site();
            var link = TuneDeepLink.FromPath(context, "lessons/intro#play-abc!");
            Assert.Equal(TuneSiteCategory.Lessons, link.Category);
            Assert.Equal("abc", link.PlayableId);
            // The trailing "!" on the play hash is what sets ShouldLaunch.
            Assert.True(link.ShouldLaunch);
            Assert.Equal("x", TuneDeepLink.FromPath(context, "Sheet-Music/song#listen-x").ListenableId);
            Assert.Equal("y", TuneDeepLink.FromPath(context, "jam#watch-y").WatchableId);
            // Category must equal the whole first segment, so "lessonsx" yields null rather than
            // Lessons; a null path also yields null.
            Assert.Null(TuneDeepLink.FromPath(context, "lessonsx/intro"));
            Assert.Null(TuneDeepLink.FromPath(context, null));
            var built = TuneDeepLink.FromCategory(context, TuneSiteCategory.SheetMusic, "a", "b");
            // Built paths use the lowercase hyphenated category name, then each segment joined by
            // "/".
            Assert.Equal("sheet-music/a/b", built.Path);
            Assert.Equal(TuneSiteCategory.SheetMusic, built.Category);
        }

        [Fact]
        public void AnalyticsPageKeepsQueryAndDropsFragment()
        {
            var context = Site();
            var page = new TuneCurrentPage(context, "/lessons/intro/?a=1#play-x", (TuneSitemap)context.App.Sitemap);
            // Trailing slash before the query is trimmed, the query kept and the fragment dropped;
            // the second item is the category title.
            Assert.Equal(("https://site.example/lessons/intro?a=1", "Lessons"), page.GaPage);
            // A "?" after "#" belongs to the fragment, so nothing is kept as query, and an unknown
            // first segment gives an empty title.
            Assert.Equal(("https://site.example/nowhere", ""), new TuneCurrentPage(context, "nowhere#a?b", (TuneSitemap)context.App.Sitemap).GaPage);
        }

        [Fact]
        public void SitePagesBuildPathsLinksAndKeywords()
        {
            var context = Site();
            var page = new SongPage(context, "piano");
            Assert.Equal("/sheet-music/moonlight", page.CanonicalPath);
            // Deep links come from the category alone, not the page's own slug.
            Assert.Equal("sheet-music/intro", page.GetDeepLink("intro").Path);
            Assert.True(page.OwnsKeywords);
            Assert.False(new SongPage(context).OwnsKeywords);
            context.App.Sitemap.Pages.Add(page);
            // Lookup ignores slug case and allows deeper segments and a hash after the slug.
            Assert.Same(page, TuneDeepLink.FromPath(context, "sheet-music/Moonlight/bar#x").Page);
            // An unmatched slug still resolves to a page in the sheet-music category.
            Assert.Equal(TuneSiteCategory.SheetMusic, TuneDeepLink.FromPath(context, "sheet-music/moonlighter").Page.Category);
            Assert.True(TuneSitePage.ParseCategory("sheet-music", out TuneSiteCategory category));
            Assert.Equal(TuneSiteCategory.SheetMusic, category);
            Assert.False(TuneSitePage.ParseCategory("sheet-musik", out category));
        }

        [Fact]
        public void MenuHidesAdminAndWebGlItems()
        {
            var withUnity = TuneSiteMenu.GetSiteItems(true).Select(i => i.Href);
            Assert.Equal(new[] { "/lessons", "/exercises", "/sheet-music", "/tools", "/install", "/about", "/help" }, withUnity);
            // With the flag false the first three sections are dropped; no administrator entry
            // appears in either list.
            Assert.Equal(new[] { "Tools", "Install App", "About", "Help" }, TuneSiteMenu.GetSiteItems(false).Select(i => i.Title));
        }

        [Fact]
        public void ShareLinksMatchTheirNetwork()
        {
            var share = new SocialShareable("lessons/intro", "A & B");
            Assert.Equal("https://music-app.example/lessons/intro", share.ShareUrl);
            // Network names ignore case and "X-Twitter" maps to Twitter; both URL and title are
            // percent-encoded, spaces as %20 and "&" as %26.
            Assert.Equal("https://twitter.com/intent/tweet?url=https%3A%2F%2Fmusic-app.example%2Flessons%2Fintro&text=A%20%26%20B", share.GetShareHref("X-Twitter"));
            Assert.Equal("https://reddit.com/submit?url=https%3A%2F%2Fmusic-app.example%2Flessons%2Fintro&title=A%20%26%20B", share.GetShareHref("reddit"));
            Assert.StartsWith("https://www.linkedin.com/sharing/share-offsite/?url=", share.GetShareHref("linkedin"));
            // An unrecognised network falls back to the Facebook sharer.
            Assert.StartsWith("https://www.facebook.com/sharer/sharer.php?u=", share.GetShareHref("mastodon"));
            Assert.Equal(new[] { "#000000", "#FF4500", "#0A66C2", "#1877F2" },
                new[] { "twitter", "Reddit", "linkedin", "facebook" }.Select(share.GetHexColor));
            // An absolute URL is used as given, while a relative path gets the site's base
            // prefixed.
            Assert.Equal("https://other.example/x", new SocialShareable("https://other.example/x").ShareUrl);
            Assert.EndsWith("&text=", new SocialShareable("x").GetShareHref("twitter"));
        }

        [Fact]
        public void LoginFrameIsTwoFieldsPartedByOneNul()
        {
            var frame = Encoding.UTF8.GetBytes("me@site.example\0pässword\0tail");
            // Count is the frame length minus 5, cutting off "\0tail", so the parser sees exactly
            // one NUL inside its range.
            var credentials = SmokeLoginCredentials.Parse(frame, frame.Length - 5);
            Assert.Equal("me@site.example", credentials.Email);
            Assert.Equal("pässword", credentials.Password);
            // Inputs cover no NUL, empty email, empty password, two NULs and adjacent NULs; each
            // must give null.
            foreach (var bad in new[] { "onlyone", "\0pw", "me\0", "a\0b\0c", "a\0\0b" })
                Assert.Null(SmokeLoginCredentials.Parse(Encoding.UTF8.GetBytes(bad), Encoding.UTF8.GetByteCount(bad)));
            // With one NUL and both fields nonempty these bytes still give null, so content as
            // well as layout can reject a frame.
            Assert.Null(SmokeLoginCredentials.Parse(new byte[] { 0x61, 0, 0xC3, 0x28 }, 4));
        }

        [Fact]
        public void LoginPipeIsMacOsOnly()
        {
            // On macOS the test returns early; everywhere else creating the writer must throw.
            if (OperatingSystem.IsMacOS()) return;
            Assert.Throws<PlatformNotSupportedException>(() => SmokeLoginPipe.CreateWriter());
        }
    }
}
