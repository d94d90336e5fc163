/*
 * Event data naming one sub-agent; the client base rejects an empty SubAgentId.
 */
using System;

namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    [Serializable]
    public class SubAgentControlDeets
    {
        public Guid SubAgentId { get; set; }
        public int SessionId { get; set; }
        public int ProcessId { get; set; }
    }
}
