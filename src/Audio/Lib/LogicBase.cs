using System;
using IZ.Core.Contexts;
using Serilog;

namespace Audio.Lib
{
    /// <summary>A piece of the app's logic, living in a context until disposed.</summary>
    public abstract class LogicBase : IDisposable
    {
        public IZContext Context { get; }
        public ILogger Log => Context.Log;

        protected LogicBase(IZContext context) => Context = context;

        public virtual void Dispose() { }
    }
}
