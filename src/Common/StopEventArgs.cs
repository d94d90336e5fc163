using System;

namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    /// <summary>
    /// Call with stop event args.
    /// </summary>
    public class StopEventArgs : EventArgs
    {
        /// <summary>
        /// Get or sets registration id.
        /// </summary>
        public Guid RegistrationId { get; set; } = Guid.Empty;
    }
}
