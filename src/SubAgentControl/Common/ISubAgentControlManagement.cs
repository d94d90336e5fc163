using System;
using System.Threading.Tasks;

namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    /// <summary>
    /// Management interface to manage sub agents.
    /// </summary>
    public interface ISubAgentControlManagement
    {
        /// <summary>
        /// Thie event triggered when sub agent is started.
        /// </summary>
        event EventHandler<Guid> SubAgentStarted;

        /// <summary>
        /// Triggered when sub agent is stopped.
        /// </summary>
        event EventHandler<Guid> SubAgentStopped;

        /// <summary>
        /// Whether sub agent is running.
        /// </summary>
        /// <param name="subAgentId">The sub agent id</param>
        /// <returns>Whether sub agent is running</returns>
        Task<bool> IsSubAgentRunningAsync(Guid subAgentId);

        /// <summary>
        /// Start the sub agent with the given sub agent id.
        /// </summary>
        /// <param name="requestingSubAgentId">Requesting Sub Agent Id</param>
        /// <param name="targetSubAgentId">The sub agent id</param>
        /// <returns>Whether start sub agent</returns>
        Task<bool> StartSubAgentAsync(Guid requestingSubAgentId, Guid targetSubAgentId);

        /// <summary>
        /// Stop the sub agent with the given sub agent id.
        /// </summary>
        /// <param name="requestingSubAgentId">Requesting Sub Agent Id</param>
        /// <param name="targetSubAgentId">The sub agent id</param>
        /// <returns>Whether stop sub agent</returns>
        Task<bool> StopSubAgentAsync(Guid requestingSubAgentId, Guid targetSubAgentId);

        /// <summary>
        /// Restart the sub agent with the given sub agent id. if the sub agent is not started, will be started it.else will be restarted
        /// </summary>
        /// <param name="requestingSubAgentId">Requesting Sub Agent Id</param>
        /// <param name="targetSubAgentId">The sub agent id</param>
        /// <returns>Whether restart sub agent</returns>
        Task<bool> RestartSubAgentAsync(Guid requestingSubAgentId, Guid targetSubAgentId);

        /// <summary>
        /// Whether the sub agent with the given sub agent id is registered.
        /// </summary>
        /// <param name="subAgentId">The sub agent id</param>
        /// <returns>Whether sub agent is registered</returns>
        Task<bool> IsSubAgentRegisteredAsync(Guid subAgentId);
    }
}
