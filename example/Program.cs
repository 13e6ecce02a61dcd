// The start: does the host program's part for the plug-in, and no more. It signs in, loads the device,
// and reads one command a line; `event` plays the network through the service stand-in.
using System;
using System.Linq;
using System.Threading.Tasks;
using ConnectSDK;
using ConnectSDK.Voice.Models.V2.Calls;
using Device.Caltetix;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;

/// <summary>
/// Runs the plug-in from the console. It first loads the service data from the file named by the
/// first argument, then signs in, reads the user and device profiles, and loads the device with the
/// first device profile. Once the device reports ready, it takes the device's telephony, peer and
/// call-history features and reads one command per line, choosing the handler by the first word and
/// the number of words. A failing command prints its message and the loop goes on; the device is
/// unloaded when input ends or on quit.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Printed once the device is ready, and again for any unknown command or wrong number of
    /// words.
    /// </summary>
    private const string Usage = "commands: peers | profile [PEER_ID] | history | call NUMBER [ENDPOINT_ID] | hangup CALL_ID"
        + " | transfer CALL_ID NUMBER | merge HELD_ID ACTIVE_ID | event TYPE CALL_ID DIRECTION NUMBER [NAME] | calls | quit";

    private static async Task Main(string[] args)
    {
        // This runs before sign-in so the service data is in place for the provider's requests;
        // with no argument, args[0] throws.
        ConnectService.Load(args[0]);
        var provider = new CaltetixProvider();
        var credentials = await provider.ProvideCredentials(new LoginCredentials { Server = CaltetixProvider.Server }, CaltetixProvider.Tag, false);
        Console.WriteLine("user: " + credentials.Username);
        var profile = await provider.GetUserProfile(credentials);
        Console.WriteLine($"profile: {profile.UserId} {profile.Name}, {profile.Department}, {profile.Email}, extension {profile.InternalTel}, external {profile.ExternalTel}");
        // Only the first device profile is used; an empty array throws here.
        var deviceProfile = (await provider.GetDeviceProfiles(credentials))[0];
        foreach (var endpoint in deviceProfile.DialingEndpoints)
            Console.WriteLine($"endpoint: {endpoint.Id} {endpoint.Name}, ordinal {endpoint.Ordinal}{(endpoint.IsDefault ? ", default" : "")}");

        var device = new CaltetixDevice();
        // The poll that follows checks IsReady every 100 ms with no time limit, so a device that
        // never reports ready blocks here.
        await device.Load(new DeviceLoadInfo { UserId = profile.UserId, ExternalTel = profile.ExternalTel, CustomData = deviceProfile.CustomData, Host = deviceProfile.Server });
        while (!device.IsReady) await Task.Delay(100);
        // These are direct casts, so a feature of another type throws InvalidCastException instead
        // of giving null.
        var telephony = (TelephonyFeature<CaltetixDevice>)device.GetFeature(FeatureType.Telephony);
        var peers = (PeerFeature<CaltetixDevice>)device.GetFeature(FeatureType.Ssp);
        var history = (CallHistoryFeature<CaltetixDevice>)device.GetFeature(FeatureType.CallHistory);
        // Searches a copy of the hub's calls by HostId; an unknown id throws ArgumentException,
        // which the loop prints as an error.
        Call Find(string id) => telephony.CallHub.Calls.FirstOrDefault(c => c.HostId == id) ?? throw new ArgumentException("no call " + id);
        Console.WriteLine("device ready; " + Usage);

        string line;
        // Ends at end of input or on a line that is just quit once trimmed; "quit now" is not a
        // match and prints the usage.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Only spaces separate words, and runs of them are dropped; an empty line gives no
            // first word and falls to default.
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Each case also checks the word count, so "hangup" without an id reaches default.
                switch (a.FirstOrDefault())
                {
                    case "peers" when a.Length == 1:
                        foreach (var peer in await peers.FetchPeers())
                            Console.WriteLine($"peer: {peer.Id} {peer.Contact.Tel} {peer.Contact.Name}, {peer.Contact.Info.InternalInfo.Department}, {peer.Email}, {peer.ImAddress}");
                        break;
                    case "profile" when a.Length <= 2:
                        // With no id it fetches the user's own profile; otherwise it fetches all
                        // peers and matches the id exactly.
                        var peerProfile = a.Length == 1 ? await peers.FetchMyProfile()
                            : await peers.FetchPeerProfile((await peers.FetchPeers()).FirstOrDefault(p => p.Id == a[1]) ?? throw new ArgumentException("no peer " + a[1]));
                        Console.WriteLine("profile: " + peerProfile.Fullname);
                        break;
                    case "history" when a.Length == 1:
                        Console.WriteLine($"history: {(await history.FetchCallHistory()).Length} calls");
                        break;
                    case "call" when a.Length is 2 or 3:
                        // With two words it picks the default endpoint, and with three the
                        // endpoint whose Id equals the third word.
                        var from = deviceProfile.DialingEndpoints.FirstOrDefault(e => a.Length == 2 ? e.IsDefault : e.Id == a[2]) ?? throw new ArgumentException("no endpoint " + a[2]);
                        Console.WriteLine("call: " + (await telephony.MakeCallAsync(new PreparedNumber(a[1]), from)).HostId);
                        break;
                    case "hangup" when a.Length == 2:
                        await telephony.Hangup(Find(a[1]));
                        Console.WriteLine("hung up " + a[1]);
                        break;
                    case "transfer" when a.Length == 3:
                        // A blind transfer is sent with no dialing endpoint.
                        await telephony.TransferBlind(Find(a[1]), new PreparedNumber(a[2]), null);
                        Console.WriteLine($"transferred {a[1]} to {a[2]}");
                        break;
                    case "merge" when a.Length == 3:
                        // Order matters: the first id is passed as the held call and the second as
                        // the active call.
                        await telephony.TransferComplete(Find(a[1]), Find(a[2]));
                        Console.WriteLine($"merged {a[1]} with {a[2]}");
                        break;
                    case "event" when a.Length >= 5:
                        // Words after the fifth form the name, joined by single spaces, so "event
                        // ring c1 in 555 Ann Lee" gives "Ann Lee". Publish hands the event to each
                        // subscription that has not expired.
                        ConnectService.Publish(new CallEvent { EventType = a[1], CallId = a[2], CallDirection = a[3], Caller = new CallParty { PhoneNumber = a[4], DisplayName = a.Length > 5 ? string.Join(" ", a.Skip(5)) : null } });
                        Console.WriteLine("published " + a[2]);
                        break;
                    case "calls" when a.Length == 1:
                        // The Actions flags print as a comma-separated list of names, such as
                        // "Hangup, Hold".
                        foreach (var call in telephony.CallHub.Calls)
                            Console.WriteLine($"call {call.HostId}: {call.CallState} {call.Direction}, caller {call.Caller?.Tel}, called {call.Called?.Tel}, "
                                + $"caller owner {call.IsCallerOwner}, called owner {call.IsCalledOwner}, actions {call.Actions}");
                        break;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the message is printed, and the next line is read.
                Console.WriteLine("error: " + e.Message);
            }
        }

        // Unload stops the keep-alive timer before the device's own unload runs.
        await device.Unload();
        Console.WriteLine("unloaded");
    }
}
