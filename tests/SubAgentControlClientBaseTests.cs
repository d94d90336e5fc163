/*
 * Checks SubAgentControlClientBase against the in-memory SaCM. Each test builds a fresh plugin
 * manager, SaCM and TestSubAgent, usually connects them through Connect, and then drives either
 * the client or the SaCM and looks at what the client reports. Recorder acts as both the
 * system-events propagator and the logger, so forwarded events, stop requests and logged errors
 * land in one ordered queue that the tests compare with an expected sequence. Conditions are
 * polled with SpinWait because the client takes them on asynchronously, while events the SaCM
 * raises are expected to be passed on before the raising call returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.SubAgentControl.Common;
using Torritix.UnifiedAgent.SubAgentControl.Manager;
using Xunit;

namespace Torritix.UnifiedAgent.SubAgentControl.Tests
{
    public class SubAgentControlClientBaseTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly Guid _ownId = Guid.NewGuid();
        private readonly Guid _otherId = Guid.NewGuid();
        private readonly Recorder _recorder = new Recorder();
        private readonly PluginManager _pluginManager = new PluginManager();
        private readonly SubAgentControlManager _sacm;
        private readonly TestSubAgent _subAgent;

        public SubAgentControlClientBaseTests()
        {
            // Both ids are registered, so the SaCM lets _ownId control _otherId; xUnit builds a
            // new instance for each test, so no SaCM or client state carries over between tests.
            _sacm = new SubAgentControlManager(_ownId, _otherId);
            _subAgent = new TestSubAgent(_pluginManager, _recorder, _ownId);
        }

        /// <summary>
        /// Records what a SubAgent is told: system events, stop requests and logged errors.
        /// </summary>
        private class Recorder : ISystemEventsPropagator, ILog
        {
            /// <summary>
            /// A thread-safe queue, since entries may be added from a thread other than the test's;
            /// the tests compare it in enqueue order.
            /// </summary>
            public ConcurrentQueue<string> Told { get; } = new ConcurrentQueue<string>();

            public void OnPowerEvent(string status) => Told.Enqueue($"power {status}");

            public void OnSessionChange(string description) => Told.Enqueue($"session {description}");

            public void OnShutdown() => Told.Enqueue("shutdown");

            /// <summary>
            /// Trace and Info are dropped so that only errors show up in Told.
            /// </summary>
            public void Trace(string message)
            {
            }

            public void Info(string message)
            {
            }

            public void Error(Exception exception, string message) => Told.Enqueue($"error {exception.GetType().Name}");
        }

        private class TestSubAgent : SubAgentControlClientBase
        {
            private readonly Recorder _recorder;

            public TestSubAgent(IPluginManager pluginManager, Recorder recorder, Guid agentUniqueGuid)
                : base(pluginManager, recorder, agentUniqueGuid, recorder)
            {
                _recorder = recorder;
            }

            public override void OnSubAgentManagerSacmStopEvent(object sender, SubAgentControlDeets e)
            {
                _recorder.Told.Enqueue($"stop {e.SubAgentId}");
            }
        }

        /// <summary>
        /// The SaCM is registered before initializing, because initializing with nothing under the
        /// SaCM id ends in the error condition (see InitializeWithoutSacmLeavesErrorCondition). The
        /// helper fails the test unless the client reaches the running condition within Timeout.
        /// </summary>
        private void Connect(SubAgentControlManager sacm)
        {
            _pluginManager.Register(new Guid(CommonData.SaCMPluginId), sacm);
            _subAgent.InitializeSubAgentManager();
            Assert.True(SpinWait.SpinUntil(() => _subAgent.PluginCondition is PluginRunningCondition, Timeout));
        }

        [Fact]
        public async Task InitializeFindsSacmAndTakesItsCondition()
        {
            var told = 0;
            // The handler is subscribed before Connect so that the change raised during
            // initialization is counted; the count is polled because it may arrive on another
            // thread.
            _subAgent.PluginConditionChangeHandler += (sender, e) => Interlocked.Increment(ref told);

            Connect(_sacm);

            Assert.IsType<PluginRunningCondition>(await _subAgent.CurrentConditionAsync());
            Assert.True(SpinWait.SpinUntil(() => told > 0, Timeout));
        }

        [Fact]
        public void FollowsSacmCondition()
        {
            Connect(_sacm);

            // Each assignment raises the SaCM's PluginConditionChangeHandler, and the client is
            // expected to take up the new value within Timeout.
            _sacm.Condition = new PluginErrorCondition();
            Assert.True(SpinWait.SpinUntil(() => _subAgent.PluginCondition is PluginErrorCondition, Timeout));
            _sacm.Condition = new PluginRunningCondition();
            Assert.True(SpinWait.SpinUntil(() => _subAgent.PluginCondition is PluginRunningCondition, Timeout));
        }

        [Fact]
        public async Task AsksSacmAboutSubAgents()
        {
            Connect(_sacm);

            Assert.True(await _subAgent.IsSubAgentRegisteredAsync(_otherId));
            Assert.False(await _subAgent.IsSubAgentRegisteredAsync(Guid.NewGuid()));
            Assert.False(await _subAgent.IsSubAgentRunningAsync(_otherId));
            // This starts the SubAgent on the SaCM directly, with _ownId as requester, so the
            // client can only report it running by asking the SaCM.
            await _sacm.StartSubAgentAsync(_ownId, _otherId);
            Assert.True(await _subAgent.IsSubAgentRunningAsync(_otherId));
        }

        [Fact]
        public async Task StartsStopsAndRestartsThroughSacmWithOwnId()
        {
            Connect(_sacm);

            Assert.True(await _subAgent.StartSubAgentAsync(_otherId));
            // A second start fails because the SaCM already holds _otherId as running; restart
            // then stops it and starts it again, so it returns true.
            Assert.False(await _subAgent.StartSubAgentAsync(_otherId));
            Assert.True(await _subAgent.RestartSubAgentAsync(_otherId));
            Assert.True(await _subAgent.StopSubAgentAsync(_otherId));
            // Asked of the SaCM itself to confirm that the client's stop reached it.
            Assert.False(await _sacm.IsSubAgentRunningAsync(_otherId));
        }

        [Fact]
        public async Task RaisesSubAgentStartedAndStopped()
        {
            Connect(_sacm);
            // A plain List with no waiting afterwards: the test expects both events to be passed
            // on synchronously, in order, while the SaCM calls run.
            var heard = new List<string>();
            _subAgent.SubAgentStarted += (sender, id) => heard.Add($"started {id}");
            _subAgent.SubAgentStopped += (sender, id) => heard.Add($"stopped {id}");

            await _sacm.StartSubAgentAsync(_ownId, _otherId);
            await _sacm.StopSubAgentAsync(_ownId, _otherId);

            Assert.Equal(new[] { $"started {_otherId}", $"stopped {_otherId}" }, heard);
        }

        [Fact]
        public void PassesSystemEventsOn()
        {
            Connect(_sacm);

            _sacm.RaisePowerBroadcast("ResumeSuspend");
            _sacm.RaiseSessionChange("SessionLogon");
            _sacm.RaiseShutdown();

            // Compared right after the raises with no waiting, so each forwarding must finish, in
            // the same order, before its Raise call returns.
            Assert.Equal(new[] { "power ResumeSuspend", "session SessionLogon", "shutdown" }, _recorder.Told);
        }

        [Fact]
        public void HandsSacmStopRequestToSubAgent()
        {
            Connect(_sacm);

            _sacm.RaiseStopRequested(_ownId);

            Assert.Equal(new[] { $"stop {_ownId}" }, _recorder.Told);
        }

        [Fact]
        public async Task DisposeUnsubscribesFromEverySacmEvent()
        {
            Connect(_sacm);
            var told = 0;
            _subAgent.PluginConditionChangeHandler += (sender, e) => Interlocked.Increment(ref told);
            _subAgent.SubAgentStarted += (sender, id) => Interlocked.Increment(ref told);
            _subAgent.SubAgentStopped += (sender, id) => Interlocked.Increment(ref told);

            _subAgent.Dispose();
            _sacm.RaisePowerBroadcast("ResumeSuspend");
            _sacm.RaiseSessionChange("SessionLogon");
            _sacm.RaiseShutdown();
            _sacm.RaiseStopRequested(_ownId);
            // _otherId is not running, so restart only starts it and the stop below stops it
            // again. This raises the started and stopped notifications once each, which the
            // disposed client must no longer hear.
            await _sacm.RestartSubAgentAsync(_ownId, _otherId);
            await _sacm.StopSubAgentAsync(_ownId, _otherId);
            _sacm.Condition = new PluginErrorCondition();
            _subAgent.PluginCondition = new PluginRunningCondition();

            Assert.True(_subAgent.IsDisposed);
            // The half-second wait shows the client no longer follows the SaCM's error condition.
            // It also gives any late handler time to bump told before told is checked.
            Assert.False(SpinWait.SpinUntil(() => _subAgent.PluginCondition is PluginErrorCondition, TimeSpan.FromMilliseconds(500)));
            Assert.Empty(_recorder.Told);
            Assert.Equal(0, told);
        }

        [Theory]
        [InlineData(false, new string[0])]
        [InlineData(true, new[] { "error InvalidOperationException" })]
        public void InitializeWithoutSacmLeavesErrorCondition(bool registerPluginThatIsNoSacm, string[] logged)
        {
            // With nothing registered, no error is logged; with a plain object under the SaCM id,
            // the client logs an InvalidOperationException. In both cases it ends in the error
            // condition.
            if (registerPluginThatIsNoSacm)
            {
                _pluginManager.Register(new Guid(CommonData.SaCMPluginId), new object());
            }

            _subAgent.InitializeSubAgentManager();

            // PluginCondition starts null and is set asynchronously, so the test waits for any
            // value before checking its type.
            Assert.True(SpinWait.SpinUntil(() => _subAgent.PluginCondition != null, Timeout));
            Assert.IsType<PluginErrorCondition>(_subAgent.PluginCondition);
            Assert.Equal(logged, _recorder.Told);
        }

        [Fact]
        public async Task OperationsBeforeSacmRunsThrow()
        {
            var operations = new Func<Guid, Task<bool>>[]
            {
                _subAgent.IsSubAgentRunningAsync, _subAgent.IsSubAgentRegisteredAsync,
                _subAgent.StartSubAgentAsync, _subAgent.StopSubAgentAsync, _subAgent.RestartSubAgentAsync,
            };

            foreach (var operation in operations)
            {
                // No Connect was made, so each operation is expected to throw
                // InvalidOperationException rather than answer false.
                await Assert.ThrowsAsync<InvalidOperationException>(() => operation(_otherId));
            }
        }

        [Fact]
        public async Task NotificationWithEmptyIdThrows()
        {
            // Guid.Empty is registered so that the SaCM's own checks pass and a notification
            // carrying the empty id reaches the client.
            var sacm = new SubAgentControlManager(_ownId, Guid.Empty);
            Connect(sacm);

            // The stub adds Guid.Empty to its running set before raising
            // SubAgentStartedNotification synchronously, so the exception is expected from the
            // client's handling of it. The stop below therefore still finds Guid.Empty running and
            // raises the stopped notification, which is expected to throw the same way.
            await Assert.ThrowsAsync<ArgumentException>(() => sacm.StartSubAgentAsync(_ownId, Guid.Empty));
            await Assert.ThrowsAsync<ArgumentException>(() => sacm.StopSubAgentAsync(_ownId, Guid.Empty));
        }
    }
}
