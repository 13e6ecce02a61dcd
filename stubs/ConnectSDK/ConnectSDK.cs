// Stand-in for the Caltetix cloud SDK (ConnectSDK) and the service behind it, a server that commands phones.
// Not the service: it keeps the service's state in memory, read from a data file (ConnectService.Load).
// Every request asks the token provider for its token and is refused unless the sign-in stand-in issued
// it and it has not expired. Call events are never made up here: whoever plays the network publishes them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectSDK.AddressBook.Models.V3;
using ConnectSDK.Common;
using ConnectSDK.Common.Exceptions;
using ConnectSDK.Voice.Models.V2.Calls;
using Newtonsoft.Json;
using UC.Common.OAuth;

namespace ConnectSDK.Common
{
    public interface IAuthorizationTokenProvider
    {
        Task<string> GetToken(string scope);
    }
}

namespace ConnectSDK.Common.Exceptions
{
    public class AuthorizeException : Exception
    {
        public AuthorizeException(string message) : base(message)
        {
        }
    }
}

namespace ConnectSDK.AddressBook.Models.V3
{
    public enum Fields { PbxExtension, ImAddress }

    public class Contact
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }

        public string Department { get; set; }

        public Pbx Pbx { get; set; }

        public Messaging Messaging { get; set; }

        public List<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();
    }

    public class Pbx
    {
        public string Extension { get; set; }
    }

    public class Messaging
    {
        public string Jid { get; set; }
    }

    public class PhoneNumber
    {
        public string InternationalFormatNumber { get; set; }
    }

    public class ContactsResponse
    {
        public Contact[] Results { get; set; }
    }
}

namespace ConnectSDK.Voice.Models.V2.Calls
{
    public class CallParty
    {
        public string PhoneNumber { get; set; }

        public string DisplayName { get; set; }
    }

    public class CallEvent
    {
        public string EventType { get; set; }

        public string CallId { get; set; }

        public string CallType { get; set; }

        public string CallDirection { get; set; }

        public CallParty Caller { get; set; }
    }

    public class Hub
    {
        public string Id { get; set; }

        /// <summary>
        /// ISO 8601, in UTC.
        /// </summary>
        public string WhenExpired { get; set; }
    }

    public class ClickToCallDevice
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class DevicesResponse
    {
        public ClickToCallDevice[] ClickToCallDevices { get; set; }
    }

    public class MakeCallBody
    {
        public MakeCallBody(string deviceId, string destination, string callType, string callerId, string metadata)
        {
            DeviceId = deviceId;
            Destination = destination;
            CallType = callType;
        }

        public string DeviceId { get; }

        public string Destination { get; }

        public string CallType { get; }
    }

    public class MakeCallResponse
    {
        public string CallId { get; set; }
    }

    public class TransferCallBody
    {
        public TransferCallBody(string destination, string metadata)
        {
            Destination = destination;
        }

        public string Destination { get; }
    }

    public class MergeCallBody
    {
        public MergeCallBody(string callId, string metadata)
        {
            CallId = callId;
        }

        public string CallId { get; }
    }
}

namespace ConnectSDK
{
    public class UnifiedClient
    {
        public UnifiedClient(IAuthorizationTokenProvider tokenProvider)
        {
            AddressBookClient = new AddressBookClient(tokenProvider);
            VoiceClient = new VoiceClient(tokenProvider);
        }

        public AddressBookClient AddressBookClient { get; }

        public VoiceClient VoiceClient { get; }
    }

    public class AddressBookClient
    {
        private readonly IAuthorizationTokenProvider _tokenProvider;

        public AddressBookClient(IAuthorizationTokenProvider tokenProvider)
        {
            _tokenProvider = tokenProvider;
        }

        public async Task<Contact> GetUserDetails(Fields fields)
        {
            await ConnectService.Authorize(_tokenProvider);
            return ConnectService.User;
        }

        public async Task<ContactsResponse> GetContacts(Fields fields)
        {
            await ConnectService.Authorize(_tokenProvider);
            return new ContactsResponse { Results = ConnectService.Contacts };
        }
    }

    public class VoiceClient
    {
        public VoiceClient(IAuthorizationTokenProvider tokenProvider)
        {
            CallsClient = new CallsClient(tokenProvider);
        }

        public CallsClient CallsClient { get; }
    }

    /// <summary>
    /// Subscriptions and calls. Each request writes one console line with its arguments.
    /// </summary>
    public class CallsClient
    {
        private readonly IAuthorizationTokenProvider _tokenProvider;

        public CallsClient(IAuthorizationTokenProvider tokenProvider)
        {
            _tokenProvider = tokenProvider;
        }

        public async Task<DevicesResponse> GetDevices()
        {
            await Request(nameof(GetDevices));
            return new DevicesResponse { ClickToCallDevices = ConnectService.Devices };
        }

        public async Task<Hub> CreateSubscription(Action<CallEvent> callback)
        {
            var subscription = new Subscription { Id = ConnectService.NewId("hub-"), Callback = callback };
            await Request(nameof(CreateSubscription), subscription.Id);
            ConnectService.Subscriptions[subscription.Id] = subscription;
            return subscription.Extend();
        }

        public async Task<Hub> RenewSubscription(string id)
        {
            await Request(nameof(RenewSubscription), id);
            return ConnectService.Find(ConnectService.Subscriptions, id).Extend();
        }

        public async Task DeleteSubscription(string id)
        {
            await Request(nameof(DeleteSubscription), id);
            ConnectService.Subscriptions.TryRemove(id, out _);
        }

        public async Task<MakeCallResponse> MakeCall(MakeCallBody body)
        {
            var id = ConnectService.NewId("call-");
            await Request(nameof(MakeCall), body.DeviceId, body.Destination, id);
            ConnectService.Calls[id] = new ServiceCall { EndpointId = body.DeviceId, Number = body.Destination };
            return new MakeCallResponse { CallId = id };
        }

        public async Task TerminateCall(string callId, string reason)
        {
            await Request(nameof(TerminateCall), callId);
            ConnectService.Find(ConnectService.Calls, callId);
            ConnectService.Calls.TryRemove(callId, out _);
        }

        public async Task TransferCall(string callId, TransferCallBody body)
        {
            await Request(nameof(TransferCall), callId, body.Destination);
            ConnectService.Find(ConnectService.Calls, callId).TransferredTo = body.Destination;
        }

        public async Task MergeCall(string callId, MergeCallBody body)
        {
            await Request(nameof(MergeCall), callId, body.CallId);
            ConnectService.Find(ConnectService.Calls, body.CallId);
            ConnectService.Find(ConnectService.Calls, callId).MergedWith = body.CallId;
        }

        private async Task Request(string name, params string[] arguments)
        {
            await ConnectService.Authorize(_tokenProvider);
            Console.WriteLine("service: " + name + " " + string.Join(" ", arguments));
        }
    }

    public class Subscription
    {
        public string Id { get; set; }

        public Action<CallEvent> Callback { get; set; }

        public DateTime Expiry { get; set; }

        internal Hub Extend()
        {
            Expiry = DateTime.UtcNow + ConnectService.SubscriptionLifetime;
            return new Hub { Id = Id, WhenExpired = Expiry.ToString("o") };
        }
    }

    /// <summary>
    /// A call that the service knows: one made through it, or one of a published event.
    /// </summary>
    public class ServiceCall
    {
        public string EndpointId { get; set; }

        public string Number { get; set; }

        public string TransferredTo { get; set; }

        public string MergedWith { get; set; }
    }

    /// <summary>
    /// The service's state: the user, the address book and the click-to-call devices from the data file,
    /// the live subscriptions and the calls.
    /// </summary>
    public static class ConnectService
    {
        private static int _lastId;

        public static Contact User { get; private set; }

        public static Contact[] Contacts { get; private set; }

        public static ClickToCallDevice[] Devices { get; private set; }

        public static TimeSpan SubscriptionLifetime { get; set; } = TimeSpan.FromHours(1);

        public static ConcurrentDictionary<string, Subscription> Subscriptions { get; } = new ConcurrentDictionary<string, Subscription>();

        public static ConcurrentDictionary<string, ServiceCall> Calls { get; } = new ConcurrentDictionary<string, ServiceCall>();

        /// <summary>
        /// Reads the data file, and starts with no subscription and no call.
        /// </summary>
        public static void Load(string path)
        {
            var data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(path));
            (User, Contacts, Devices) = (data.User, data.Contacts, data.Devices);
            Subscriptions.Clear();
            Calls.Clear();
        }

        /// <summary>
        /// Plays the network: pushes the event to every live subscription.
        /// </summary>
        public static void Publish(CallEvent evt)
        {
            Calls.TryAdd(evt.CallId, new ServiceCall { Number = evt.Caller?.PhoneNumber });
            foreach (var subscription in Subscriptions.Values.Where(s => s.Expiry > DateTime.UtcNow))
                subscription.Callback(evt);
        }

        internal static async Task Authorize(IAuthorizationTokenProvider tokenProvider)
        {
            if (!OAuthProvider.Default.IsValid(await tokenProvider.GetToken(null)))
                throw new AuthorizeException("The access token is not valid.");
        }

        internal static T Find<T>(ConcurrentDictionary<string, T> items, string id) =>
            items.TryGetValue(id, out var item) ? item : throw new ArgumentException("Unknown id: " + id);

        internal static string NewId(string prefix) => prefix + Interlocked.Increment(ref _lastId);

        private class Data
        {
            public Contact User { get; set; }

            public Contact[] Contacts { get; set; }

            public ClickToCallDevice[] Devices { get; set; }
        }
    }
}
