// Stand-in for the Torritix Client Framework's interfaces, which can't be had here: only what the library calls.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.PluginConditions;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// Logger of the agent.
    /// </summary>
    public interface ILog
    {
        void Trace(string message);

        void Info(string message);

        void Error(Exception exception, string message);
    }

    /// <summary>
    /// Locates the plugins loaded by the agent.
    /// </summary>
    public interface IPluginManager
    {
        /// <summary>
        /// Find a loaded plugin by its id.
        /// </summary>
        /// <param name="pluginId">The plugin id</param>
        /// <returns>The plugin, or null when none is loaded under that id</returns>
        object FindPluginByGuid(Guid pluginId);
    }

    /// <summary>
    /// Plugin manager over the plugins registered in it.
    /// </summary>
    public class PluginManager : IPluginManager
    {
        private readonly ConcurrentDictionary<Guid, object> _plugins = new ConcurrentDictionary<Guid, object>();

        /// <summary>
        /// Register a loaded plugin under its id.
        /// </summary>
        /// <param name="pluginId">The plugin id</param>
        /// <param name="plugin">The plugin</param>
        public void Register(Guid pluginId, object plugin)
        {
            _plugins[pluginId] = plugin;
        }

        /// <inheritdoc />
        public object FindPluginByGuid(Guid pluginId)
        {
            return _plugins.TryGetValue(pluginId, out var plugin) ? plugin : null;
        }
    }

    /// <summary>
    /// Receives the system events that the agent service passes on.
    /// </summary>
    public interface ISystemEventsPropagator
    {
        void OnPowerEvent(string status);

        void OnSessionChange(string description);

        void OnShutdown();
    }

    /// <summary>
    /// A plugin that tells its condition.
    /// </summary>
    public interface IFrameworkPluginConditionNotification
    {
        /// <summary>
        /// Called when the plugin's condition changes.
        /// </summary>
        event EventHandler PluginConditionChangeHandler;

        /// <summary>
        /// Retrieve the current condition of the plugin.
        /// </summary>
        Task<PluginCondition> CurrentConditionAsync();
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    /// <summary>
    /// A power broadcast event of the system.
    /// </summary>
    public class PowerBroadcastEventArgs : EventArgs
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// A session change event of the system.
    /// </summary>
    public class SessionChangeEventArgs : EventArgs
    {
        public string Description { get; set; }
    }
}
