/*
 * Static helpers that hand the template and values straight to the given Serilog logger at Warning
 * or Information level; one Warning overload also passes an exception.
 */
using System;
using Serilog;

namespace IZ.Core.Contexts
{
    /// <summary>Log calls that go through the context's Serilog logger.</summary>
    public static class ZContexts
    {
        public static void Warning(ILogger log, string template, params object[] values)
            => log.Warning(template, values);

        public static void Warning(ILogger log, Exception ex, string template, params object[] values)
            => log.Warning(ex, template, values);

        public static void Information(ILogger log, string template, params object[] values)
            => log.Information(template, values);
    }
}
