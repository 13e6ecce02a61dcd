// Stand-in for the host program's framework (UC.Common): the device base and what a device is loaded with.
// Not the host itself: only what the plug-in calls, doing its work plainly.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.OAuth;

namespace UC.Common.Device
{
    public enum DeviceType { WebClient, CaltetixDevice }

    public enum DeviceClass { Voice }

    public enum FeatureType { Telephony, Ssp, CallHistory }

    public enum HookState { OnHook }

    public interface IFeature
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public DeviceType DeviceType { get; set; }
    }

    public class KeepAliveState
    {
        public object InitialState { get; set; }
    }

    public class DeviceLoadInfo
    {
        public string UserId { get; set; }

        public string Host { get; set; }

        public string ExternalTel { get; set; }

        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
    }

    public class DialingEndpoint
    {
        public string Id { get; protected set; }
    }

    public class DialingEndpointInfo : DialingEndpoint
    {
        public DialingEndpointInfo(string id, string address, string name, DeviceClass deviceClass, bool isDefault)
        {
            Id = id;
            Address = address;
            Name = name;
            DeviceClass = deviceClass;
            IsDefault = isDefault;
        }

        public string Address { get; }

        public string Name { get; }

        public DeviceClass DeviceClass { get; }

        public bool IsDefault { get; }

        public int Ordinal { get; set; }
    }

    public class DeviceProfile
    {
        public DeviceProfile(string tag)
        {
            Tag = tag;
        }

        public string Tag { get; }

        public AccessToken AccessToken { get; set; }

        public DeviceType DeviceType { get; set; }

        public DeviceClass DeviceClass { get; set; }

        public string Server { get; set; }

        public DialingEndpointInfo[] DialingEndpoints { get; set; }

        public Dictionary<string, string> CustomData { get; set; }
    }

    /// <summary>
    /// Loads a device, then runs its keep-alive once and again on a timer until it is unloaded.
    /// </summary>
    public abstract class DeviceBase
    {
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromMinutes(1);
        private readonly KeepAliveState _keepAliveState = new KeepAliveState();
        private Timer _timer;

        protected DeviceBase(DeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        public DeviceType DeviceType { get; }

        public bool IsReady { get; private set; }

        public HookState HookState { get; private set; }

        public Contact OwnerContactInt { get; protected set; }

        public Contact OwnerContactExt { get; protected set; }

        public abstract IFeature GetFeature(FeatureType type);

        protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);

        protected abstract Task InnerUnload(bool reset);

        protected abstract Task KeepAliveProc(KeepAliveState arg);

        public async Task Load(DeviceLoadInfo cfg)
        {
            _keepAliveState.InitialState = await InnerLoad(cfg);
            await KeepAlive();
            _timer = new Timer(state => _ = KeepAlive(), null, KeepAliveInterval, KeepAliveInterval);
        }

        /// <summary>
        /// Runs one keep-alive tick now. A failing tick is written to the console; the next one tries again.
        /// </summary>
        public async Task KeepAlive()
        {
            try
            {
                await KeepAliveProc(_keepAliveState);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public Task Unload(bool reset = false)
        {
            _timer?.Dispose();
            return InnerUnload(reset);
        }

        protected void ReadyState(bool ready, HookState state = HookState.OnHook)
        {
            IsReady = ready;
            HookState = state;
        }

        public Contact CreateContact(ContactInfo info) => Contact.Create(info);
    }
}
