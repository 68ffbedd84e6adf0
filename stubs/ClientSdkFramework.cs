// Stand-in for the agent's client SDK framework: the plug-in attributes, datatype metadata, the
// log, the lock and the base class that every client SDK plug-in derives from.
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>
    /// Marks a class as a plug-in of the agent, with its id
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// Marks a plug-in as published by the platform's maker
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPublisherAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the plug-in whose request handler a client SDK uses
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public bool AllowDynamicResolving { get; set; }
    }

    /// <summary>
    /// Names the types that a plug-in exchanges with the plug-ins it depends on
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DependencyKnownTypesAttribute : Attribute
    {
        public DependencyKnownTypesAttribute(params Type[] types)
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>
    /// Describes a datatype
    /// </summary>
    public interface IDatatypeMetadata
    {
        string DatatypeId { get; }
    }

    public sealed record DatatypeMetadata(string DatatypeId) : IDatatypeMetadata;

    /// <summary>
    /// A type that carries metadata about itself
    /// </summary>
    public interface IMetadataProvider<out T>
    {
        T Metadata { get; }
    }
}

namespace Torritix.TechHub.Client.Instrumentation
{
    /// <summary>
    /// Writes a plug-in's log lines, tagged with its log id, to the standard error
    /// </summary>
    public sealed class Logger(string logId)
    {
        public void Warning(string message) => Console.Error.WriteLine($"[{logId}] WARNING {message}");
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Concurrency
{
    /// <summary>
    /// A lock that is waited for by yielding rather than by blocking a thread
    /// </summary>
    public sealed class AsyncSpinLock
    {
        private int _held;

        public async Task<IDisposable> AcquireAsync(CancellationToken ct)
        {
            while (Interlocked.CompareExchange(ref _held, 1, 0) != 0)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Yield();
            }
            return new Releaser(this);
        }

        private sealed class Releaser(AsyncSpinLock owner) : IDisposable
        {
            public void Dispose() => Volatile.Write(ref owner._held, 0);
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    /// <summary>
    /// A client SDK plug-in as its host sees it
    /// </summary>
    public interface IBaseClientSdk<TRequestHandler> where TRequestHandler : class
    {
        void OnStartPlugin();
        void OnStopPlugin();
    }
}

namespace Torritix.TechHub.Sdk.BaseClientSdk
{
    /// <summary>
    /// Base of a client SDK plug-in: its client app id is its own [DtpPlugin] id, and its request
    /// handler is the plug-in that its [PluginRequires] names, as the agent serves it at each call
    /// </summary>
    public abstract class BaseClientSdk<TRequestHandler> : IBaseClientSdk<TRequestHandler> where TRequestHandler : class
    {
        private readonly IAgent _agent;
        private readonly string _requiredPluginId;

        protected BaseClientSdk(IAgent agent, string logId)
        {
            _agent = agent;
            Log = new Logger(logId);
            ClientAppId = GetType().GetCustomAttribute<DtpPluginAttribute>().Id;
            _requiredPluginId = GetType().GetCustomAttribute<PluginRequiresAttribute>().Id;
        }

        public string ClientAppId { get; }

        protected Logger Log { get; }

        protected TRequestHandler RequestHandler => _agent.GetPlugin(_requiredPluginId) as TRequestHandler;

        public virtual void OnStartPlugin()
        {
        }

        public virtual void OnStopPlugin()
        {
        }

        /// <summary>
        /// Throws when the token is cancelled or the agent does not serve the required plug-in
        /// </summary>
        protected Task EnsureReadinessAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return RequestHandler != null
                ? Task.CompletedTask
                : throw new InvalidOperationException($"The plug-in {_requiredPluginId} is not available");
        }

        /// <summary>
        /// Gets the datatype ID from the datatype's metadata, and the parser of its messages
        /// </summary>
        protected static (string DatatypeId, MessageParser Parser) GetIdAndParser(Type datatypeType)
        {
            var message = (IMessage)Activator.CreateInstance(datatypeType);
            return (((IMetadataProvider<IDatatypeMetadata>)message).Metadata.DatatypeId, message.Descriptor.Parser);
        }

        protected static (string DatatypeId, MessageParser Parser) GetIdAndParser<T>()
            where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new() => GetIdAndParser(typeof(T));
    }
}
