/*
 * Base for sub-pages built from a data item; it reuses the given sub-page's site page and keeps
 * the item privately.
 */
using IZ.Core.Contexts;
using IZ.Core.Data;

namespace Veldetro.Core.Sitemap
{
    public abstract class TuneDynamicPage<TData, TSubPage> : TuneSubPage
        where TData : IItemizable
        where TSubPage : TuneSubPage
    {
        private TData _data;
        protected TuneDynamicPage(TSubPage subPage, TData data)
            : base(subPage.SitePage, null)
            => _data = data;
    }
}
