using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Google.Protobuf;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Client.Transmission;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Transmission;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Transmission;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the SDK to the agent and the Transmission service as the example does. The agent of
    /// the process is static, so these tests run one after another in this one class.
    /// </summary>
    public sealed class TransmissionClientSdkTests
    {
        private static readonly CancellationToken Ct = CancellationToken.None;
        private readonly TransmissionService _service = new();
        private readonly AgentInstance _agent;
        private readonly TransmissionClientSdk _sdk;
        private readonly TransmissionConfiguration _configuration = new(new Transmitter("Default"));
        private readonly StringWriter _log = new();
        /// <summary>
        /// One stamp for every item, so AssertItemsOfEachKind can compare each wire item's Stamp to
        /// it.
        /// </summary>
        private readonly DateTimeOffset _stamp = DateTimeOffset.UtcNow;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; Console.Error
        /// is process-wide, so each test points it at its own writer, and the new AgentInstance
        /// becomes the static AgentInstance.Current, replacing any agent that an earlier test set.
        /// </summary>
        public TransmissionClientSdkTests()
        {
            Console.SetError(_log);
            _agent = new AgentInstance(new AgentConfig("Product", "1.2.3"), _service);
            _sdk = new TransmissionClientSdk(_agent);
        }

        [Fact]
        public async Task TransmitsTypedItemsOfEachKind()
        {
            var id = await _sdk.TransmitDataAsync(new StampedDatatypeItem<DiskUsage>[]
            {
                new StampedCollectionDatatypeItem<DiskUsage>(Usage("C:"), _stamp),
                new StampedAnalysisDatatypeItem<DiskUsage>(Usage("D:"), _stamp),
                new StampedAlertDatatypeItem<DiskUsage>(Usage("E:"), _stamp),
            }, _configuration, Ct);

            var data = _service.Received(id);
            // The product name and version must come from the AgentConfig built in the
            // constructor.
            Assert.Equal(new ClientInformation("{9ffe3dcc-43c9-422d-bf91-1d76216c2382}", "Product", "1.2.3"), data.ClientInformation);
            Assert.Same(_configuration, data.Configuration);
            AssertItemsOfEachKind(Assert.Single(data.PayloadUnits));
        }

        [Fact]
        public async Task TransmitsItemsOfADatatypeGivenAsAType()
        {
            var id = await _sdk.TransmitDataAsync(typeof(DiskUsage), new StampedDatatypeItem[]
            {
                new StampedCollectionDatatypeItem(Usage("C:"), _stamp),
                new StampedAnalysisDatatypeItem(Usage("D:"), _stamp),
                new StampedAlertDatatypeItem(Usage("E:"), _stamp),
            }, _configuration, Ct);

            // The untyped overload takes the datatype from the Type and must give the same unit as
            // the typed overload.
            AssertItemsOfEachKind(Assert.Single(_service.Received(id).PayloadUnits));
        }

        [Fact]
        public async Task ReportsADatatypeAsNotApplicable()
        {
            // Both overloads must give a report-only unit: the DiskUsage datatype id, the named
            // status and no items.
            AssertReportOnly<PayloadUnit.NotApplicable>(await _sdk.TransmitNotApplicableAsync<DiskUsage>(_configuration, Ct));
            AssertReportOnly<PayloadUnit.NotApplicable>(await _sdk.TransmitNotApplicableAsync(typeof(DiskUsage), _configuration, Ct));
        }

        [Fact]
        public async Task ReportsThatADatatypeCannotBeCollected()
        {
            AssertReportOnly<PayloadUnit.Failure>(await _sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct));
            AssertReportOnly<PayloadUnit.Failure>(await _sdk.TransmitFailureAsync(typeof(DiskUsage), _configuration, Ct));
        }

        [Fact]
        public async Task TransmitsPayloadUnitsAsGiven()
        {
            // A unit built by hand, with a datatype id and a status that the SDK must pass on
            // unchanged.
            var unit = new PayloadUnit("other.datatype", new IDatatypeItem[] { new AlertDatatypeItem(_stamp, ByteString.CopyFromUtf8("x")) })
                { Status = new PayloadUnit.Success() };

            var id = await _sdk.TransmitAsync(new[] { unit }, _configuration, Ct);

            var received = Assert.Single(_service.Received(id).PayloadUnits);
            Assert.Equal(unit.DatatypeId, received.DatatypeId);
            // Status must be the very object given, while Items is compared element by element:
            // the service copies the items into a new list when it takes them.
            Assert.Same(unit.Status, received.Status);
            Assert.Equal(unit.Items, received.Items);
        }

        [Fact]
        public async Task QueriesTheStatusOfATransmission()
        {
            var id = await _sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct);
            Assert.Equal(new TransmissionStatus(id, _configuration.Transmitter, TransmissionState.Queued),
                await _sdk.QueryCurrentTransmissionStatusAsync(id, Ct));

            _service.SendPending();

            // After SendPending the same query must show Sent.
            Assert.Equal(TransmissionState.Sent, (await _sdk.QueryCurrentTransmissionStatusAsync(id, Ct)).State);
        }

        [Fact]
        public async Task ListsOnlyPendingTransmissions()
        {
            // The first transmission is sent before the second is made, so only the second may be
            // listed.
            await _sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct);
            _service.SendPending();
            var pending = await _sdk.TransmitNotApplicableAsync<DiskUsage>(_configuration, Ct);

            Assert.Equal(new[] { new TransmissionStatus(pending, _configuration.Transmitter, TransmissionState.Queued) },
                await _sdk.GetCurrentTransmissionStatusAsync(Ct));
        }

        [Fact]
        public async Task TellsHandlersOfEachStateChange()
        {
            var changes = new List<TransmissionStatus>();
            _sdk.TransmissionStateChanged += (id, transmitter, state) => changes.Add(new(id, transmitter, state));
            _sdk.OnStartPlugin();

            var sent = await _sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct);
            _service.SendPending();

            Assert.Equal(new TransmissionStatus[] { new(sent, _configuration.Transmitter, TransmissionState.Queued),
                new(sent, _configuration.Transmitter, TransmissionState.Sent) }, changes);
        }

        [Fact]
        public async Task StopUnsubscribesOnlyWhenSubscribed()
        {
            var changes = 0;
            _sdk.TransmissionStateChanged += (_, _, _) => changes++;
            _sdk.OnStartPlugin();
            // Shares the client app id; stopped without a subscription, it must not unsubscribe it.
            new TransmissionClientSdk(_agent).OnStopPlugin();
            // Had the second SDK unsubscribed, the service would have dropped every observer under
            // the shared client app id and this Queued change would not arrive.
            await _sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct);
            Assert.Equal(1, changes);

            // After the stop, SendPending still moves the transmission to Sent, but no handler may
            // be called, so the count stays 1.
            _sdk.OnStopPlugin();
            _service.SendPending();

            Assert.Equal(1, changes);
        }

        [Fact]
        public async Task CancelledTokenOrMissingServiceFailsBeforeAPayloadIsBuilt()
        {
            // A null item list would throw ArgumentNullException once a payload is built.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => _sdk.TransmitDataAsync(typeof(DiskUsage), null, _configuration, new CancellationToken(true)));
            // The cancelled call must have queued nothing for this client.
            Assert.Empty(await _sdk.GetCurrentTransmissionStatusAsync(Ct));

            // An agent given no plug-ins serves null for any id, so this SDK has no request
            // handler and must throw InvalidOperationException.
            var unready = new TransmissionClientSdk(new AgentInstance(new AgentConfig("Product", "1.2.3")));
            await Assert.ThrowsAsync<InvalidOperationException>(() => unready.TransmitDataAsync(typeof(DiskUsage), null, _configuration, Ct));
        }

        [Fact]
        public async Task ItemOfAnUnknownKindIsRefusedByBothOverloads()
        {
            // Both overloads must refuse the item with ArgumentException, and neither may queue a
            // transmission.
            await Assert.ThrowsAsync<ArgumentException>(
                () => _sdk.TransmitDataAsync(new StampedDatatypeItem<DiskUsage>[] { new UnknownItem() }, _configuration, Ct));
            await Assert.ThrowsAsync<ArgumentException>(
                () => _sdk.TransmitDataAsync(typeof(DiskUsage), new[] { new UnknownItem() }, _configuration, Ct));
            Assert.Empty(await _sdk.GetCurrentTransmissionStatusAsync(Ct));
        }

        [Fact]
        public async Task AgentThatDoesNotExposeItsConfigurationIsRefused()
        {
            // BareAgent serves the service for any id but does not implement IAgentConfigExposer;
            // while it is the static current agent, transmitting is expected to fail with
            // InvalidCastException.
            AgentInstance.Current = new BareAgent(_service);
            var sdk = new TransmissionClientSdk(AgentInstance.Current);

            await Assert.ThrowsAsync<InvalidCastException>(() => sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct));
        }

        [Fact]
        public async Task ThrowingHandlerIsLoggedAndTheNextHandlerStillCalled()
        {
            var calls = 0;
            // The first handler throws; its message must reach the log while the second handler
            // still runs once, for the Queued change.
            _sdk.TransmissionStateChanged += (_, _, _) => throw new InvalidOperationException("handler failed");
            _sdk.TransmissionStateChanged += (_, _, _) => calls++;
            _sdk.OnStartPlugin();

            await _sdk.TransmitFailureAsync<DiskUsage>(_configuration, Ct);

            Assert.Equal(1, calls);
            Assert.Contains("handler failed", _log.ToString());
        }

        [Fact]
        public void FailedUnsubscribeIsLoggedAndStopGoesOn()
        {
            var agent = new BareAgent(_service);
            var sdk = new TransmissionClientSdk(agent);
            sdk.OnStartPlugin();
            // With the plug-in gone the agent serves null, so the unsubscribe at stop cannot reach
            // the service; OnStopPlugin must log this rather than throw.
            agent.Plugin = null;

            sdk.OnStopPlugin();

            Assert.Contains("Failed to unsubscribe", _log.ToString());
        }

        /// <summary>
        /// FreeBytes is fixed at 1; the tests tell items apart by Drive only.
        /// </summary>
        private static DiskUsage Usage(string drive) => new() { Drive = drive, FreeBytes = 1 };

        /// <summary>
        /// Expects one unit with the DiskUsage datatype id, a Success status and one wire item per
        /// stamped item, of the matching kind and in the given order; each item's bytes are parsed
        /// back into DiskUsage to check the drives.
        /// </summary>
        private void AssertItemsOfEachKind(PayloadUnit unit)
        {
            Assert.Equal("example.disk-usage", unit.DatatypeId);
            Assert.IsType<PayloadUnit.Success>(unit.Status);
            Assert.Equal(new[] { typeof(CollectionDatatypeItem), typeof(AnalysisDatatypeItem), typeof(AlertDatatypeItem) },
                unit.Items.Select(i => i.GetType()));
            Assert.Equal(new[] { "C:", "D:", "E:" }, unit.Items.Select(i => DiskUsage.Parser.ParseFrom(i.Data).Drive));
            Assert.All(unit.Items, i => Assert.Equal(_stamp, i.Stamp));
        }

        /// <summary>
        /// Expects a unit that only reports: the DiskUsage datatype id, a status of type TStatus
        /// and no items.
        /// </summary>
        private void AssertReportOnly<TStatus>(TransmissionId id)
        {
            var unit = Assert.Single(_service.Received(id).PayloadUnits);
            Assert.Equal("example.disk-usage", unit.DatatypeId);
            Assert.IsType<TStatus>(unit.Status);
            Assert.Empty(unit.Items);
        }

        /// <summary>
        /// Derives from the abstract StampedDatatypeItem directly, not from a collection, analysis
        /// or alert item, yet still passes as a StampedDatatypeItem&lt;DiskUsage&gt;.
        /// </summary>
        private sealed class UnknownItem() : StampedDatatypeItem(new DiskUsage(), DateTimeOffset.UtcNow), StampedDatatypeItem<DiskUsage>;

        /// <summary>
        /// Unlike AgentInstance, constructing it does not make it AgentInstance.Current, so a test
        /// that needs that sets it by hand.
        /// </summary>
        private sealed class BareAgent(object plugin) : IAgent
        {
            public object Plugin { get; set; } = plugin;

            /// <summary>
            /// Ignores the id: whatever Plugin holds, null included, is served for every id.
            /// </summary>
            public object GetPlugin(string id) => Plugin;
        }
    }
}
