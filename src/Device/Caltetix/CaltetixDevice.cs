/*
 * Connects a device to a cloud voice and address book service through a token-based client and a
 * call event subscription. It exposes telephony, peer and call history features over one guarded
 * session. InnerLoad turns the load config into login data, and KeepAliveProc then calls
 * AuthenticatedAsync, which keeps, renews or rebuilds the Session and sets the owner contacts.
 * Pushed call events enter ProcessEvent, are mapped to a call state and handed to the telephony
 * feature, which updates the call hub. Feature operations reach the client through locks on the
 * same session, and UnloadAsync removes the subscription and clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ConnectSDK;
using ConnectSDK.Common.Exceptions;
using ConnectSDK.Voice.Models.V2.Calls;
using Strings;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;
using Fields = ConnectSDK.AddressBook.Models.V3.Fields;

namespace Device.Caltetix
{
    [DeviceDescription("Caltetix", DeviceType = DeviceType.CaltetixDevice)]
    public class CaltetixDevice : DeviceBase, IDisposable
    {
        private readonly CaltetixTelephony _telephonyFeature;
        private readonly CaltetixPeers _sspFeature;
        private readonly CaltetixCallHistory _callHistory;
        /// <summary>
        /// The one shared session, null before the first successful sign-in and after UnloadAsync;
        /// every feature reaches the service client only through this wrapper's lock methods.
        /// </summary>
        private readonly AsyncLocked<Session> _session = new AsyncLocked<Session>();

        public CaltetixDevice() : base(DeviceType.CaltetixDevice)
        {
            _telephonyFeature = new CaltetixTelephony(this);
            _sspFeature = new CaltetixPeers(this);
            _callHistory = new CaltetixCallHistory(this);
        }

        /// <summary>
        /// Any feature type not handled here yields null, so callers must check the result.
        /// </summary>
        public override IFeature GetFeature(FeatureType type)
        {
            switch (type)
            {
                case FeatureType.Telephony:
                    return _telephonyFeature;
                case FeatureType.Ssp:
                    return _sspFeature;
                case FeatureType.CallHistory:
                    return _callHistory;
            }

            return null;
        }

        /// <summary>
        /// A true result means AuthenticatedAsync stored a fresh session, so the device is marked
        /// ready. A false result means the existing session was kept, and it is probed with a user
        /// lookup so that a broken connection surfaces as an exception.
        /// </summary>
        protected override async Task KeepAliveProc(KeepAliveState arg)
        {
            var cred = (LoginInfo)arg.InitialState;
            try
            {
                if (await AuthenticatedAsync(cred))
                {
                    ReadyState(true);
                }
                else
                {
                    await _session.ReaderLock(async session =>
                    {
                        await session.Client.AddressBookClient.GetUserDetails(Fields.ImAddress);
                    },true);
                }
            }
            catch (AuthorizeException)
            {
                // An authorization failure is only logged and not rethrown, and the session is
                // left unchanged.
                Console.WriteLine(StringTable.GetString15());
            }
            catch (Exception)
            {
                // Any other failure clears the session and marks the device not ready before the
                // error propagates to the caller.
                await UnloadAsync();
                throw;
            }
        }

        /// <summary>
        /// Runs inside the session's update lock and returns a pair: the bool result and the
        /// session to store. The result is false when the current session is kept, and true when a
        /// new client, subscription and owner contacts were built.
        /// </summary>
        private Task<bool> AuthenticatedAsync(LoginInfo cred) => _session.UpdateObjectForResult(async session =>
        {
            SimpleAuthorizationTokenProvider authProvider = null;
            if (session != null)
            {
                authProvider = session.TokenProvider;
                var tokenRefreshed = await authProvider.CheckToken();
                // Renewal is tried only when the token was not refreshed and the subscription
                // expires within 300 seconds. For example, an Expiry 3 minutes ahead (180 s)
                // triggers a renewal, while one 10 minutes ahead (600 s) does not.
                if (!tokenRefreshed && (session.Expiry - DateTime.UtcNow).TotalSeconds < 5.0 * 60)
                {
                    try
                    {
                        await session.RenewSubscription();
                    }
                    catch
                    {
                        // A failed renewal is treated like a refreshed token, which sends control
                        // to the rebuild path below instead of keeping the session.
                        tokenRefreshed = true;
                    }
                }

                if (!tokenRefreshed)
                {
                    // Keeps the existing session, with its subscription possibly renewed, and
                    // reports false, so no ready state is set by the caller.
                    return Tuple.Create(false, session);
                }
            }
            try
            {
                // On a rebuild the old subscription is deleted first. With no prior session there
                // is nothing to remove, and a removal error is ignored so that the rebuild goes
                // on.
                await (session?.RemoveSubscription() ?? Task.CompletedTask);
            }
            catch
            {
            }

            // A rebuild reuses the existing token provider. Only the first sign-in creates one
            // from the configured token.
            authProvider = authProvider ?? new SimpleAuthorizationTokenProvider(cred.Token);
            await authProvider.CheckToken();
            var client = new UnifiedClient(authProvider);
            // ProcessEvent is registered as the event callback here, before the user check, which
            // is why the catch below deletes this subscription again.
            var hub = await client.VoiceClient.CallsClient.CreateSubscription(ProcessEvent);

            ConnectSDK.AddressBook.Models.V3.Contact userDetails;
            try
            {
                userDetails = await client.AddressBookClient.GetUserDetails(Fields.ImAddress);
                // The signed-in account must match the configured user id; otherwise sign-in fails
                // with a user-facing error.
                if (userDetails.Id != cred.UserId) throw new UserFriendlyException(StringTable.GetString28());
            }
            catch
            {
                // The subscription of a session that is never stored is deleted again. A removal
                // error is swallowed, so that the first error is the one thrown.
                try
                {
                    await client.VoiceClient.CallsClient.DeleteSubscription(hub.Id);
                }
                catch
                {
                }
                throw;
            }
            var extension = userDetails.Pbx.Extension;
            var displayName = userDetails.DisplayName;
            var ddi = cred.ExternalTel;

            OwnerContactInt = CreateContact(new ContactInfo(extension, displayName, null)
            {
                InternalInfo = new ContactInfo.InternalContactInfo()
                {
                    Email = userDetails.Email,
                    Department = userDetails.Department,
                    ImAddress = userDetails.Messaging.Jid,
                    Ddi = ddi
                }
            });
            // The external owner contact uses the configured external number (ddi). The owner
            // flags in ReportCallEvent compare against the internal contact, whose extension
            // fills the owner's side of a call.
            OwnerContactExt = CreateContact(new ContactInfo(ddi, displayName, null));
            // The new session stores the client, provider, subscription and login data, and its
            // Expiry is taken from the subscription.
            return Tuple.Create(true, new Session(client, authProvider, hub, cred));
        });

        /// <summary>
        /// Every event is logged in full, then its event type is compared against table strings to
        /// pick a call state. A type that matches none of them changes no call.
        /// </summary>
        public void ProcessEvent(CallEvent evt)
        {
            DataLogger.Log(DeviceType.ToString(),DataDirection.Receive, evt.SerializeToJson(Newtonsoft.Json.Formatting.None));

            var eventType = evt.EventType;
            if (eventType == StringTable.GetString00() || eventType == StringTable.GetString01())
            {
                // Only the start events look at direction: a direction equal to the table string
                // gives Offered (incoming), and anything else, including null, gives Originated.
                var callState = evt.CallDirection == StringTable.GetString07() ? CallState.Offered : CallState.Originated;
                _telephonyFeature.ReportCallEvent(callState, evt);
            }
            else if (eventType == StringTable.GetString02() || eventType == StringTable.GetString04() || eventType == StringTable.GetString06())
            {
                _telephonyFeature.ReportCallEvent(CallState.Completed, evt);
            }
            else if (eventType == StringTable.GetString03())
            {
                _telephonyFeature.ReportCallEvent(CallState.Busy, evt);
            }
            else if (eventType == StringTable.GetString05())
            {
                _telephonyFeature.ReportCallEvent(CallState.Idle, evt);
            }
        }


        /// <summary>
        /// Only packs the load config into a LoginInfo. KeepAliveProc casts its state's
        /// InitialState back to this type, and a missing token entry in CustomData yields the
        /// dictionary default.
        /// </summary>
        protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
        {
            return Task.FromResult<object>(new LoginInfo()
            {
                UserId = cfg.UserId,
                Token = cfg.CustomData.GetValueOrDefault(StringTable.GetString08()),
                Host = cfg.Host,
                ExternalTel = cfg.ExternalTel
            });
        }

        protected override Task InnerUnload(bool reset) => UnloadAsync();

        /// <summary>
        /// The session's subscription is deleted, and setting the guarded session to null drops it.
        /// As on sign-in, a removal error is swallowed, so that it cannot keep the session.
        /// ReadyState(false) runs in finally, so the device is always marked not ready, even when
        /// clearing the session throws.
        /// </summary>
        private async Task UnloadAsync(HookState hookState = HookState.OnHook)
        {
            try
            {
                await _session.UpdateObject(async session =>
                {
                    try
                    {
                        await (session?.RemoveSubscription() ?? Task.CompletedTask);
                    }
                    catch
                    {
                    }
                    return null;
                });
            }
            finally
            {
                ReadyState(false, hookState);
            }
        }

        public void Dispose()
        {
            _sspFeature?.Dispose();
        }

        /// <summary>
        /// Login data used to build the token provider, check the signed-in user and fill the
        /// owner's ddi. ExternalTel starts as a table string and is overwritten by cfg.ExternalTel
        /// in InnerLoad.
        /// </summary>
        private class LoginInfo
        {
            public string Token { set; get; }
            public string Host { set; get; }
            public string ExternalTel { set; get; } = StringTable.GetString12();
            public string UserId { set; get; }
        }

        /// <summary>
        /// Binds one client and token provider to the current call event subscription (_hub).
        /// SetHub keeps Expiry in step whenever the subscription is set or renewed.
        /// </summary>
        private class Session
        {
            private Hub _hub;

            public Session(UnifiedClient client, SimpleAuthorizationTokenProvider tokenProvider, Hub hub, LoginInfo loginInfo)
            {
                Client = client;
                TokenProvider = tokenProvider;
                SetHub(hub);
                LoginInfo = loginInfo;
            }

            public async Task RenewSubscription()
            {
                // A renewal returns a new subscription object, which replaces the old one so that
                // Expiry moves forward.
                var newHub = await Client.VoiceClient.CallsClient.RenewSubscription(_hub.Id);
                SetHub(newHub);
            }

            public Task RemoveSubscription()
            {
                return Client.VoiceClient.CallsClient.DeleteSubscription(_hub.Id);
            }

            public DateTime Expiry { get; private set; }

            public UnifiedClient Client { get; }

            public SimpleAuthorizationTokenProvider TokenProvider { get; }

            private void SetHub(Hub hub)
            {
                _hub = hub;
                // WhenExpired is parsed as UTC with invariant culture, so the comparison with
                // DateTime.UtcNow in AuthenticatedAsync needs no local time offset.
                Expiry = DateTime.Parse(_hub.WhenExpired, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }

            public LoginInfo LoginInfo { get; }
        }

        private class CaltetixCallHistory : CallHistoryFeature<CaltetixDevice>
        {
            public CaltetixCallHistory(CaltetixDevice device) : base(device)
            {
            }

            /// <summary>
            /// The call history is always empty; no request reaches the server.
            /// </summary>
            public override Task<CallHistoryItem[]> FetchCallHistory()
            {
                return Task.FromResult<CallHistoryItem[]>(new CallHistoryItem[0]);
            }
        }

        private class CaltetixPeers : PeerFeature<CaltetixDevice>
        {
            public CaltetixPeers(CaltetixDevice device) : base(device)
            {
            }

            /// <summary>
            /// Passes a null peer, which FetchPeerProfile resolves to the owner contact.
            /// </summary>
            public override async Task<PeerProfile> FetchMyProfile() => await FetchPeerProfile(null);

            /// <summary>
            /// A peer's profile takes the name of the peer's contact; the user's own (a null peer)
            /// takes the owner contact's name.
            /// </summary>
            public override async Task<PeerProfile> FetchPeerProfile(Peer peer) => await Device._session.ReaderLockForResult((session) => Task.FromResult(new PeerProfile()
            {
                Fullname = (peer?.Contact ?? Device.OwnerContactInt).Name
            }), true);

            protected override Task<MonitorResult> InnerMonitorPeer(Peer peer)
            {
                throw new NotSupportedException();
            }

            protected override Task InnerUnmonitorPeer(Peer peer)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Loads the address book under the session reader lock and maps each contact to a
            /// peer, dropping those without an extension.
            /// </summary>
            public override Task<Peer[]> FetchPeers() => Device._session.ReaderLockForResult(async session => AddressBookPeer((await session.Client.AddressBookClient.GetContacts(Fields.ImAddress)).Results), true);

            private Peer[] AddressBookPeer(IEnumerable<ConnectSDK.AddressBook.Models.V3.Contact> contacts)
            {
                return contacts.Select(PeerMapper).Where((p) => p != null).ToArray();
            }

            private Peer PeerMapper(ConnectSDK.AddressBook.Models.V3.Contact contact)
            {
                // A contact without a PBX extension has no number to call, so it yields null and
                // is filtered out by AddressBookPeer.
                if (contact.Pbx.Extension == null) return null;
                return new Peer(this, contact.Id.ToString()
                    , Device.CreateContact(new ContactInfo(contact.Pbx.Extension, contact.DisplayName)
                    {
                        InternalInfo = new ContactInfo.InternalContactInfo()
                        {
                            Department = contact.Department ?? StringTable.GetString12(),
                            Email = contact.Email,
                        },
                    }),contact.Messaging.Jid, contact.Email);
            }

            public override Task<Peer> FetchPeerById(string id)
            {
                throw new NotSupportedException();
            }
        }

        private class CaltetixTelephony : TelephonyFeature<CaltetixDevice>
        {
            public CaltetixTelephony(CaltetixDevice device) : base(device)
            {
            }

            /// <summary>
            /// Turns one call event into a call hub update. Idle removes the call by its host id,
            /// and every other state builds caller and called contacts and owner flags.
            /// </summary>
            public void ReportCallEvent(CallState state, CallEvent evt)
            {
                Console.WriteLine(StringTable.GetString13() + evt.CallId + StringTable.GetString14() + evt.EventType + StringTable.GetString14() + evt.CallType + StringTable.GetString14() + evt.CallDirection + StringTable.GetString14() + evt.Caller?.PhoneNumber);

                // isIncoming is true when the direction is the table string that marks an Offered
                // call in ProcessEvent. Both checks must use the same string. The
                // remote party in evt.Caller becomes the caller on one side and the called party
                // on the other, and the owner's extension fills the opposite side.
                var isIncoming = evt.CallDirection == StringTable.GetString07();
                var callerTel = isIncoming ? evt.Caller?.PhoneNumber : Device.OwnerContactInt.Tel;
                var callerName = isIncoming ? evt.Caller?.DisplayName : StringTable.GetString12();
                var calledTel = !isIncoming ? evt.Caller?.PhoneNumber : Device.OwnerContactInt.Tel;
                var calledName = !isIncoming ? evt.Caller?.DisplayName : StringTable.GetString12();
                // Idle removes the call outright rather than updating it, so no contacts are built
                // for it.
                if (state == CallState.Idle)
                {
                    CallHub.RemoveCallByHostId(evt.CallId);
                }
                else
                {
                    // A side whose number is null stays without a contact. An incoming event
                    // without caller data, for example, leaves the caller null while the called
                    // side is still the owner.
                    Contact caller= null, called=null;

                    if (callerTel != null)
                        caller = Device.CreateContact(new ContactInfo(callerTel, callerName, null));

                    if (calledTel != null)
                        called = Device.CreateContact(new ContactInfo(calledTel, calledName, null));

                    // For an incoming event from number 200 to owner extension 10, Caller is 200,
                    // Called is 10, IsCallerOwner is false and IsCalledOwner is true. For an
                    // outgoing one the flags swap.
                    var update = new CallUpdateInfo(evt.CallId, state)
                    {
                        Direction = isIncoming ? CallDirection.Incoming : CallDirection.Outgoing,
                        Caller = caller,
                        Called = called,
                        EndpointReplace = null
                        , IsCallerOwner = callerTel == Device.OwnerContactInt.Tel, IsCalledOwner = calledTel == Device.OwnerContactInt.Tel
                    };
                    CallHub.UpdateCall(update);
                }
            }

            public override Call CreateCall(CallUpdateInfo info)
            {
                return new CaltetixCall(this, info);
            }

            /// <summary>
            /// Places the call through the voice API from the chosen dialing endpoint. The call is
            /// registered as Originating under the call id the server returns, which is the same id
            /// later events carry in evt.CallId.
            /// </summary>
            protected override Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, String origin = null) => Device._session.ReaderLockForResult(async session =>
            {
                var str = destination.DialString;
                var client = session.Client.VoiceClient;
                var body = new MakeCallBody(dialingEndpoint.Id, str, StringTable.GetString29(), null, null);
                var res = await client.CallsClient.MakeCall(body);
                return CallHub.UpdateCall(new CallUpdateInfo(res.CallId, CallState.Originating)
                {
                    IsCallerOwner = true,
                    Called = Contact.Create(new ContactInfo(str))
                });
            }, true);

            public override Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }

            public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }

            protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }

            public override Task Hangup(Call call)
            {
                return Device._session.ReaderLockForResult(async session =>
                {
                    // The returned host id is used to end the call on the server. The lambda's
                    // result is a completed task, so the caller's task finishes when this request
                    // does.
                    await session.Client.VoiceClient.CallsClient.TerminateCall(call.HostId,null);
                    return Task.CompletedTask;
                }, true);
            }

            public override Task Hold(Call call)
            {
                // Hold only returns a completed task and sends no request to the server.
                return Task.CompletedTask;
            }

            protected override Task InnerUnhold(Call call)
            {
                throw new NotSupportedException();
            }

            public override Task Deflect(Call call, PreparedNumber destination)
            {
                throw new NotSupportedException();
            }

            public override Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                // A blind transfer sends the call's host id and the destination's dial string. The
                // generic result is null and is not used.
                return Device._session.ReaderLockForResult<Call>(async session =>
                {
                    var str = destination.DialString;
                    var client = session.Client.VoiceClient;
                    var body = new TransferCallBody(str, null);
                    await client.CallsClient.TransferCall(call.HostId, body);
                    return null;
                }, true);
            }

            public override Task TransferComplete(Call heldcall, Call call)
            {
                // The active call is merged into the held call on the server. The held call's host
                // id names the target and the active call's id goes in the body.
                return Device._session.ReaderLock(async session =>
                {
                    var client = session.Client.VoiceClient;
                    var body = new MergeCallBody(call.HostId, null);
                    await client.CallsClient.MergeCall(heldcall.HostId, body);
                }, true);
            }

            public override Task Conference(Call heldcall, Call call)
            {
                throw new NotSupportedException();
            }
        }
    }
}
