/*
 * Single shared proxy manager for agents. A call to an interface method targets the agent's
 * service for that interface, fetched via generic GetService; any other call targets the agent.
 */
#region Using Statements
using System.Reflection;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Proxies;

#endregion

namespace Privobex.BuildMaster.Windows.ServiceApplication.Proxies
{
    internal sealed class AgentProxyManager : ProxyManagerBase<AgentBase>
    {
        public readonly static AgentProxyManager Instance = new AgentProxyManager();

        /// <summary>
        /// The private constructor leaves Instance as the only instance.
        /// </summary>
        private AgentProxyManager()
        {
        }

        protected override object RemoteGetInvokeTarget(AgentBase instance, MethodBase method)
        {
            if (method.DeclaringType.IsInterface)
                return typeof(AgentBase).GetMethod("GetService").MakeGenericMethod(method.DeclaringType).Invoke(instance, null);
            else
                return instance;
        }
    }
}
