using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Transmission;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Transmission;
using Google.Protobuf;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Agent;

namespace Torritix.TechHub.Client.Transmission
{
    /// <summary>
    /// Defines delegate for transmission state change callbacks
    /// </summary>
    /// <param name="id">The ID of the transmission whose state is changing</param>
    /// <param name="transmitter">The Transmitter of the payload</param>
    /// <param name="state">The current state of the transmission</param>
    public delegate void TransmissionNotificationCallback(TransmissionId id, Transmitter transmitter, TransmissionState state);

    /// <summary>
    /// The client facing interface of the Transmission Plugin
    /// </summary>
    public interface ITransmissionClientSdk : IBaseClientSdk<IClientRequestHandler>
    {
        /// <summary>
        /// Event that gets raised when a transmission state change is detected
        /// </summary>
        event TransmissionNotificationCallback TransmissionStateChanged;

        /// <summary>
        /// Transmits data, with the type of the data expressed via a type argument
        /// </summary>
        /// <typeparam name="T">The type of the data</typeparam>
        /// <param name="data">Data to transmit</param>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitDataAsync<T>(IEnumerable<StampedDatatypeItem<T>> data, TransmissionConfiguration configuration, CancellationToken ct) where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new();

        /// <summary>
        /// Transmits data, with the type of the data expressed via a Type object
        /// </summary>
        /// <param name="datatypeType">Datatype of the data</param>
        /// <param name="data">Data to transmit</param>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitDataAsync(Type datatypeType, IEnumerable<StampedDatatypeItem> data, TransmissionConfiguration configuration, CancellationToken ct);

        /// <summary>
        /// Announces that a given datatype is not applicable on this device
        /// </summary>
        /// <typeparam name="T">The datatype to announce as not applicable</typeparam>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitNotApplicableAsync<T>(TransmissionConfiguration configuration, CancellationToken ct) where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new();

        /// <summary>
        /// Announces that a given datatype is not applicable on this device
        /// </summary>
        /// <param name="datatypeType">Datatype to announce as not applicable</param>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitNotApplicableAsync(Type datatypeType, TransmissionConfiguration configuration, CancellationToken ct);

        /// <summary>
        /// Announces that the expected data cannot be collected for a given datatype
        /// on this device
        /// </summary>
        /// <param name="datatypeType">Datatype to announce as failed</param>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitFailureAsync(Type datatypeType, TransmissionConfiguration configuration, CancellationToken ct);

        /// <summary>
        /// Announces that the expected data cannot be collected for a given datatype
        /// on this device
        /// </summary>
        /// <typeparam name="T">The datatype to announce as failed</typeparam>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitFailureAsync<T>(TransmissionConfiguration configuration, CancellationToken ct) where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new();

        /// <summary>
        /// Transmits a number of PayloadUnits
        /// </summary>
        /// <param name="payloadUnits">The PayloadUnits to transmit</param>
        /// <param name="configuration"><see cref="TransmissionConfiguration"/> to use</param>
        /// <param name="ct">A cancellation token</param>
        /// <returns>A transmission ID</returns>
        Task<TransmissionId> TransmitAsync(IEnumerable<PayloadUnit> payloadUnits, TransmissionConfiguration configuration, CancellationToken ct);

        /// <summary>
        /// Query the transmission status of a given transmission ID
        /// </summary>
        /// <param name="transmissionId">The transmission ID</param>
        /// <param name="ct">a <see cref="CancellationToken"/></param>
        /// <returns><see cref="TransmissionStatus"/></returns>
        Task<TransmissionStatus> QueryCurrentTransmissionStatusAsync(TransmissionId transmissionId, CancellationToken ct);

        /// <summary>
        /// Gets all pending transmission states for every Transmitter
        /// </summary>
        Task<IEnumerable<TransmissionStatus>> GetCurrentTransmissionStatusAsync(CancellationToken ct);
    }

    /// <summary>
    /// Agent Plugin (Client) Responsible for handling communication with DTP Transmission Plugin
    /// </summary>
    [DtpPlugin(Id, Name, Description)]
    [DtpPublisher]
    [PluginRequires(Id = "{1c7af1c7-95e9-4db4-b049-7350c2f82a2a}", Version = "2.2.1.7452", AllowDynamicResolving = true)]
    [DependencyKnownTypes(typeof(IClientRequestHandler))]
    public sealed class TransmissionClientSdk
        : BaseClientSdk<IClientRequestHandler>, ITransmissionClientSdk
    {

        private const string Id = "{9ffe3dcc-43c9-422d-bf91-1d76216c2382}";
        private const string Name = "DTP Transmission Client SDK";
        private const string LogId = "Trns_Sdk";
        private const string Description = "DTP Transmission Software Development Kit";
        /// <summary>
        /// This is static, so it is one lock shared by every TransmissionClientSdk instance in the
        /// process, not one per instance.
        /// </summary>
        private static readonly AsyncSpinLock _subscriptionAccess = new();

        private bool _subscribed;
        /// <summary>
        /// Fires whenever a TransmissionStateChanged event occurs
        /// </summary>
        public event TransmissionNotificationCallback TransmissionStateChanged;

        /// <summary>
        /// Owned by this instance and cancelled and disposed only in OnStopPlugin. It is separate
        /// from the per-call tokens passed in by clients.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Initializes a new instance of the <see cref="TransmissionClientSdk"/> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        public TransmissionClientSdk(IAgent agent) : base(agent, LogId)
        {
        }

        /// <inheritdoc/>
        public override void OnStartPlugin()
        {
            // Subscribing is best effort, like unsubscribing in OnStopPlugin. A failure is logged
            // and the plug-in runs on without TransmissionStateChanged.
            try
            {
                using (_subscriptionAccess.AcquireAsync(_cts.Token).Result)
                {
                    RequestHandler.SubscribeForNotificationsAsync(ClientAppId, new TransmissionStateObserver(this), _cts.Token).Wait();
                    _subscribed = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to subscribe for notifications: {ex}");
            }
        }

        /// <inheritdoc/>
        public override void OnStopPlugin()
        {
            // Unsubscribing is best effort. Any failure, including an exception wrapped by Wait,
            // is logged and shutdown carries on, so the token source below is always cancelled and
            // disposed.
            try
            {
                // Only unsubscribe if this instance recorded a subscription. Otherwise no request
                // is sent to the service.
                if (_subscribed)
                {
                    // This blocks the stopping thread until the service answers. It uses
                    // _cts.Token, so it must run before the Cancel below, or the request would be
                    // cancelled before it is sent.
                    RequestHandler.UnsubscribeForNotificationsAsync(ClientAppId, _cts.Token).Wait();
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to unsubscribe for notifications: {ex}");
            }

            // Cancel before Dispose. Any work still holding _cts.Token sees cancellation rather
            // than using a disposed source. After this, _cts cannot be used again, so a stopped
            // instance cannot unsubscribe a second time.
            _cts.Cancel();
            _cts.Dispose();
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitDataAsync(Type datatypeType, IEnumerable<StampedDatatypeItem> data,
            TransmissionConfiguration configuration, CancellationToken ct)
        {
            // Every public call waits for readiness first, so a cancelled token or an unready
            // handler fails before any payload is built.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            var (datatypeId, _) = GetIdAndParser(datatypeType);
            // Select is deferred. Items are converted only when the payload unit is enumerated
            // further down. So an item of an unsupported stamped type raises the ArgumentException
            // at that point, not on this line. A null data throws here.
            var payloadUnits = new[] { new PayloadUnit(datatypeId, data.Select(x => StampedDataToDatatypeItem(x))) { Status = new PayloadUnit.Success() } };
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitDataAsync<T>(IEnumerable<StampedDatatypeItem<T>> data,
            TransmissionConfiguration configuration, CancellationToken ct) where T
            : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new()
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            var (datatypeId, _) = GetIdAndParser<T>();
            // Same deferred conversion as the non-generic overload. The datatype ID comes from T,
            // not from the items themselves.
            var payloadUnits = new[] { new PayloadUnit(datatypeId, data.Select(x => StampedDataToDatatypeItem<T>(x))) { Status = new PayloadUnit.Success() } };
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitNotApplicableAsync(Type datatypeType,
            TransmissionConfiguration configuration, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            var (datatypeId, _) = GetIdAndParser(datatypeType);
            // A not-applicable report carries no items. The status on the unit, not its contents,
            // tells the service what is being reported.
            var payloadUnits = new[] { new PayloadUnit(datatypeId, Enumerable.Empty<IDatatypeItem>())
                { Status = new PayloadUnit.NotApplicable() } };
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitNotApplicableAsync<T>(TransmissionConfiguration configuration, CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new()
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            var (datatypeId, _) = GetIdAndParser<T>();
            var payloadUnits = new[] { new PayloadUnit(datatypeId, Enumerable.Empty<IDatatypeItem>())
                { Status = new PayloadUnit.NotApplicable() } };
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitFailureAsync(Type datatypeType,
            TransmissionConfiguration configuration, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            var (datatypeId, _) = GetIdAndParser(datatypeType);
            // A failure report has the same shape as a not-applicable one: an empty item list that
            // differs only by status.
            var payloadUnits = new[] { new PayloadUnit(datatypeId, Enumerable.Empty<IDatatypeItem>())
                { Status = new PayloadUnit.Failure() } };
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitFailureAsync<T>(TransmissionConfiguration configuration, CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new()
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            var (datatypeId, _) = GetIdAndParser<T>();
            var payloadUnits = new[] { new PayloadUnit(datatypeId, Enumerable.Empty<IDatatypeItem>())
                { Status = new PayloadUnit.Failure() } };
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionId> TransmitAsync(IEnumerable<PayloadUnit> payloadUnits,
            TransmissionConfiguration configuration, CancellationToken ct)
        {
            // Payload units are forwarded as given. Unlike the typed overloads, no status or
            // datatype ID is set here, so the caller must set them.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            return await TransmitInternalAsync(payloadUnits, configuration, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<TransmissionStatus>> GetCurrentTransmissionStatusAsync(CancellationToken ct)
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            // Results are limited to this client's transmissions by passing ClientAppId.
            return await RequestHandler.GetCurrentTransmissionStatusAsync(ClientAppId, ct).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<TransmissionStatus> QueryCurrentTransmissionStatusAsync(TransmissionId transmissionId, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            // The query is made under this client's ClientAppId together with the given
            // transmission ID.
            return await RequestHandler.QueryCurrentTransmissionStatusAsync(ClientAppId, transmissionId, ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// This is the single path through which every transmit overload reaches the service. It
        /// wraps the units with this client's identity and the given configuration.
        /// </summary>
        private async Task<TransmissionId> TransmitInternalAsync(IEnumerable<PayloadUnit> payloadUnits,
            TransmissionConfiguration configuration, CancellationToken ct)
        {
            // Product name and version come from the agent running this process, not from the
            // client. The cast throws InvalidCastException if that agent does not expose its
            // configuration.
            var agentConfig = ((IAgentConfigExposer)AgentInstance.Current).AgentConfig;
            var data = new TransmissionData(
                new ClientInformation(ClientAppId, agentConfig.ProductName, agentConfig.ProductVersion),
                configuration, payloadUnits);

            // The returned ID is the one later passed to status queries and to
            // TransmissionStateChanged handlers.
            return await RequestHandler.TransmitDataAsync(data, ct).ConfigureAwait(false);
        }

        private IDatatypeItem StampedDataToDatatypeItem(StampedDatatypeItem x)
        {
            // Maps a stamped item to its wire form by its runtime subtype. Any stamped subtype not
            // listed here is rejected with an ArgumentException.
            return x switch
            {
                StampedCollectionDatatypeItem collectionItem => collectionItem.ToCollectionDatatypeItem(),
                StampedAnalysisDatatypeItem analysisItem => analysisItem.ToAnalysisDatatypeItem(),
                StampedAlertDatatypeItem alertItem => alertItem.ToAlertDatatypeItem(),
                _ => throw new ArgumentException("Cannot send data of unknown type")
            };
        }

        /// <summary>
        /// Generic twin of the method above, with the same three accepted subtypes. A new stamped
        /// subtype has to be added to both switches.
        /// </summary>
        private IDatatypeItem StampedDataToDatatypeItem<T>(StampedDatatypeItem<T> x)
            where T : class, IMessage<T>, IMetadataProvider<IDatatypeMetadata>, new()
        {
            return x switch
            {
                StampedCollectionDatatypeItem collectionItem => collectionItem.ToCollectionDatatypeItem(),
                StampedAnalysisDatatypeItem analysisItem => analysisItem.ToAnalysisDatatypeItem(),
                StampedAlertDatatypeItem alertItem => alertItem.ToAlertDatatypeItem(),
                _ => throw new ArgumentException("Cannot send data of unknown type")
            };
        }

        /// <summary>
        /// Raises TransmissionStateChanged for one status update. Handlers run one after another on
        /// the caller's thread. A handler that throws is logged as a warning and the exception
        /// never reaches the caller.
        /// </summary>
        internal void NotifyClient(TransmissionId id, Transmitter transmitter, TransmissionState state)
        {
            // Copy the invocation list before iterating, so handlers added or removed during
            // notification do not change this loop. Each handler is called on its own so that one
            // that throws cannot stop the rest from being notified.
            List<Delegate> invocationList = TransmissionStateChanged?.GetInvocationList()?.ToList();
            // A null list means no handlers are subscribed, so the state change is dropped without
            // logging.
            if (invocationList == null)
            {
                return;
            }
            foreach (Delegate toCall in invocationList)
            {
                try
                {
                    // can log issue and continue to fire off for other listeners. Specific
                    // failure type of exception doesn't matter too much since all of them need
                    // to be handled the same way, which is the exact reason we need this
                    toCall.DynamicInvoke(id, transmitter, state);
                }
                catch (Exception ex)
                {
                    Log.Warning($"A client notification delegate threw an exception: {ex}");
                }
            }
        }

        /// <summary>
        /// Adapts service status pushes to the SDK event. Only OnNext forwards anything. Completion
        /// and errors from the source are ignored, so handlers are never told that the stream
        /// ended.
        /// </summary>
        private class TransmissionStateObserver : IObserver<TransmissionStatus>
        {
            private readonly TransmissionClientSdk _sdk;

            public TransmissionStateObserver(TransmissionClientSdk sdk)
            {
                _sdk = sdk;
            }


            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void OnNext(TransmissionStatus value)
            {
                // Forwards only the ID, transmitter and state. Any other fields of the status are
                // not passed on to handlers.
                _sdk.NotifyClient(value.Id, value.Transmitter, value.State);
            }
        }
    }
}
