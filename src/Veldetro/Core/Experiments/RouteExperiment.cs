using System.Collections.Generic;

namespace Veldetro.Core.Experiments
{
    /// <summary>A route under trial that the client serves from page load.</summary>
    public sealed class RouteExperiment
    {
        public string Route { get; }

        private RouteExperiment(string route) => Route = route;

        public static readonly IReadOnlyList<RouteExperiment> All = new[]
        {
            new RouteExperiment("tools/metronome")
        };
    }
}
