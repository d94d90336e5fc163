using System;
using System.Threading;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.SubAgentControl.Common;
using Xunit;

namespace Torritix.UnifiedAgent.SubAgentControl.Tests
{
    public class SubAgentControlClientBaseTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private class TestSubAgent : SubAgentControlClientBase
        {
            public TestSubAgent(IPluginManager pluginManager)
                : base(pluginManager, null, Guid.NewGuid(), null)
            {
            }

            public override void OnSubAgentManagerSacmStopEvent(object sender, SubAgentControlDeets e)
            {
            }
        }

        [Fact]
        public void InitializeWithoutSacmLeavesErrorCondition()
        {
            using var subAgent = new TestSubAgent(new PluginManager());

            subAgent.InitializeSubAgentManager();

            Assert.True(SpinWait.SpinUntil(() => subAgent.PluginCondition != null, Timeout));
            Assert.IsType<PluginErrorCondition>(subAgent.PluginCondition);
        }
    }
}
