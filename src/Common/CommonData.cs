namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    /// <summary>
    /// Provides configuration constants.
    /// </summary>
    public static class CommonData
    {
        /// <summary>
        /// Plugin identifier.
        /// </summary>
        public const string SaCMPluginId = "81A4954E-309F-469C-8999-F8204F503245";
    }
}
