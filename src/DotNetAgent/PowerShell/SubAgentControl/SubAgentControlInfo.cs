/*
 * Interface the client base requires of the plugin: it relays the started and stopped
 * notifications as Guid events and forwards IsSubAgentRunningAsync to IsRunningAsync.
 */
using System;
using System.Threading.Tasks;

namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    public interface ISubAgentControlInfo
    {
        event EventHandler<SubAgentControlDeets> SubAgentStartedNotification;

        event EventHandler<SubAgentControlDeets> SubAgentStoppedNotification;

        Task<bool> IsRunningAsync(Guid subAgentId);

        Task<SubAgentControlDeets> GetSubAgentInfoAsync(Guid subAgentId);
    }
}
