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
        public CaltetixTests()
        {
            ConnectService.Load(Path.Combine(AppContext.BaseDirectory, "caltetix.json"));
            ConnectService.SubscriptionLifetime = TimeSpan.FromHours(1);
            OAuthProvider.Default.TokenLifetime = TimeSpan.FromHours(1);
        }

        private static Task<LoginCredentials> SignIn(CaltetixProvider provider, string clientId) =>
            provider.ProvideCredentials(new LoginCredentials { ClientId = clientId, Server = CaltetixProvider.Server }, CaltetixProvider.Tag, false);

        /// <summary>
        /// Does the host's part, as the example does: sign in, read the profiles, load the device.
        /// </summary>
        private static async Task<(CaltetixDevice Device, DeviceProfile Profile)> Connect(string userId = null)
        {
            var provider = new CaltetixProvider();
            var credentials = await SignIn(provider, "device");
            var profile = await provider.GetUserProfile(credentials);
            var deviceProfile = (await provider.GetDeviceProfiles(credentials))[0];
            var device = new CaltetixDevice();
            await device.Load(new DeviceLoadInfo { UserId = userId ?? profile.UserId, ExternalTel = profile.ExternalTel, CustomData = deviceProfile.CustomData, Host = deviceProfile.Server });
            return (device, deviceProfile);
        }

        private static TelephonyFeature<CaltetixDevice> Telephony(CaltetixDevice device) => (TelephonyFeature<CaltetixDevice>)device.GetFeature(FeatureType.Telephony);

        private static void Publish(string type, string callId, string direction) =>
            ConnectService.Publish(new CallEvent { EventType = type, CallId = callId, CallDirection = direction, Caller = new CallParty { PhoneNumber = "0301234", DisplayName = "Remote" } });

        [Fact]
        public async Task SignInGivesTheEmailAndATokenTheServiceAccepts()
        {
            var credentials = await SignIn(new CaltetixProvider(), "sign-in");

            Assert.Equal(ConnectService.User.Email, credentials.Username);
            Assert.True(OAuthProvider.Default.IsValid(credentials.AccessToken.Value));
        }

        [Fact]
        public async Task UserProfileFallsBackToTheBrandingNumberOnlyWithoutAPhoneNumber()
        {
            var profile = await new CaltetixProvider().GetUserProfile(await SignIn(new CaltetixProvider(), "profile"));
            Assert.Equal((ConnectService.User.Id, ConnectService.User.Pbx.Extension, ConnectService.User.Email), (profile.UserId, profile.InternalTel, profile.Email));
            Assert.Equal(AppSettings.CallPrefix + "4930555000", profile.ExternalTel);

            ConnectService.User.PhoneNumbers.Add(new PhoneNumber { InternationalFormatNumber = "+4930777" });
            Assert.Equal("+4930777", (await new CaltetixProvider().GetUserProfile(await SignIn(new CaltetixProvider(), "profile"))).ExternalTel);
        }

        [Fact]
        public async Task DeviceProfilesHoldTheNamedDevicesTheFirstOneDefault()
        {
            var provider = new CaltetixProvider();
            var profile = (await provider.GetDeviceProfiles(await SignIn(provider, "devices"))).Single();

            Assert.Equal(new[] { ("d-1", 0, true), ("d-2", 1, false) }, profile.DialingEndpoints.Select(e => (e.Id, e.Ordinal, e.IsDefault)));
            Assert.Equal("devices", profile.CustomData[CaltetixProvider.ClientIdCustomData]);
        }

        [Fact]
        public async Task TokenProviderKeepsAValidTokenRefreshesWithCookiesAndFallsBackToSignIn()
        {
            var provider = new SimpleAuthorizationTokenProvider("tokens");
            Assert.True(await provider.CheckToken());
            var token = provider.Token;
            Assert.False(await provider.CheckToken());
            Assert.Same(token, provider.Token);

            OAuthProvider.Default.TokenLifetime = TimeSpan.FromMinutes(4);
            var tag = SimpleAuthorizationTokenProvider.GetPrefTag("refresh");
            string Cookies() => Preferences.Default.GetString(StringTable.GetString22(), tag);
            provider = new SimpleAuthorizationTokenProvider("refresh");
            Assert.True(await provider.CheckToken());
            var cookies = Cookies();
            token = provider.Token;
            Assert.True(await provider.CheckToken());
            Assert.NotSame(token, provider.Token);
            Assert.Equal(cookies, Cookies());

            Preferences.Default.SetString(StringTable.GetString22(), "session=stale", tag);
            Assert.True(await provider.CheckToken());
            Assert.NotEqual("session=stale", Cookies());
            Assert.True(OAuthProvider.Default.IsValid(await provider.GetToken(null)));
        }
    }
}
