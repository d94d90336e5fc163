using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using System;

namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    /// <summary>
    /// Defines services to be provided by the Service to the SubAgents.
    /// </summary>
    public interface ISubAgentClientManagement
    {
        /// <summary>
        /// Triggered when a power broadcast event is generated.
        /// </summary>
        event EventHandler<PowerBroadcastEventArgs> PowerBroadcastEvent;

        /// <summary>
        /// Triggered when session change event is regenerated.
        /// </summary>
        event EventHandler<SessionChangeEventArgs> SessionChangeEvent;

        /// <summary>
        /// Triggered when shutdown signal is raised.
        /// </summary>
        event EventHandler<EventManagerArgs> ShutdownEvent;

        /// <summary>
        /// Stop event.
        /// </summary>
        event EventHandler<SubAgentControlDeets> SacmStopRequestedEvent;
    }
}
