// Stand-in for the agent service's SubAgentControl Manager plugin (SaCM), which can't be had here.
// It keeps in memory which registered SubAgents run and starts no process; the Raise methods play the service's side.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.UnifiedAgent.SubAgentControl.Common;

namespace Torritix.UnifiedAgent.SubAgentControl.Manager
{
    /// <summary>
    /// SubAgentControl Manager plugin over the SubAgents registered with it.
    /// </summary>
    public class SubAgentControlManager : ISubAgentClientManagement, ISubAgentControlManagement, ISubAgentControlInfo, IFrameworkPluginConditionNotification
    {
        private readonly HashSet<Guid> _registeredSubAgents;
        private readonly ConcurrentDictionary<Guid, SubAgentControlDeets> _runningSubAgents = new ConcurrentDictionary<Guid, SubAgentControlDeets>();
        private PluginCondition _condition = new PluginRunningCondition();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="registeredSubAgentIds">Ids of the SubAgents registered with the SaCM; only they may ask it.</param>
        public SubAgentControlManager(params Guid[] registeredSubAgentIds)
        {
            _registeredSubAgents = new HashSet<Guid>(registeredSubAgentIds);
        }

        public event EventHandler<PowerBroadcastEventArgs> PowerBroadcastEvent;

        public event EventHandler<SessionChangeEventArgs> SessionChangeEvent;

        public event EventHandler<EventManagerArgs> ShutdownEvent;

        public event EventHandler<SubAgentControlDeets> SacmStopRequestedEvent;

        public event EventHandler<Guid> SubAgentStarted;

        public event EventHandler<Guid> SubAgentStopped;

        public event EventHandler<SubAgentControlDeets> SubAgentStartedNotification;

        public event EventHandler<SubAgentControlDeets> SubAgentStoppedNotification;

        public event EventHandler PluginConditionChangeHandler;

        /// <summary>
        /// Condition of the SaCM; setting it tells the PluginConditionChangeHandler listeners.
        /// </summary>
        public PluginCondition Condition
        {
            get => _condition;
            set
            {
                _condition = value;
                PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
            }
        }

        public Task<PluginCondition> CurrentConditionAsync()
        {
            return Task.FromResult(Condition);
        }

        public Task<bool> StartSubAgentAsync(Guid requestingSubAgentId, Guid targetSubAgentId)
        {
            var details = new SubAgentControlDeets { SubAgentId = targetSubAgentId };
            if (!CanControl(requestingSubAgentId, targetSubAgentId) || !_runningSubAgents.TryAdd(targetSubAgentId, details))
            {
                return Task.FromResult(false);
            }

            SubAgentStartedNotification?.Invoke(this, details);
            SubAgentStarted?.Invoke(this, targetSubAgentId);
            return Task.FromResult(true);
        }

        public Task<bool> StopSubAgentAsync(Guid requestingSubAgentId, Guid targetSubAgentId)
        {
            if (!CanControl(requestingSubAgentId, targetSubAgentId) || !_runningSubAgents.TryRemove(targetSubAgentId, out var details))
            {
                return Task.FromResult(false);
            }

            SubAgentStoppedNotification?.Invoke(this, details);
            SubAgentStopped?.Invoke(this, targetSubAgentId);
            return Task.FromResult(true);
        }

        public async Task<bool> RestartSubAgentAsync(Guid requestingSubAgentId, Guid targetSubAgentId)
        {
            if (_runningSubAgents.ContainsKey(targetSubAgentId))
            {
                await StopSubAgentAsync(requestingSubAgentId, targetSubAgentId);
            }

            return await StartSubAgentAsync(requestingSubAgentId, targetSubAgentId);
        }

        public Task<bool> IsSubAgentRunningAsync(Guid subAgentId)
        {
            return Task.FromResult(_runningSubAgents.ContainsKey(subAgentId));
        }

        public Task<bool> IsRunningAsync(Guid subAgentId)
        {
            return IsSubAgentRunningAsync(subAgentId);
        }

        public Task<bool> IsSubAgentRegisteredAsync(Guid subAgentId)
        {
            return Task.FromResult(_registeredSubAgents.Contains(subAgentId));
        }

        public Task<SubAgentControlDeets> GetSubAgentInfoAsync(Guid subAgentId)
        {
            return Task.FromResult(_runningSubAgents.TryGetValue(subAgentId, out var details) ? details : null);
        }

        public void RaisePowerBroadcast(string status)
        {
            PowerBroadcastEvent?.Invoke(this, new PowerBroadcastEventArgs { Status = status });
        }

        public void RaiseSessionChange(string description)
        {
            SessionChangeEvent?.Invoke(this, new SessionChangeEventArgs { Description = description });
        }

        public void RaiseShutdown()
        {
            ShutdownEvent?.Invoke(this, new EventManagerArgs());
        }

        public void RaiseStopRequested(Guid subAgentId)
        {
            SacmStopRequestedEvent?.Invoke(this, new SubAgentControlDeets { SubAgentId = subAgentId });
        }

        private bool CanControl(Guid requestingSubAgentId, Guid targetSubAgentId)
        {
            return _registeredSubAgents.Contains(requestingSubAgentId) && _registeredSubAgents.Contains(targetSubAgentId);
        }
    }
}
