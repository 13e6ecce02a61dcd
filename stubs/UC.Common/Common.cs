// Stand-in for the host program's framework (UC.Common): contacts, credentials and profiles, locks, helpers,
// logging, preferences, and branding and settings as fixed values. Only what the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nito.AsyncEx;
using UC.Common.Device;
using UC.Common.OAuth;

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo(string tel, string name = null, string company = null)
        {
            Tel = tel;
            Name = name;
        }

        public string Tel { get; }

        public string Name { get; }

        public InternalContactInfo InternalInfo { get; set; }

        public class InternalContactInfo
        {
            public string Email { get; set; }

            public string Department { get; set; }

            public string ImAddress { get; set; }

            public string Ddi { get; set; }
        }
    }

    public class Contact
    {
        private Contact(ContactInfo info)
        {
            Info = info;
        }

        public ContactInfo Info { get; }

        public string Tel => Info.Tel;

        public string Name => Info.Name;

        public static Contact Create(ContactInfo info) => new Contact(info);
    }
}

namespace UC.Common.Core
{
    public class LoginCredentials : ICloneable
    {
        public string ClientId { get; set; }

        public string Server { get; set; }

        public string Username { get; set; }

        public AccessToken AccessToken { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public class UserProfile
    {
        public string UserId { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Department { get; set; }

        public string InternalTel { get; set; }

        public string ExternalTel { get; set; }
    }

    public interface ICredentialsProvider
    {
        Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto);
    }

    public interface IProfileProvider
    {
        Task<UserProfile> GetUserProfile(LoginCredentials credentials);

        Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials);
    }
}

namespace UC.Common
{
    /// <summary>
    /// Serialises the callers of one key.
    /// </summary>
    public class AsyncDuplicateLock
    {
        private readonly ConcurrentDictionary<object, AsyncLock> _locks = new ConcurrentDictionary<object, AsyncLock>();

        public Task<IDisposable> LockAsync(object key) => _locks.GetOrAdd(key, _ => new AsyncLock()).LockAsync().AsTask();
    }
}

namespace UC.Common.Misc
{
    /// <summary>
    /// An object behind an async reader/writer lock: readers share it, an update is exclusive and stores
    /// what its function returns. With <c>throwIfNull</c> a reader fails when no object is held.
    /// </summary>
    public class AsyncLocked<T> where T : class
    {
        private readonly AsyncReaderWriterLock _lock = new AsyncReaderWriterLock();
        private T _object;

        public async Task ReaderLock(Func<T, Task> action, bool throwIfNull = false)
        {
            using (await _lock.ReaderLockAsync()) await action(Held(throwIfNull));
        }

        public async Task<TResult> ReaderLockForResult<TResult>(Func<T, Task<TResult>> func, bool throwIfNull = false)
        {
            using (await _lock.ReaderLockAsync()) return await func(Held(throwIfNull));
        }

        public async Task UpdateObject(Func<T, Task<T>> func)
        {
            using (await _lock.WriterLockAsync()) _object = await func(_object);
        }

        public async Task<TResult> UpdateObjectForResult<TResult>(Func<T, Task<Tuple<TResult, T>>> func)
        {
            using (await _lock.WriterLockAsync())
            {
                var result = await func(_object);
                _object = result.Item2;
                return result.Item1;
            }
        }

        private T Held(bool throwIfNull) => throwIfNull && _object == null ? throw new InvalidOperationException(typeof(T).Name + " is not available") : _object;
    }
}

namespace UC.Common.Exceptions
{
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message) : base(message)
        {
        }
    }
}

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static string StripPrefix(this string value, string prefix, StringComparison comparison) =>
            value != null && value.StartsWith(prefix, comparison) ? value.Substring(prefix.Length) : value;

        public static T Cast<T>(this object value) where T : class => value as T;

        public static string SerializeToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
    }
}

namespace UC.Common.Logging
{
    public enum DataDirection { Send, Receive }

    /// <summary>
    /// The host's data log; the stand-in writes it to the debug output.
    /// </summary>
    public static class DataLogger
    {
        public static void Log(string source, DataDirection direction, string data) => Debug.WriteLine(source + " " + direction + " " + data);
    }
}

namespace UC.Common.Branding
{
    public enum BrandingKeys { UcwaDomain, PhoneticPrefix }

    public static class BrandingDefaults
    {
        public const string CallPrefix = "+";
    }

    /// <summary>
    /// The product's branding, fixed values of the stand-in.
    /// </summary>
    public class Branding
    {
        public static Branding Current { get; } = new Branding();

        public string GetString(BrandingKeys key) => key switch
        {
            BrandingKeys.UcwaDomain => "localhost",
            BrandingKeys.PhoneticPrefix => "+4930555000",
            _ => null
        };

        public string TryGetStringOrDefault(BrandingKeys key, string defaultValue) => GetString(key) ?? defaultValue;
    }
}

namespace UC.Common.Utilities
{
    /// <summary>
    /// The application's settings, fixed values of the stand-in.
    /// </summary>
    public static class AppSettings
    {
        public const string CallPrefix = "+";

        public static string Determine() => "UC.Client";
    }
}

namespace UC.Common.Preferences
{
    /// <summary>
    /// The host's preferences, kept per tag in memory.
    /// </summary>
    public class Preferences
    {
        private readonly ConcurrentDictionary<(string Tag, string Key), string> _values = new ConcurrentDictionary<(string Tag, string Key), string>();

        public static Preferences Default { get; } = new Preferences();

        public string GetString(string key, string tag) => _values.TryGetValue((tag, key), out var value) ? value : null;

        public void SetString(string key, string value, string tag) => _values[(tag, key)] = value;
    }
}
