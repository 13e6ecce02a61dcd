// Stand-in for the host program's framework (UC.Common): the device features, the call hub and the call base.
// Not the host itself: only what the plug-in calls, doing its work plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Contacts;

namespace UC.Common.Device.Features
{
    public enum CallState { Idle, Offered, Ringing, Originating, Originated, Completed, Busy }

    public enum CallDirection { Incoming, Outgoing }

    [Flags]
    public enum CallAction
    {
        None = 0, Answer = 1, Reject = 2, Redirect = 4, Hangup = 8, Hold = 16, Resume = 32,
        Transfer = 64, ConsultationCall = 128, Park = 256, Conference = 512, Record = 1024
    }

    public enum UpdateResult { Unchanged, StateChanged }

    public class PreparedNumber
    {
        public PreparedNumber(string dialString)
        {
            DialString = dialString;
        }

        public string DialString { get; }
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string hostId, CallState state)
        {
            HostId = hostId;
            State = state;
        }

        public string HostId { get; }

        public CallState State { get; }

        public CallDirection? Direction { get; set; }

        public Contact Caller { get; set; }

        public Contact Called { get; set; }

        public string EndpointReplace { get; set; }

        public bool IsCallerOwner { get; set; }

        public bool IsCalledOwner { get; set; }

        public object Data { get; set; }
    }

    public interface ITelephonyFeature : IFeature
    {
        Call CreateCall(CallUpdateInfo info);
    }

    /// <summary>
    /// A call as the host keeps it: what its updates said last, a side left out keeping its value.
    /// </summary>
    public class Call
    {
        protected Call(ITelephonyFeature parent, CallUpdateInfo info)
        {
            Parent = parent;
            HostId = info.HostId;
            Apply(info);
        }

        public ITelephonyFeature Parent { get; }

        public string HostId { get; }

        public CallState CallState { get; private set; }

        public CallDirection? Direction { get; private set; }

        public Contact Caller { get; private set; }

        public Contact Called { get; private set; }

        public bool IsCallerOwner { get; private set; }

        public bool IsCalledOwner { get; private set; }

        public virtual CallAction Actions => CallState switch
        {
            CallState.Offered or CallState.Ringing => CallAction.Answer | CallAction.Reject | CallAction.Redirect,
            CallState.Originating or CallState.Originated => CallAction.Hangup,
            CallState.Completed => CallAction.Hangup | CallAction.Hold | CallAction.Transfer | CallAction.ConsultationCall
                | CallAction.Park | CallAction.Conference | CallAction.Record,
            CallState.Busy => CallAction.Hangup | CallAction.Resume | CallAction.Transfer | CallAction.Conference,
            _ => CallAction.None
        };

        public virtual UpdateResult Update(CallUpdateInfo info)
        {
            var old = CallState;
            Apply(info);
            return old == CallState ? UpdateResult.Unchanged : UpdateResult.StateChanged;
        }

        private void Apply(CallUpdateInfo info)
        {
            CallState = info.State;
            Direction = info.Direction ?? Direction;
            Caller = info.Caller ?? Caller;
            Called = info.Called ?? Called;
            IsCallerOwner = info.IsCallerOwner;
            IsCalledOwner = info.IsCalledOwner;
        }
    }

    /// <summary>
    /// The calls of one telephony feature, by host id.
    /// </summary>
    public class CallHub
    {
        private readonly Dictionary<string, Call> _calls = new Dictionary<string, Call>();
        private readonly ITelephonyFeature _feature;

        public CallHub(ITelephonyFeature feature)
        {
            _feature = feature;
        }

        public Call[] Calls
        {
            get
            {
                lock (_calls) return _calls.Values.ToArray();
            }
        }

        public Call UpdateCall(CallUpdateInfo info)
        {
            lock (_calls)
            {
                if (_calls.TryGetValue(info.HostId, out var call))
                    call.Update(info);
                else
                    _calls[info.HostId] = call = _feature.CreateCall(info);
                return call;
            }
        }

        public void RemoveCallByHostId(string hostId)
        {
            lock (_calls) _calls.Remove(hostId);
        }
    }

    public abstract class TelephonyFeature<TDevice> : ITelephonyFeature where TDevice : DeviceBase
    {
        protected TelephonyFeature(TDevice device)
        {
            Device = device;
            CallHub = new CallHub(this);
        }

        public TDevice Device { get; }

        public CallHub CallHub { get; }

        public Task<Call> MakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint) => InnerMakeCallAsync(destination, dialingEndpoint);

        public abstract Call CreateCall(CallUpdateInfo info);

        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);

        public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);

        public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);

        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);

        public abstract Task Hangup(Call call);

        public abstract Task Hold(Call call);

        protected abstract Task InnerUnhold(Call call);

        public abstract Task Deflect(Call call, PreparedNumber destination);

        public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);

        public abstract Task TransferComplete(Call heldcall, Call call);

        public abstract Task Conference(Call heldcall, Call call);
    }

    public class Peer
    {
        public Peer(IFeature feature, string id, Contact contact, string imAddress, string email)
        {
            Feature = feature;
            Id = id;
            Contact = contact;
            ImAddress = imAddress;
            Email = email;
        }

        public IFeature Feature { get; }

        public string Id { get; }

        public Contact Contact { get; }

        public string ImAddress { get; }

        public string Email { get; }
    }

    public class PeerProfile
    {
        public string Fullname { get; set; }
    }

    public class MonitorResult
    {
    }

    public abstract class PeerFeature<TDevice> : IFeature, IDisposable where TDevice : DeviceBase
    {
        protected PeerFeature(TDevice device)
        {
            Device = device;
        }

        public TDevice Device { get; }

        public abstract Task<PeerProfile> FetchMyProfile();

        public abstract Task<PeerProfile> FetchPeerProfile(Peer peer);

        protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);

        protected abstract Task InnerUnmonitorPeer(Peer peer);

        public abstract Task<Peer[]> FetchPeers();

        public abstract Task<Peer> FetchPeerById(string id);

        public virtual void Dispose()
        {
        }
    }

    public class CallHistoryItem
    {
    }

    public abstract class CallHistoryFeature<TDevice> : IFeature where TDevice : DeviceBase
    {
        protected CallHistoryFeature(TDevice device)
        {
            Device = device;
        }

        public TDevice Device { get; }

        public abstract Task<CallHistoryItem[]> FetchCallHistory();
    }
}
