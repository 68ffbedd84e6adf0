// Stand-in for the host agent (the program that loads plug-ins): it holds the product's
// configuration, serves the plug-ins it was given by their id, and is the agent of this process.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Attributes;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent as a plug-in sees it
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Gets the plug-in with the given id, or null when the agent does not serve it
        /// </summary>
        object GetPlugin(string id);
    }

    /// <summary>
    /// An agent that exposes its configuration
    /// </summary>
    public interface IAgentConfigExposer
    {
        AgentConfig AgentConfig { get; }
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// The product that the agent runs for
    /// </summary>
    public sealed record AgentConfig(string ProductName, string ProductVersion);
}

namespace Torritix.Client.Framework.Agent
{
    /// <summary>
    /// The agent of this process: the last one created is <see cref="Current"/>
    /// </summary>
    public sealed class AgentInstance : IAgent, IAgentConfigExposer
    {
        private readonly Dictionary<string, object> _plugins;

        public AgentInstance(AgentConfig config, params object[] plugins)
        {
            AgentConfig = config;
            _plugins = plugins.ToDictionary(p => p.GetType().GetCustomAttribute<DtpPluginAttribute>().Id);
            Current = this;
        }

        public static IAgent Current { get; set; }

        public AgentConfig AgentConfig { get; }

        public object GetPlugin(string id) => _plugins.GetValueOrDefault(id);
    }
}
