using System;
using System.Threading.Tasks;

namespace Torritix.UnifiedAgent.SubAgentControl.Interfaces
{
    /// <summary>
    /// Operations a SubAgent reaches through the SubAgentControl Manager plugin.
    /// </summary>
    public interface ISubAgentControl
    {
        /// <summary>
        /// Locate the SubAgentManager Dynamic Plugin, and hooks up to its SystemEvents.
        /// </summary>
        void InitializeSubAgentManager();

        /// <summary>
        /// Event that fires when an SubAgent just started (e.g. the actual or a new one).
        /// </summary>
        event EventHandler<Guid> SubAgentStarted;

        /// <summary>
        /// Event that fires when an SubAgent just stopped (including itself and others).
        /// </summary>
        event EventHandler<Guid> SubAgentStopped;

        /// <summary>
        /// Check if the given SubAgent is running.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent</param>
        /// <returns>True if the subAgent is running; False, otherwise</returns>
        Task<bool> IsSubAgentRunningAsync(Guid subAgentId);

        /// <summary>
        /// Start a SubAgent from the Common Agent.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was started successfully; False, otherwise.</returns>
        Task<bool> StartSubAgentAsync(Guid subAgentId);

        /// <summary>
        /// Stop a SubAgent from the Common Agent.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was stopped successfully; False, otherwise.</returns>
        Task<bool> StopSubAgentAsync(Guid subAgentId);

        /// <summary>
        /// Restart a SubAgent from the Common Agent.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was restarted successfully; False, otherwise.</returns>
        Task<bool> RestartSubAgentAsync(Guid subAgentId);

        /// <summary>
        /// Check if a SubAgent is registered.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent is registered; False, otherwise.</returns>
        Task<bool> IsSubAgentRegisteredAsync(Guid subAgentId);
    }
}
