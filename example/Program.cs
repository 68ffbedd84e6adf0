// Does the host agent's part: creates the Transmission service and the agent, loads the SDK
// plug-in, transmits a few items through it, lets the service send them, and stops the plug-in.
using System;
using System.Linq;
using System.Threading;
using Example;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Client.Transmission;
using Torritix.TechHub.Common;
using Torritix.TechHub.Transmission;

var service = new TransmissionService();
// The service is the agent's only plug-in, served by the id in its [DtpPlugin] attribute; creating
// the agent also makes it AgentInstance.Current.
var sdk = new TransmissionClientSdk(new AgentInstance(new AgentConfig("Example Product", "1.0.0"), service));
sdk.TransmissionStateChanged += (id, transmitter, state) => Console.WriteLine($"changed: {id.Value} via {transmitter.Name} is {state}");
sdk.OnStartPlugin();

var ct = CancellationToken.None;
var configuration = new TransmissionConfiguration(new Transmitter("Default"));
var now = DateTimeOffset.UtcNow;
var data = await sdk.TransmitDataAsync(new StampedDatatypeItem<DiskUsage>[]
{
    new StampedCollectionDatatypeItem<DiskUsage>(new DiskUsage { Drive = "C:", FreeBytes = 52_000_000_000 }, now),
    new StampedAlertDatatypeItem<DiskUsage>(new DiskUsage { Drive = "D:", FreeBytes = 120_000_000 }, now),
}, configuration, ct);
var failure = await sdk.TransmitFailureAsync(typeof(DiskUsage), configuration, ct);
Console.WriteLine($"transmitted: {data.Value} (data), {failure.Value} (failure)");

// Nothing is sent yet, so both transmissions above are still queued and listed here.
foreach (var status in await sdk.GetCurrentTransmissionStatusAsync(ct))
{
    Console.WriteLine($"pending: {status.Id.Value} via {status.Transmitter.Name} is {status.State}");
}
// Marks every queued transmission Sent, so the query below gives Sent and the pending count
// printed after it is 0.
service.SendPending();
Console.WriteLine($"queried: {data.Value} is {(await sdk.QueryCurrentTransmissionStatusAsync(data, ct)).State}");
Console.WriteLine($"pending after send: {(await sdk.GetCurrentTransmissionStatusAsync(ct)).Count()}");

sdk.OnStopPlugin();
