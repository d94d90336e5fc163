using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.UnifiedAgent.SubAgentControl.Interfaces;
using Microsoft;

namespace Torritix.UnifiedAgent.SubAgentControl.Common
{
    /// <summary>
    /// Base class for Sub Agents.
    /// </summary>
    public abstract class SubAgentControlClientBase : ISubAgentControl, IDisposableObservable, IFrameworkPluginConditionNotification
    {
        private readonly ILog _Logger;
        private readonly IPluginManager _PluginManager;
        private readonly ISystemEventsPropagator _SystemEventsPropagator;
        private readonly Guid _SaCM_PluginId = new Guid(CommonData.SaCMPluginId);
        /// <summary>
        /// Serializes concurrent InitializeSubAgentManager calls, so only one background task at a
        /// time looks up the plugin and subscribes to its events.
        /// </summary>
        private readonly object _InitializationLock = new object();

        private ISubAgentClientManagement _subAgentClientManagement; // Interface to manage and interact with SubAgents 
        private ISubAgentControlManagement _subAgentControlManagement;
        private ISubAgentControlInfo _subAgentControlInfo; // Interface to be called by SubAgentManager to notify the SubAgents for system events
        private IFrameworkPluginConditionNotification _subAgentControlCondition;
        private Guid _AgentUniqueGuid;

        /// <summary>
        /// PluginCondition Status of the AgentPlugin.
        /// </summary>
        private PluginCondition _pluginCondition;
        /// <summary>
        /// The setter raises PluginConditionChangeHandler while holding the lock, so each
        /// assignment is notified in order. The handler is fired and forgotten, so the setter does
        /// not wait for subscribers.
        /// </summary>
        public virtual PluginCondition PluginCondition
        {
            get
            {
                lock (_PluginConditionLock)
                {
                    return _pluginCondition;
                }
            }

            set
            {
                lock (_PluginConditionLock)
                {
                    _pluginCondition = value;

                    // Once disposed, the stored value still changes but no notification is raised.
                    if (PluginConditionChangeHandler != null && !IsDisposed)
                    {
                        PluginConditionChangeHandler.AsyncFireAndForget(this, EventArgs.Empty, _pluginConditionCancellation.Token, _Logger);
                    }
                }
            }
        }

        /// <summary>
        /// Token handed to every fire-and-forget condition notification.
        /// </summary>
        private readonly CancellationTokenSource _pluginConditionCancellation = new CancellationTokenSource();
        private readonly object _PluginConditionLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pluginManager">PluginManager to use in order to locate ISubAgentControlManagement and ISubAgentControlInfo plugins.</param>
        /// <param name="systemEventsPropagator">Call this so that the SubAgentControl dlls updates its state (non-elevated) with system events from Common Agent.</param>
        /// <param name="agentUniqueGuid">Cannot be empty.</param>
        /// <param name="logger">logger (may be null)</param>
        protected SubAgentControlClientBase(IPluginManager pluginManager, ISystemEventsPropagator systemEventsPropagator, Guid agentUniqueGuid, ILog logger)
        {
            Requires.NotNull(pluginManager, nameof(pluginManager));
            Requires.NotEmpty(agentUniqueGuid, nameof(agentUniqueGuid));

            _PluginManager = pluginManager;
            _SystemEventsPropagator = systemEventsPropagator;
            _Logger = logger;
            _AgentUniqueGuid = agentUniqueGuid;
        }

        /// <summary>
        /// Locate the SubAgentManager Dynamic Plugin, and hooks up to its SystemEvents.
        /// This call should be non-blocking as it may take time for the SubAgentManager Plugin to be found.
        /// </summary>
        public void InitializeSubAgentManager()
        {
            // Runs on the thread pool so the caller is not blocked while the plugin is looked up.
            // Any exception is logged and turned into an error condition here; nothing reaches the
            // caller or goes unobserved.
            Task.Run(() =>
            {
                lock (_InitializationLock)
                {
                    try
                    {
                        InitializeSubAgentManagerInstance();
                    }
                    catch (Exception exception)
                    {
                        _Logger?.Error(exception, "Exception while initializing SubAgentControlClientBase");
                        PluginCondition = new PluginErrorCondition();
                    }
                }
            });
        }

        private void InitializeSubAgentManagerInstance()
        {
            // Skips only when both interfaces are set. When unelevated, _subAgentControlManagement
            // stays null, so every later call repeats the whole lookup and subscription.
            if (_subAgentClientManagement != null && _subAgentControlManagement != null)
            {
                _Logger?.Trace("SubAgentControlClientBase was already initialized! Skipping...");
                return;
            }

            var sacmPlugin = _PluginManager.FindPluginByGuid(_SaCM_PluginId);
            // Not found yet is an error condition, not an exception. InitializeSubAgentManager can
            // be called again later to retry.
            if (sacmPlugin == null)
            {
                _Logger?.Trace("SubAgentControlClientBase - ISubAgentControlManagement Dynamic Plugin not available yet.");
                PluginCondition = new PluginErrorCondition();
                return;
            }

            // Try to retrieve the interfaces to interact with the Agent.
            // ReSharper disable once SuspiciousTypeConversion.Global
            _subAgentClientManagement = sacmPlugin as ISubAgentClientManagement;
            if (_subAgentClientManagement == null)
            {
                throw new InvalidOperationException("Could not retrieve ISubAgentClientManagement.");
            }

            // ReSharper disable once SuspiciousTypeConversion.Global
            _subAgentControlManagement = sacmPlugin as ISubAgentControlManagement;
            // Only an elevated process requires this interface. Unelevated, it stays null and
            // Start, Stop, Restart and IsSubAgentRegistered fail their Verify checks, while
            // IsSubAgentRunningAsync still works.
            if (_subAgentControlManagement == null)
            {
                if (ProcessSecurityHelperWrapper.IsCurrentProcessRunningElevated())
                {
                    throw new InvalidOperationException("Could not retrieve ISubAgentControlManagement");
                }

                _Logger?.Info("SubAgentControlClientBase - Could not retrieve ISubAgentControlManagement because the agent is running unelevated.");
            }

            // As for SubAgentControlInfo, it is acceptable for this DLL to be running in an elevated or unelevated context.
            // ReSharper disable once SuspiciousTypeConversion.Global
            _subAgentControlInfo = sacmPlugin as ISubAgentControlInfo;
            if (_subAgentControlInfo == null)
            {
                throw new InvalidOperationException("Could not retrieve  ISubAgentControlInfo");
            }

            if (sacmPlugin is IFrameworkPluginConditionNotification)
            {
                _subAgentControlCondition = sacmPlugin as IFrameworkPluginConditionNotification;

                _subAgentControlCondition.PluginConditionChangeHandler += OnSacmPluginConditionChange;
            }

            _Logger?.Info($"{nameof(SubAgentControlClientBase)} - Subscribing to events " +
                         $" from SaCM plugin : {_SaCM_PluginId}");

            // Removing each handler before adding it keeps a repeated initialization from
            // subscribing the same handler twice.
            _subAgentClientManagement.SacmStopRequestedEvent -= OnSubAgentManagerSacmStopEvent;
            _subAgentClientManagement.ShutdownEvent -= OnSubAgentManager_ShutdownEvent;
            _subAgentClientManagement.SessionChangeEvent -= OnSubAgentManager_SessionChangeEvent;
            _subAgentClientManagement.PowerBroadcastEvent -= OnSubAgentManager_PowerBroadcastEvent;

            _subAgentControlInfo.SubAgentStartedNotification -= OnSubAgentStarted;
            _subAgentControlInfo.SubAgentStoppedNotification -= OnSubAgentStopped;

            _subAgentClientManagement.SacmStopRequestedEvent += OnSubAgentManagerSacmStopEvent;
            _subAgentClientManagement.ShutdownEvent += OnSubAgentManager_ShutdownEvent;
            _subAgentClientManagement.SessionChangeEvent += OnSubAgentManager_SessionChangeEvent;
            _subAgentClientManagement.PowerBroadcastEvent += OnSubAgentManager_PowerBroadcastEvent;

            _subAgentControlInfo.SubAgentStartedNotification += OnSubAgentStarted;
            _subAgentControlInfo.SubAgentStoppedNotification += OnSubAgentStopped;

            // Change notifications only cover later changes, so the current SaCM condition is read
            // once right after subscribing.
            GetCurrentSacmCondition();
        }

        /// <summary>
        /// Subscribed to the PowerBroadcastEvent of the SubAgentManager Plugin.
        /// Invokes the isolated SubAgent's OnPowerEvent.
        /// </summary>
        /// <param name="sender">The SubAgentManager Plugin</param>
        /// <param name="e">The PowerBroadcastEventArgs.</param>
        private void OnSubAgentManager_PowerBroadcastEvent(object sender, PowerBroadcastEventArgs e)
        {
            // With no propagator, the event is dropped.
            _SystemEventsPropagator?.OnPowerEvent(e.Status);
        }

        /// <summary>
        /// Subscribed to the SessionChangeEvent of the SubAgentManager Plugin.
        /// Invokes the isolated SubAgent's OnSessionChange.
        /// </summary>
        /// <param name="sender">The SubAgentManager Plugin</param>
        /// <param name="e">The SessionChangeEventArgs.</param>
        private void OnSubAgentManager_SessionChangeEvent(object sender, SessionChangeEventArgs e)
        {
            // With no propagator, the event is dropped.
            _SystemEventsPropagator?.OnSessionChange(e.Description);
        }

        /// <summary>
        /// Subscribed to the ShutdownEvent of the SubAgentManager Plugin.
        /// Invokes the isolated SubAgent's OnShutdown.
        /// </summary>
        /// <param name="sender">The SubAgentManager Plugin</param>
        /// <param name="e">The EventManagerArgs.</param>
        private void OnSubAgentManager_ShutdownEvent(object sender, EventManagerArgs e)
        {
            // With no propagator, the event is dropped.
            _SystemEventsPropagator?.OnShutdown();
        }

        /// <summary>
        /// Event that fires when an SubAgent just started (e.g. the actual or a new one).
        /// </summary>
        public event EventHandler<Guid> SubAgentStarted;

        /// <summary>
        /// Event that fires when a new SubAgent was just started (both self or other sub-agents)
        /// </summary>
        /// <param name="sender">SubAgent Manager plugin instance.</param>
        /// <param name="startedAgentId">Started subAgent GUID</param>
        private void OnSubAgentStarted(object sender, SubAgentControlDeets startedAgentId)
        {
            // Thrown inside the notification handler, so the exception goes back to the code that
            // raised SubAgentStartedNotification, and SubAgentStarted is not raised.
            if (startedAgentId.SubAgentId == Guid.Empty)
            {
                throw new ArgumentException("StartedAgentId should not be 'empty'", nameof(startedAgentId));
            }

            SubAgentStarted?.Invoke(this, startedAgentId.SubAgentId);
        }

        /// <summary>
        /// Event that fires when an SubAgent just stopped (including itself and others).
        /// </summary>
        public event EventHandler<Guid> SubAgentStopped;

        /// <summary>
        /// Event that fires when a SubAgent just stopped (both self and other sub-agents)
        /// </summary>
        /// <param name="sender">SubAgent Manager plugin instance.</param>
        /// <param name="stoppedAgentId">Sub-Agent Guid</param>
        private void OnSubAgentStopped(object sender, SubAgentControlDeets stoppedAgentId)
        {
            // Thrown inside the notification handler, so the exception goes back to the code that
            // raised SubAgentStoppedNotification, and SubAgentStopped is not raised.
            if (stoppedAgentId.SubAgentId == Guid.Empty)
            {
                throw new ArgumentException("StoppedAgentId should not be 'empty'", nameof(stoppedAgentId));
            }

            SubAgentStopped?.Invoke(this, stoppedAgentId.SubAgentId);
        }

        /// <summary>
        /// SubAgentControl - Lose communication with SubAgentControl
        /// </summary>
        public abstract void OnSubAgentManagerSacmStopEvent(object sender, SubAgentControlDeets e);

        private void OnSacmPluginConditionChange(object sender, EventArgs e)
        {
            GetCurrentSacmCondition();
        }

        /// <summary>
        /// Queries the condition on the thread pool and returns at once. Only error and running
        /// conditions are copied; any other condition leaves the current PluginCondition as it is.
        /// </summary>
        private void GetCurrentSacmCondition()
        {
            Task.Run(async () =>
            {
                var sacmCondition = await (_subAgentControlInfo as IFrameworkPluginConditionNotification)
                    ?.CurrentConditionAsync();

                // The PluginCondition setter takes this same lock again, which is allowed because
                // C# lock is reentrant on the same thread.
                lock (_PluginConditionLock)
                {
                    if (sacmCondition is PluginErrorCondition)
                    {
                        _Logger?.Info($"GetCurrentSacmCondition - Plugin is in an error condition");
                        PluginCondition = sacmCondition;
                    } else if (sacmCondition is PluginRunningCondition)
                    {
                        _Logger?.Info($"GetCurrentSacmCondition - Plugin is in a running condition");
                        PluginCondition = sacmCondition;
                    }
                }
            });
        }

        /// <summary>
        /// Check if the given SubAgent is running.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent</param>
        /// <returns>True if the subAgent is running; False, otherwise</returns>
        public Task<bool> IsSubAgentRunningAsync(Guid subAgentId)
        {
            // Verify.Operation throws InvalidOperationException when the condition is false. This
            // check needs only _subAgentControlInfo, not the management interface.
            Verify.Operation(PluginCondition is PluginRunningCondition, "SaCM Management Info Plugin not available yet.");
            return _subAgentControlInfo.IsRunningAsync(subAgentId);
        }

        /// <summary>
        /// Start a SubAgent from the Common Agent.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was started successfully; False, otherwise.</returns>
        public Task<bool> StartSubAgentAsync(Guid subAgentId)
        {
            Verify.Operation(PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            Verify.Operation(_subAgentControlManagement is not null, $"Interface {typeof(ISubAgentControlManagement)} is not available");

            // Sends _AgentUniqueGuid together with the target id. The constructor has already
            // rejected an empty value.
            return _subAgentControlManagement.StartSubAgentAsync(_AgentUniqueGuid, subAgentId);
        }

        /// <summary>
        /// Stop a SubAgent from the Common Agent.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was stopped successfully; False, otherwise.</returns>
        public Task<bool> StopSubAgentAsync(Guid subAgentId)
        {
            Verify.Operation(PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            Verify.Operation(_subAgentControlManagement is not null, $"Interface {typeof(ISubAgentControlManagement)} is not available");

            return _subAgentControlManagement.StopSubAgentAsync(_AgentUniqueGuid, subAgentId);
        }

        /// <summary>
        /// Restart a SubAgent from the Common Agent.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was restarted successfully; False, otherwise.</returns>
        public Task<bool> RestartSubAgentAsync(Guid subAgentId)
        {
            Verify.Operation(PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            Verify.Operation(_subAgentControlManagement is not null, $"Interface {typeof(ISubAgentControlManagement)} is not available");

            return _subAgentControlManagement.RestartSubAgentAsync(_AgentUniqueGuid, subAgentId);
        }

        /// <summary>
        /// Check if a SubAgent is registered.
        /// </summary>
        /// <param name="subAgentId">Unique Id of the subAgent.</param>
        /// <returns>True if the subAgent was registered successfully; False, otherwise.</returns>
        public Task<bool> IsSubAgentRegisteredAsync(Guid subAgentId)
        {
            Verify.Operation(PluginCondition is PluginRunningCondition, "SaCM Management Plugin not available yet.");
            Verify.Operation(_subAgentControlManagement is not null, $"Interface {typeof(ISubAgentControlManagement)} is not available");

            // Unlike start, stop and restart, this call passes only the target id.
            return _subAgentControlManagement.IsSubAgentRegisteredAsync(subAgentId);
        }


        /// <summary>
        /// Called when the agent's plugin condition changes.
        /// </summary>
        public event EventHandler PluginConditionChangeHandler;

        /// <summary>
        /// Retrieve the current PluginCondition of the plugin.
        /// </summary>
        /// <returns>
        /// A <see cref="PluginCondition"/> that indicates whether the plugin 
        /// is in a running, error, or unknown condition.
        /// </returns>
        public Task<PluginCondition> CurrentConditionAsync()
        {
            // Returns an already completed task holding the condition as read under the lock at
            // this moment.
            return Task.FromResult(PluginCondition);
        }

        #region IDisposableObservable

        /// <summary>
        /// Gets a value indicating whether the object has been disposed of.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing">true if the object is being Disposed; false if the object is being finalized.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose does nothing. Only handlers on interfaces that initialization
            // actually assigned are removed.
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    if (_subAgentClientManagement != null)
                    {
                        _subAgentClientManagement.SacmStopRequestedEvent -= OnSubAgentManagerSacmStopEvent;
                        _subAgentClientManagement.ShutdownEvent -= OnSubAgentManager_ShutdownEvent;
                        _subAgentClientManagement.SessionChangeEvent -= OnSubAgentManager_SessionChangeEvent;
                        _subAgentClientManagement.PowerBroadcastEvent -= OnSubAgentManager_PowerBroadcastEvent;
                    }

                    if (_subAgentControlInfo != null)
                    {
                        _subAgentControlInfo.SubAgentStartedNotification -= OnSubAgentStarted;
                        _subAgentControlInfo.SubAgentStoppedNotification -= OnSubAgentStopped;
                    }

                    if (_subAgentControlCondition != null)
                    {
                        _subAgentControlCondition.PluginConditionChangeHandler -= OnSacmPluginConditionChange;
                    }
                }

                // Indicate that the instance has been disposed.
                this.IsDisposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The object is already cleaned up, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
    }
}
