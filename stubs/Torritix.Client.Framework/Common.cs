// Stand-in for the Torritix Client Framework's common helpers, which can't be had here: only what the library calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Arguments of an event of the agent's event manager.
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
    }

    /// <summary>
    /// Security facts of the current process.
    /// </summary>
    public static class ProcessSecurityHelperWrapper
    {
        /// <summary>
        /// Whether the current process runs elevated.
        /// </summary>
        public static bool IsCurrentProcessRunningElevated()
        {
            return Environment.IsPrivilegedProcess;
        }
    }
}

namespace Torritix.Client.Framework.Common.PluginConditions
{
    /// <summary>
    /// Condition of a plugin.
    /// </summary>
    public abstract class PluginCondition
    {
    }

    /// <summary>
    /// The plugin is in error.
    /// </summary>
    public class PluginErrorCondition : PluginCondition
    {
    }

    /// <summary>
    /// The plugin is running.
    /// </summary>
    public class PluginRunningCondition : PluginCondition
    {
    }
}

namespace Torritix.Client.Framework.Common.Extensions
{
    /// <summary>
    /// Extensions of event handlers.
    /// </summary>
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Invoke the handler on the thread pool without waiting for it; an exception from it is logged.
        /// </summary>
        /// <param name="handler">The handler to invoke</param>
        /// <param name="sender">The sender</param>
        /// <param name="args">The event arguments</param>
        /// <param name="cancellationToken">Cancels the invocation before it starts</param>
        /// <param name="logger">logger (may be null)</param>
        public static void AsyncFireAndForget(this EventHandler handler, object sender, EventArgs args, CancellationToken cancellationToken, ILog logger)
        {
            Task.Run(() =>
            {
                try
                {
                    handler(sender, args);
                }
                catch (Exception exception)
                {
                    logger?.Error(exception, "Exception in an event handler");
                }
            }, cancellationToken);
        }
    }
}
