/*
 * Menu item flags; RequiresWebGl and AdminOnly are separate, combinable bits.
 */
using System;

namespace Veldetro.Core.Sitemap
{
    [Flags]
    public enum TuneSiteMenuFlags
    {
        None = 0,
        RequiresWebGl = 1,
        AdminOnly = 2
    }
}
