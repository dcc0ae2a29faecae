/*
 * Builds share links and brand colors for a page path and an optional title. A relative path
 * becomes an absolute URL under a fixed site root, which is then escaped into each service's share
 * query.
 */
using System;

namespace Veldetro.Core.Sitemap
{
    public class SocialShareable
    {
        public string Path { get; }
        public string Title { get; }
        /// <summary>
        /// Any path not starting with http is appended to the site root as given; a null Path
        /// throws here.
        /// </summary>
        public string ShareUrl => !Path.StartsWith("http")
            ? "https://music-app.example/" + Path
            : Path;
        private string TwitterShareUrl => $@"https://twitter.com/intent/tweet?url={Enc(this.ShareUrl)}&text={Enc(this.Title ?? string.Empty)}";
        private string FacebookShareUrl => $@"https://www.facebook.com/sharer/sharer.php?u={Enc(this.ShareUrl)}";
        private string LinkedInShareUrl => $@"https://www.linkedin.com/sharing/share-offsite/?url={Enc(this.ShareUrl)}";
        private string RedditShareUrl => $@"https://reddit.com/submit?url={Enc(this.ShareUrl)}&title={Enc(this.Title ?? string.Empty)}";
        /// <summary>
        /// Percent-encodes reserved characters so the URL and title each stay a single query value;
        /// null becomes empty.
        /// </summary>
        private string Enc(string value) => Uri.EscapeDataString(value ?? string.Empty);
        /// <summary>
        /// Matching ignores case, and any unrecognised name falls to the default color; a null
        /// argument throws.
        /// </summary>
        public string GetHexColor(string to)
        {
            switch (to.ToLowerInvariant())
            {
                case "twitter":
                case "x-twitter":
                    return "#000000";
                case "reddit":
                    return "#FF4500";
                case "linkedin": 
                    return "#0A66C2";
                default:
                    return "#1877F2";
            }
        }
        /// <summary>
        /// Accepts the same names as GetHexColor so a button's color and link agree; every other
        /// name gets the Facebook link.
        /// </summary>
        public string GetShareHref(string to)
        {
            switch (to.ToLowerInvariant())
            {
                case "twitter":
                case "x-twitter":
                    return this.TwitterShareUrl;
                case "reddit":
                    return this.RedditShareUrl;
                case "linkedin": 
                    return this.LinkedInShareUrl;
                default:
                    return this.FacebookShareUrl;
            }
        }
        public SocialShareable(string path, string title = null)
        {
            Path = path;
            Title = title;
        }
    }
}
