namespace Device.Caltetix
{
    using UC.Common;
    using UC.Common.Branding;
    using UC.Common.Core;
    using UC.Common.Device;
    using UC.Common.Extensions;
    using UC.Common.Misc;
    using UC.Common.Utilities;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ConnectSDK;
    using ConnectSDK.AddressBook.Models.V3;
    using ConnectSDK.Common;
    using ConnectSDK.Voice.Models.V2.Calls;

    /// <summary>
    /// Caltetix Provider.
    /// </summary>
    public class CaltetixProvider : ICredentialsProvider, IProfileProvider
    {
        /// <summary>
        /// The tag.
        /// </summary>
        public const string Tag = nameof(Caltetix);

        /// <summary>
        /// The clientId parameter for the custom data.
        /// </summary>
        public const string ClientIdCustomData = "ClientId";

        /// <summary>
        /// The asynchronous duplicate lock.
        /// </summary>
        private readonly AsyncDuplicateLock _asyncDuplicateLock = new AsyncDuplicateLock();

        /// <summary>
        /// The users and devices dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserAndDevices> _userDevices = new ConcurrentDictionary<string, UserAndDevices>();

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public string Id => Tag;

        /// <summary>
        /// Provides the credentials.
        /// </summary>
        /// <param name="creds">The credentials.</param>
        /// <param name="providerId">The provider identifier.</param>
        /// <param name="auto">if set to <c>true</c> [automatic].</param>
        /// <returns></returns>
        public async Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto)
        {
            var tokenProvider = new SimpleAuthorizationTokenProvider(creds.ClientId);
            // The token has to be checked before it is read, since the clone is given whatever
            // Token holds afterwards.
            await tokenProvider.CheckToken();
            // Works on a clone so the caller's credentials object is not given the token or
            // username.
            var credentials = (LoginCredentials)creds.Clone();
            credentials.AccessToken = tokenProvider.Token;
            var info = await GetUserAndDevices(credentials);
            // The login name is the contact's email, possibly taken from the cache rather than a
            // fresh lookup.
            credentials.Username = info.Contact.Email;
            return credentials;
        }

        /// <summary>
        /// Gets the server location.
        /// </summary>
        public static string Server => Branding.Current.GetString(BrandingKeys.UcwaDomain);

        /// <summary>
        /// Gets the necessary variables from the Caltetix server.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns></returns>
        private async Task<UserAndDevices> GetUserAndDevices(LoginCredentials credentials)
        {
            // Serialises fetches per client id, falling back to AppSettings.Determine() when
            // ClientId is null, so concurrent callers for the same key wait here instead of each
            // querying the server; the first caller fills the cache and the rest hit it below.
            using (await _asyncDuplicateLock.LockAsync(credentials.ClientId ?? AppSettings.Determine()))
            {
                // The cache is checked inside the lock, so a caller that waited on the lock
                // returns the entry stored by the one before it. Entries are never removed or
                // refreshed, so contact and device data stay as first loaded for the life of this
                // provider.
                if (_userDevices.TryGetValue(credentials.ClientId ?? AppSettings.Determine(), out var userAndDevices)) return userAndDevices;
                var tokenProvider = new SimpleAuthorizationTokenProvider(credentials.ClientId);
                var client = new UnifiedClient(tokenProvider);
                var contact = await client.AddressBookClient.GetUserDetails(Fields.PbxExtension);
                var devices = await client.VoiceClient.CallsClient.GetDevices();
                var userAndDevice = new UserAndDevices
                {
                    Contact = contact,
                    Devices = devices
                };
                // Stored under the same key the lock was taken on, so later calls for this client
                // find it at the check above.
                _userDevices[credentials.ClientId ?? AppSettings.Determine()] = userAndDevice;
                return userAndDevice;
            }
        }

        /// <summary>
        /// Gets the profile.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns></returns>
        public async Task<UserProfile> GetUserProfile(LoginCredentials credentials)
        {
            var info = await GetUserAndDevices(credentials);
            // The branding prefix is stripped of the call prefix here and the call prefix is added
            // back below, so the fallback number carries the prefix exactly once whether or not
            // the branding value already had it.
            var tel = Branding.Current.TryGetStringOrDefault(BrandingKeys.PhoneticPrefix, BrandingDefaults.CallPrefix).StripPrefix(AppSettings.CallPrefix, StringComparison.OrdinalIgnoreCase);
            // Takes only the first listed phone number; null when the contact has none.
            var number = info.Contact.PhoneNumbers.FirstOrDefault()?.InternationalFormatNumber;
            return new UserProfile
            {
                UserId = info.Contact.Id,
                Department = info.Contact.Department,
                InternalTel = info.Contact.Pbx.Extension,
                ExternalTel = number.IsNullOrEmpty() ? AppSettings.CallPrefix + tel : number,
                Email = info.Contact.Email,
                Name = info.Contact.DisplayName
            };
        }

        /// <summary>
        /// Gets the device profiles.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns></returns>
        public async Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials)
        {
            var info = await GetUserAndDevices(credentials);
            var deviceProfiles = new List<DeviceProfile>();
            // Every endpoint in the profile gets the Voice class.
            const DeviceClass dc = DeviceClass.Voice;
            var index = 0;
            // The index is captured and incremented inside the selector, so the first named device
            // gets ordinal 0 and is the default; for three named devices the ordinals are 0, 1 and
            // 2. Devices with an empty name are filtered out before numbering, and ToDictionary
            // throws if two named devices share an Id.
            var collection = info.Devices.ClickToCallDevices.Where(d => !d.Name.IsNullOrEmpty()).ToDictionary(d => d.Id, d => new DialingEndpointInfo(d.Id, d.Id, d.Name, dc, index == 0) {Ordinal = index++});
            deviceProfiles.Add(new DeviceProfile(Tag)
            {
                AccessToken = credentials.AccessToken,
                DeviceType = DeviceType.WebClient,
                DeviceClass = DeviceClass.Voice,
                Server = credentials.Server,
                DialingEndpoints = collection?.Values.ToArray(),
                CustomData = new Dictionary<string, string>
                {
                    { ClientIdCustomData, credentials.ClientId }
                }
            });

            return deviceProfiles.ToArray();
        }

        /// <summary>
        /// Changes the password.
        /// </summary>
        /// <param name="creds">The creds.</param>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <exception cref="NotImplementedException">ChangePassword() not available for Caltetix.</exception>
        public Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword)
        {
            // Password changes are not supported by this provider; callers always get
            // NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Class UserAndDevices.
        /// </summary>
        public class UserAndDevices
        {
            /// <summary>
            /// The contact.
            /// </summary>
            public Contact Contact;

            /// <summary>
            /// The devices.
            /// </summary>
            public DevicesResponse Devices;
        }
    }
}
