/*
 * A site page whose route starts with its kebab-cased category, followed by any page parameters.
 * It builds deep links under that same category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Contexts;
using IZ.Core.Navigation;
using IZ.Core.Utils;

namespace Veldetro.Core.Sitemap
{
    public class TuneSitePage : SitePage
    {
        public TuneDeepLink GetTuneDeepLink(params string[] path)
            => TuneDeepLink.FromCategory(this.Context, this.Category, path);
        public override DeepLink GetDeepLink(params string[] paths)
            => GetTuneDeepLink(paths);
        /// <summary>
        /// For example, pageParams x and y give category/x/y, while null or empty pageParams give
        /// just the category.
        /// </summary>
        protected TuneSitePage(IZContext context, TuneSiteCategory category, 
            string title, string[] pageParams = null, string desc = null, string author = null, params string[] keywords)
            : base(context,
                category.ToKebabCase(true) + 
                    (pageParams != null && pageParams.Any()
                        ? "/" + String.Join("/", pageParams)
                        : ""), 
                title, desc, author, keywords)
            => this.Category = category;
        public TuneSiteCategory Category { get; }
        /// <summary>False on routed-but-noindex pages so sitemap + GA skip.</summary>
        public virtual bool IsIndexable => true;
        /// <summary>True only for pages that own themed search keywords: sitemap + GA together.</summary>
        public bool OwnsKeywords => IncludeInSiteMap && IsIndexable
            && Keywords.Count > 0 && CanonicalPath.Trim('/').Length > 0;
        /// <summary>
        /// The base returns a new empty list whatever type is requested.
        /// </summary>
        public virtual List<TuneSubPage> GetSubPages(Type subPageType)
            => new List<TuneSubPage>();
        /// <summary>
        /// Title-cases the name, then parses it ignoring case; on failure it returns false and res
        /// is default(T).
        /// </summary>
        public static bool ParseCategory<T>(string name, out T res)
            where T : struct
        {
            name = name.ToTitleCase();
            return Enum.TryParse(name, true, out res);
        }
    }
}
