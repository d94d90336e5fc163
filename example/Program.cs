/*
 * Runs the host side of a SubAgent against the in-memory SaCM. It registers the SaCM in a plugin
 * manager under CommonData.SaCMPluginId, lets an ExampleSubAgent find it, and waits for the
 * client's condition to follow the SaCM's. It then asks about, starts, restarts and stops one
 * registered id and one unregistered id through the client. Next it has the SaCM raise system
 * events and a stop request, which reach the console through ConsoleSystemEventsPropagator and the
 * override. Last, it disposes the client and raises one more event. It returns 1 when the SaCM is
 * not reached within Timeout, and 0 otherwise.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.SubAgentControl.Common;
using Torritix.UnifiedAgent.SubAgentControl.Manager;

namespace Torritix.UnifiedAgent.SubAgentControl.Example
{
    /// <summary>
    /// A small SubAgent: prints the SaCM's stop request.
    /// </summary>
    internal class ExampleSubAgent : SubAgentControlClientBase
    {
        /// <summary>
        /// The fourth base argument, where the tests hand in their ILog recorder, is null here.
        /// </summary>
        public ExampleSubAgent(IPluginManager pluginManager, ISystemEventsPropagator systemEventsPropagator, Guid agentUniqueGuid)
            : base(pluginManager, systemEventsPropagator, agentUniqueGuid, null)
        {
        }

        public override void OnSubAgentManagerSacmStopEvent(object sender, SubAgentControlDeets e)
        {
            // This only prints; RaiseStopRequested changes no state in the SaCM, so nothing else
            // follows from the request.
            Console.WriteLine($"the SaCM asks SubAgent {e.SubAgentId} to stop");
        }
    }

    /// <summary>
    /// Prints the system events it is told.
    /// </summary>
    internal class ConsoleSystemEventsPropagator : ISystemEventsPropagator
    {
        public void OnPowerEvent(string status) => Console.WriteLine($"power event {status}");

        public void OnSessionChange(string description) => Console.WriteLine($"session change {description}");

        public void OnShutdown() => Console.WriteLine("shutdown");
    }

    /// <summary>
    /// Plays the host's part: loads the SaCM into the plugin manager and sets a SubAgent going.
    /// </summary>
    internal static class Program
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static async Task<int> Main()
        {
            var ownId = Guid.NewGuid();
            var registeredId = Guid.NewGuid();
            var unknownId = Guid.NewGuid();
            // Both ownId and registeredId are registered, so the SaCM lets this SubAgent control
            // registeredId; unknownId is never registered, so every control request for it is
            // refused.
            var sacm = new SubAgentControlManager(ownId, registeredId);
            var pluginManager = new PluginManager();
            pluginManager.Register(new Guid(CommonData.SaCMPluginId), sacm);

            var subAgent = new ExampleSubAgent(pluginManager, new ConsoleSystemEventsPropagator(), ownId);
            subAgent.SubAgentStarted += (sender, id) => Console.WriteLine($"SubAgent {id} started");
            subAgent.SubAgentStopped += (sender, id) => Console.WriteLine($"SubAgent {id} stopped");
            subAgent.InitializeSubAgentManager();
            // The client takes on the SaCM's condition asynchronously, so the loop polls for up to
            // Timeout instead of reading the condition once.
            if (!SpinWait.SpinUntil(() => subAgent.PluginCondition is PluginRunningCondition, Timeout))
            {
                Console.WriteLine("the SaCM was not reached");
                return 1;
            }

            Console.WriteLine($"connected, condition {(await subAgent.CurrentConditionAsync()).GetType().Name}");

            // The SpinUntil results below are ignored: if the client does not follow within
            // Timeout, the next line just prints whatever condition the client has.
            sacm.Condition = new PluginErrorCondition();
            SpinWait.SpinUntil(() => subAgent.PluginCondition is PluginErrorCondition, Timeout);
            Console.WriteLine($"SaCM in error, client {subAgent.PluginCondition.GetType().Name}");
            sacm.Condition = new PluginRunningCondition();
            SpinWait.SpinUntil(() => subAgent.PluginCondition is PluginRunningCondition, Timeout);
            Console.WriteLine($"SaCM running, client {subAgent.PluginCondition.GetType().Name}");

            // For registeredId this prints registered True and running False, then start True,
            // restart True (it is running, so the SaCM stops and starts it again) and stop True.
            // For unknownId every answer is False, because the SaCM refuses an unregistered
            // target.
            foreach (var id in new[] { registeredId, unknownId })
            {
                Console.WriteLine($"{id} registered {await subAgent.IsSubAgentRegisteredAsync(id)}, running {await subAgent.IsSubAgentRunningAsync(id)}");
                Console.WriteLine($"start {id}: {await subAgent.StartSubAgentAsync(id)}");
                Console.WriteLine($"restart {id}: {await subAgent.RestartSubAgentAsync(id)}");
                Console.WriteLine($"stop {id}: {await subAgent.StopSubAgentAsync(id)}");
            }

            sacm.RaisePowerBroadcast("ResumeSuspend");
            sacm.RaiseSessionChange("SessionLogon");
            sacm.RaiseShutdown();
            sacm.RaiseStopRequested(ownId);

            // After Dispose the client is expected to have left every SaCM event, so the second
            // RaiseShutdown prints nothing.
            subAgent.Dispose();
            sacm.RaiseShutdown();
            Console.WriteLine($"disposed {subAgent.IsDisposed}, no event told after it");
            return 0;
        }
    }
}
