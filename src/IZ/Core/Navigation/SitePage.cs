using System.Collections.Generic;
using IZ.Core.Contexts;

namespace IZ.Core.Navigation
{
    /// <summary>One page of the site, at its path below the site root.</summary>
    public abstract class SitePage
    {
        public IZContext Context { get; }
        public string Title { get; }
        public List<string> Keywords { get; }
        public string CanonicalPath { get; }
        public virtual bool IncludeInSiteMap => true;

        /// <summary>The description and author are taken for the page's metadata, which is built elsewhere.</summary>
        protected SitePage(IZContext context, string path, string title, string desc = null, string author = null, params string[] keywords)
        {
            Context = context;
            CanonicalPath = "/" + path;
            Title = title;
            Keywords = new List<string>(keywords ?? new string[0]);
        }

        public abstract DeepLink GetDeepLink(params string[] paths);
    }
}
