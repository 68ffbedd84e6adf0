// Stand-in for the Transmission service's contract: the types that a client hands over and gets
// back, the stamped datatype items and their wire form, and the service's request handler.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Transmission;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public readonly record struct TransmissionId(Guid Value);
}

namespace Torritix.TechHub.Transmission
{
    /// <summary>
    /// The channel that sends a transmission
    /// </summary>
    public sealed record Transmitter(string Name);

    public sealed record TransmissionConfiguration(Transmitter Transmitter);

    public enum TransmissionState
    {
        Queued,
        Sent
    }

    public sealed record TransmissionStatus(TransmissionId Id, Transmitter Transmitter, TransmissionState State);
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// The wire form of a datatype item: its stamp and its message's bytes
    /// </summary>
    public interface IDatatypeItem
    {
        DateTimeOffset Stamp { get; }
        ByteString Data { get; }
    }

    public sealed record CollectionDatatypeItem(DateTimeOffset Stamp, ByteString Data) : IDatatypeItem;

    public sealed record AnalysisDatatypeItem(DateTimeOffset Stamp, ByteString Data) : IDatatypeItem;

    public sealed record AlertDatatypeItem(DateTimeOffset Stamp, ByteString Data) : IDatatypeItem;

    /// <summary>
    /// A message of a datatype with the time it was stamped at
    /// </summary>
    public abstract class StampedDatatypeItem
    {
        protected StampedDatatypeItem(IMessage message, DateTimeOffset stamp)
        {
            Message = message;
            Stamp = stamp;
        }

        public IMessage Message { get; }

        public DateTimeOffset Stamp { get; }
    }

    /// <summary>
    /// A stamped item whose message is of the datatype T; each kind has a twin that implements it
    /// </summary>
    public interface StampedDatatypeItem<T> where T : IMessage<T>
    {
    }

    public class StampedCollectionDatatypeItem(IMessage message, DateTimeOffset stamp) : StampedDatatypeItem(message, stamp)
    {
        public CollectionDatatypeItem ToCollectionDatatypeItem() => new(Stamp, Message.ToByteString());
    }

    public class StampedAnalysisDatatypeItem(IMessage message, DateTimeOffset stamp) : StampedDatatypeItem(message, stamp)
    {
        public AnalysisDatatypeItem ToAnalysisDatatypeItem() => new(Stamp, Message.ToByteString());
    }

    public class StampedAlertDatatypeItem(IMessage message, DateTimeOffset stamp) : StampedDatatypeItem(message, stamp)
    {
        public AlertDatatypeItem ToAlertDatatypeItem() => new(Stamp, Message.ToByteString());
    }

    public sealed class StampedCollectionDatatypeItem<T>(T message, DateTimeOffset stamp)
        : StampedCollectionDatatypeItem(message, stamp), StampedDatatypeItem<T> where T : IMessage<T>;

    public sealed class StampedAnalysisDatatypeItem<T>(T message, DateTimeOffset stamp)
        : StampedAnalysisDatatypeItem(message, stamp), StampedDatatypeItem<T> where T : IMessage<T>;

    public sealed class StampedAlertDatatypeItem<T>(T message, DateTimeOffset stamp)
        : StampedAlertDatatypeItem(message, stamp), StampedDatatypeItem<T> where T : IMessage<T>;
}

namespace Torritix.TechHub.Common.PluginInterfaces.Transmission
{
    public sealed record ClientInformation(string ClientAppId, string ProductName, string ProductVersion);

    /// <summary>
    /// The items of one datatype, with what the client reports about them
    /// </summary>
    public sealed class PayloadUnit(string datatypeId, IEnumerable<IDatatypeItem> items)
    {
        public string DatatypeId { get; } = datatypeId;

        public IEnumerable<IDatatypeItem> Items { get; } = items;

        public PayloadStatus Status { get; set; }

        public abstract class PayloadStatus
        {
        }

        public sealed class Success : PayloadStatus
        {
        }

        public sealed class NotApplicable : PayloadStatus
        {
        }

        public sealed class Failure : PayloadStatus
        {
        }
    }

    public sealed record TransmissionData(ClientInformation ClientInformation, TransmissionConfiguration Configuration,
        IEnumerable<PayloadUnit> PayloadUnits);

    /// <summary>
    /// The requests that the Transmission service takes from client SDKs
    /// </summary>
    public interface IClientRequestHandler
    {
        Task<TransmissionId> TransmitDataAsync(TransmissionData data, CancellationToken ct);

        Task<TransmissionStatus> QueryCurrentTransmissionStatusAsync(string clientAppId, TransmissionId id, CancellationToken ct);

        /// <summary>
        /// Gets the client's transmissions that are not sent yet
        /// </summary>
        Task<IEnumerable<TransmissionStatus>> GetCurrentTransmissionStatusAsync(string clientAppId, CancellationToken ct);

        /// <summary>
        /// Pushes each state change of the client's transmissions to the observer
        /// </summary>
        Task SubscribeForNotificationsAsync(string clientAppId, IObserver<TransmissionStatus> observer, CancellationToken ct);

        Task UnsubscribeForNotificationsAsync(string clientAppId, CancellationToken ct);
    }
}
