/*
 * These xUnit tests drive CaltetixProvider, SimpleAuthorizationTokenProvider and CaltetixDevice
 * with its telephony and peer features against the in-memory ConnectService and
 * OAuthProvider.Default. Both of those are static and shared by every test, so the assembly turns
 * off test parallelization. The constructor reloads ConnectService before each test. Connect plays
 * the host's part in order: sign in, read the user and device profiles, then load the device. Call
 * and peer tests then act through the device and check the result on ConnectService, or publish
 * ConnectService events and check the call hub.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ConnectSDK;
using ConnectSDK.AddressBook.Models.V3;
using ConnectSDK.Voice.Models.V2.Calls;
using Device.Caltetix;
using Strings;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.OAuth;
using UC.Common.Preferences;
using UC.Common.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Device.Caltetix.Tests
{
    public class CaltetixTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one. It reloads
        /// ConnectService from caltetix.json and restores the one-hour lifetimes that some tests
        /// shorten.
        /// </summary>
        public CaltetixTests()
        {
            ConnectService.Load(Path.Combine(AppContext.BaseDirectory, "caltetix.json"));
            ConnectService.SubscriptionLifetime = TimeSpan.FromHours(1);
            OAuthProvider.Default.TokenLifetime = TimeSpan.FromHours(1);
        }

        /// <summary>
        /// Each test passes its own clientId, which comes back in the device profile's custom data,
        /// as checked at 182.
        /// </summary>
        private static Task<LoginCredentials> SignIn(CaltetixProvider provider, string clientId) =>
            provider.ProvideCredentials(new LoginCredentials { ClientId = clientId, Server = CaltetixProvider.Server }, CaltetixProvider.Tag, false);

        /// <summary>
        /// Does the host's part, as the example does: sign in, read the profiles, load the device.
        /// </summary>
        private static async Task<(CaltetixDevice Device, DeviceProfile Profile)> Connect(string userId = null)
        {
            // userId overrides the signed-in user's id, so a test can load the device for someone
            // else. Only the first device profile is used, and its Server becomes the device host.
            var provider = new CaltetixProvider();
            var credentials = await SignIn(provider, "device");
            var profile = await provider.GetUserProfile(credentials);
            var deviceProfile = (await provider.GetDeviceProfiles(credentials))[0];
            var device = new CaltetixDevice();
            await device.Load(new DeviceLoadInfo { UserId = userId ?? profile.UserId, ExternalTel = profile.ExternalTel, CustomData = deviceProfile.CustomData, Host = deviceProfile.Server });
            return (device, deviceProfile);
        }

        /// <summary>
        /// A direct cast, so it throws InvalidCastException if the telephony feature has another
        /// type.
        /// </summary>
        private static TelephonyFeature<CaltetixDevice> Telephony(CaltetixDevice device) => (TelephonyFeature<CaltetixDevice>)device.GetFeature(FeatureType.Telephony);

        /// <summary>
        /// Every published event carries the remote caller 0301234. Tests compare it with the
        /// caller on incoming calls and the called party on outgoing ones.
        /// </summary>
        private static void Publish(string type, string callId, string direction) =>
            ConnectService.Publish(new CallEvent { EventType = type, CallId = callId, CallDirection = direction, Caller = new CallParty { PhoneNumber = "0301234", DisplayName = "Remote" } });

        [Fact]
        public async Task SignInGivesTheEmailAndATokenTheServiceAccepts()
        {
            var credentials = await SignIn(new CaltetixProvider(), "sign-in");

            Assert.Equal(ConnectService.User.Email, credentials.Username);
            // OAuthProvider.Default accepts only tokens it issued that have not yet expired.
            Assert.True(OAuthProvider.Default.IsValid(credentials.AccessToken.Value));
        }

        [Fact]
        public async Task UserProfileFallsBackToTheBrandingNumberOnlyWithoutAPhoneNumber()
        {
            var profile = await new CaltetixProvider().GetUserProfile(await SignIn(new CaltetixProvider(), "profile"));
            Assert.Equal((ConnectService.User.Id, ConnectService.User.Pbx.Extension, ConnectService.User.Email), (profile.UserId, profile.InternalTel, profile.Email));
            // The loaded user has no phone number here, so ExternalTel is the call prefix plus the
            // branding number.
            Assert.Equal(AppSettings.CallPrefix + "4930555000", profile.ExternalTel);

            // Adding a number changes ConnectService.User for the rest of this test. ExternalTel
            // then becomes that international number, with no prefix added.
            ConnectService.User.PhoneNumbers.Add(new PhoneNumber { InternationalFormatNumber = "+4930777" });
            Assert.Equal("+4930777", (await new CaltetixProvider().GetUserProfile(await SignIn(new CaltetixProvider(), "profile"))).ExternalTel);
        }

        [Fact]
        public async Task DeviceProfilesHoldTheNamedDevicesTheFirstOneDefault()
        {
            var provider = new CaltetixProvider();
            var profile = (await provider.GetDeviceProfiles(await SignIn(provider, "devices"))).Single();

            // The endpoints keep the service's order: ordinals 0 and 1, and only the first is the
            // default.
            Assert.Equal(new[] { ("d-1", 0, true), ("d-2", 1, false) }, profile.DialingEndpoints.Select(e => (e.Id, e.Ordinal, e.IsDefault)));
            Assert.Equal("devices", profile.CustomData[CaltetixProvider.ClientIdCustomData]);
        }

        [Fact]
        public async Task TokenProviderKeepsAValidTokenRefreshesWithCookiesAndFallsBackToSignIn()
        {
            var provider = new SimpleAuthorizationTokenProvider("tokens");
            // The first check gets a token and returns true. The second returns false and keeps
            // the same instance, since the token still has an hour left.
            Assert.True(await provider.CheckToken());
            var token = provider.Token;
            Assert.False(await provider.CheckToken());
            Assert.Same(token, provider.Token);

            // With a 4-minute lifetime, a fresh token already counts as due for renewal, so the
            // check at 201 returns true with a new token. The stored cookie is unchanged because a
            // refresh through the cookie flow issues no new session cookie.
            OAuthProvider.Default.TokenLifetime = TimeSpan.FromMinutes(4);
            var tag = SimpleAuthorizationTokenProvider.GetPrefTag("refresh");
            // Reads the session cookie that the provider stored under its own preference tag.
            string Cookies() => Preferences.Default.GetString(StringTable.GetString22(), tag);
            provider = new SimpleAuthorizationTokenProvider("refresh");
            Assert.True(await provider.CheckToken());
            var cookies = Cookies();
            token = provider.Token;
            Assert.True(await provider.CheckToken());
            Assert.NotSame(token, provider.Token);
            Assert.Equal(cookies, Cookies());

            // The service never issued this cookie, so the cookie flow returns null. The provider
            // falls back to interactive sign-in, which stores a new session cookie and yields a
            // token the service accepts.
            Preferences.Default.SetString(StringTable.GetString22(), "session=stale", tag);
            Assert.True(await provider.CheckToken());
            Assert.NotEqual("session=stale", Cookies());
            Assert.True(OAuthProvider.Default.IsValid(await provider.GetToken(null)));
        }

        [Fact]
        public async Task DeviceConnectsRenewsASubscriptionNearItsEndAndUnloads()
        {
            // The first subscription expires 4 minutes after it is made. KeepAlive renews it with
            // the one-hour lifetime, moving the expiry roughly 56 minutes later, past the
            // 30-minute check.
            ConnectService.SubscriptionLifetime = TimeSpan.FromMinutes(4);
            var (device, _) = await Connect();
            Assert.True(device.IsReady);
            Assert.Equal(ConnectService.User.Pbx.Extension, device.OwnerContactInt.Tel);
            var subscription = ConnectService.Subscriptions.Values.Single();
            var expiry = subscription.Expiry;

            ConnectService.SubscriptionLifetime = TimeSpan.FromHours(1);
            await device.KeepAlive();
            Assert.True(subscription.Expiry > expiry.AddMinutes(30));
            expiry = subscription.Expiry;
            // The expiry is now about an hour away, so KeepAlive leaves it alone even with a
            // 2-hour lifetime. Renewal happens only near the end.
            ConnectService.SubscriptionLifetime = TimeSpan.FromHours(2);
            await device.KeepAlive();
            Assert.Equal(expiry, subscription.Expiry);

            // Unloading clears the ready flag and removes the subscription from the service.
            await device.Unload();
            Assert.False(device.IsReady);
            Assert.Empty(ConnectService.Subscriptions);
        }

        [Fact]
        public async Task AnotherUserGetsNoSession()
        {
            // Loading for a user id that differs from the signed-in user leaves the device not
            // ready, with no subscription. Peer fetches then throw InvalidOperationException.
            var (device, _) = await Connect("someone-else");

            Assert.False(device.IsReady);
            Assert.Empty(ConnectService.Subscriptions);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ((PeerFeature<CaltetixDevice>)device.GetFeature(FeatureType.Ssp)).FetchPeers());
        }

        [Fact]
        public async Task PublishedEventsBecomeCallsInTheHub()
        {
            var (device, _) = await Connect();
            var hub = Telephony(device).CallHub;
            var owner = ConnectService.User.Pbx.Extension;

            // The StringTable direction entry makes the call incoming, with the owner as the
            // called party. Any other direction, such as "other", makes it outgoing, with the
            // owner as the caller.
            Publish(StringTable.GetString00(), "in", StringTable.GetString07());
            Publish(StringTable.GetString00(), "out", "other");
            var incoming = hub.Calls.Single(c => c.HostId == "in");
            var outgoing = hub.Calls.Single(c => c.HostId == "out");
            Assert.Equal((CallState.Offered, CallDirection.Incoming, "0301234", owner, false, true),
                (incoming.CallState, incoming.Direction, incoming.Caller.Tel, incoming.Called.Tel, incoming.IsCallerOwner, incoming.IsCalledOwner));
            Assert.Equal((CallState.Originated, CallDirection.Outgoing, owner, "0301234", true, false),
                (outgoing.CallState, outgoing.Direction, outgoing.Caller.Tel, outgoing.Called.Tel, outgoing.IsCallerOwner, outgoing.IsCalledOwner));

            // Each event type moves the existing call with id "in": these two make it Completed
            // and then Busy. An unknown type leaves the state as it was, and the last event
            // removes the call from the hub.
            Publish(StringTable.GetString02(), "in", StringTable.GetString07());
            Assert.Equal(CallState.Completed, incoming.CallState);
            Publish(StringTable.GetString03(), "in", StringTable.GetString07());
            Assert.Equal(CallState.Busy, incoming.CallState);
            Publish("no-such-type", "in", StringTable.GetString07());
            Assert.Equal(CallState.Busy, incoming.CallState);
            Publish(StringTable.GetString05(), "in", StringTable.GetString07());
            Assert.Equal(new[] { "out" }, hub.Calls.Select(c => c.HostId));
        }

        [Fact]
        public async Task CallsAreMadeHungUpTransferredAndMergedAtTheService()
        {
            var (device, profile) = await Connect();
            var telephony = Telephony(device);
            var endpoint = profile.DialingEndpoints[1];

            // MakeCallAsync registers the call at the service under its HostId, with the chosen
            // endpoint and number. The hub holds it as Originating, with the owner as caller.
            var call = await telephony.MakeCallAsync(new PreparedNumber("200"), endpoint);
            Assert.Equal((endpoint.Id, "200"), (ConnectService.Calls[call.HostId].EndpointId, ConnectService.Calls[call.HostId].Number));
            Assert.Equal((CallState.Originating, true, "200"), (call.CallState, call.IsCallerOwner, call.Called.Tel));
            Assert.Same(call, telephony.CallHub.Calls.Single());

            await telephony.Hangup(call);
            Assert.False(ConnectService.Calls.ContainsKey(call.HostId));
            var held = await telephony.MakeCallAsync(new PreparedNumber("300"), endpoint);
            var active = await telephony.MakeCallAsync(new PreparedNumber("301"), endpoint);
            await telephony.TransferBlind(active, new PreparedNumber("400"), endpoint);
            Assert.Equal("400", ConnectService.Calls[active.HostId].TransferredTo);
            // TransferComplete records the held call as merged with the active call at the
            // service.
            await telephony.TransferComplete(held, active);
            Assert.Equal(active.HostId, ConnectService.Calls[held.HostId].MergedWith);
            // Hanging up a call that was already hung up throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => telephony.Hangup(call));
        }

        [Fact]
        public async Task CallOffersNoClearedActionAndRejectOnlyWhileRinging()
        {
            var hub = Telephony((await Connect()).Device).CallHub;
            // These are the actions no state may offer here. Reject is checked together with them
            // for every state except Ringing.
            var cleared = CallAction.Redirect | CallAction.Hold | CallAction.Resume | CallAction.Transfer | CallAction.ConsultationCall
                | CallAction.Park | CallAction.Conference | CallAction.Record;
            var state = new CaltetixCall.StateObject();

            // The hub creates call "c" with the StateObject as its data. Later updates to the same
            // id carry no data and still keep that object as CurrentState, as checked at 308.
            var call = (CaltetixCall)hub.UpdateCall(new CallUpdateInfo("c", CallState.Ringing) { Data = state });
            Assert.Equal(CallAction.Answer | CallAction.Reject, call.Actions);
            foreach (var callState in new[] { CallState.Offered, CallState.Completed, CallState.Busy })
            {
                hub.UpdateCall(new CallUpdateInfo("c", callState));
                Assert.Equal(CallAction.None, call.Actions & (cleared | CallAction.Reject));
            }
            Assert.Same(state, call.CurrentState);
        }

        [Fact]
        public async Task PeersAreTheContactsWithAnExtensionAndProfilesShowTheirPerson()
        {
            var peers = (PeerFeature<CaltetixDevice>)(await Connect()).Device.GetFeature(FeatureType.Ssp);

            var found = await peers.FetchPeers();
            // Peers are the contacts whose extension is not null, in contact order. The length
            // check makes sure at least one contact is filtered out.
            var withExtension = ConnectService.Contacts.Where(c => c.Pbx.Extension != null).ToArray();
            Assert.True(withExtension.Length < ConnectService.Contacts.Length);
            Assert.Equal(withExtension.Select(c => (c.Id, c.Pbx.Extension, c.DisplayName, c.Messaging.Jid)), found.Select(p => (p.Id, p.Contact.Tel, p.Contact.Name, p.ImAddress)));
            // found[1] needs at least two peers. A peer's profile shows its contact name, and the
            // user's own profile shows the user's display name.
            Assert.Equal(found[1].Contact.Name, (await peers.FetchPeerProfile(found[1])).Fullname);
            Assert.Equal(ConnectService.User.DisplayName, (await peers.FetchMyProfile()).Fullname);
        }
    }
}
