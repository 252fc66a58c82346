using System;
using System.Collections.Generic;

namespace zs
{
    /// <summary>
    /// Thrown to the host when a step of the module's load fails. The message names the step,
    /// and the cause is the exception that step raised.
    /// </summary>
    public class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message)
            : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A load failure whose cleanup failed too: InnerException is the load failure and
    /// NestedException the one raised during cleanup.
    /// </summary>
    public class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception primary, Exception nested)
            : base(message, primary)
        {
            this.NestedException = nested;
        }

        public Exception NestedException { get; }
    }

    /// <summary>
    /// Marks this module: its Module is the one whose method tokens Module1 resolves.
    /// </summary>
    internal class ThisModule
    {
    }

    /// <summary>
    /// The module uninitializer. It listens once to the domain's unload and the process's exit;
    /// when either comes, it runs the added handlers, the last added first. Each runs once.
    /// </summary>
    internal sealed class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer Instance = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += this.RunHandlers;
            AppDomain.CurrentDomain.ProcessExit += this.RunHandlers;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (this.handlers) {
                this.handlers.Push(handler);
            }
        }

        private void RunHandlers(object sender, EventArgs e)
        {
            while (true) {
                EventHandler handler;
                lock (this.handlers) {
                    if (this.handlers.Count == 0) {
                        return;
                    }

                    handler = this.handlers.Pop();
                }

                handler(sender, e);
            }
        }
    }
}
