using Serilog;

namespace IZ.Core.Contexts
{
    /// <summary>What a piece of the app runs in: its logger and the app. Built by the host.</summary>
    public class IZContext
    {
        public ILogger Log { get; }
        public IZApp App { get; } = new IZApp();

        public IZContext(ILogger log) => Log = log;
    }
}
