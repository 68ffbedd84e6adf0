// Stand-in for the DTP Transmission plug-in, the service that the agent serves to client SDKs: it
// keeps each client's transmissions, queues each until SendPending sends what it holds, and pushes
// each state change to the observers subscribed for the client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Transmission;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Transmission
{
    [DtpPlugin("{1c7af1c7-95e9-4db4-b049-7350c2f82a2a}", "DTP Transmission", "Stand-in for the DTP Transmission service")]
    public sealed class TransmissionService : IClientRequestHandler
    {
        private readonly object _gate = new();
        private readonly Dictionary<TransmissionId, (TransmissionData Data, TransmissionState State)> _transmissions = new();
        private readonly Dictionary<string, List<IObserver<TransmissionStatus>>> _observers = new();

        /// <summary>
        /// What the service took for a transmission, its items read once as they were handed over
        /// </summary>
        public TransmissionData Received(TransmissionId id)
        {
            lock (_gate)
            {
                return _transmissions[id].Data;
            }
        }

        public Task<TransmissionId> TransmitDataAsync(TransmissionData data, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var units = data.PayloadUnits.Select(u => new PayloadUnit(u.DatatypeId, u.Items.ToList()) { Status = u.Status }).ToList();
            var id = new TransmissionId(Guid.NewGuid());
            lock (_gate)
            {
                _transmissions[id] = (data with { PayloadUnits = units }, TransmissionState.Queued);
                Notify(id);
            }
            return Task.FromResult(id);
        }

        /// <summary>
        /// Sends every queued transmission
        /// </summary>
        public void SendPending()
        {
            lock (_gate)
            {
                foreach (var id in _transmissions.Where(t => t.Value.State == TransmissionState.Queued).Select(t => t.Key).ToList())
                {
                    _transmissions[id] = (_transmissions[id].Data, TransmissionState.Sent);
                    Notify(id);
                }
            }
        }

        public Task<TransmissionStatus> QueryCurrentTransmissionStatusAsync(string clientAppId, TransmissionId id, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                return _transmissions.TryGetValue(id, out var t) && t.Data.ClientInformation.ClientAppId == clientAppId
                    ? Task.FromResult(StatusOf(id))
                    : throw new KeyNotFoundException($"Client {clientAppId} has no transmission {id}");
            }
        }

        public Task<IEnumerable<TransmissionStatus>> GetCurrentTransmissionStatusAsync(string clientAppId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                return Task.FromResult<IEnumerable<TransmissionStatus>>(_transmissions
                    .Where(t => t.Value.State == TransmissionState.Queued && t.Value.Data.ClientInformation.ClientAppId == clientAppId)
                    .Select(t => StatusOf(t.Key)).ToList());
            }
        }

        public Task SubscribeForNotificationsAsync(string clientAppId, IObserver<TransmissionStatus> observer, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                _observers.TryAdd(clientAppId, new());
                _observers[clientAppId].Add(observer);
            }
            return Task.CompletedTask;
        }

        public Task UnsubscribeForNotificationsAsync(string clientAppId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                _observers.Remove(clientAppId);
            }
            return Task.CompletedTask;
        }

        private TransmissionStatus StatusOf(TransmissionId id) =>
            new(id, _transmissions[id].Data.Configuration.Transmitter, _transmissions[id].State);

        private void Notify(TransmissionId id)
        {
            var status = StatusOf(id);
            foreach (var observer in _observers.GetValueOrDefault(_transmissions[id].Data.ClientInformation.ClientAppId, []).ToList())
            {
                observer.OnNext(status);
            }
        }
    }
}
