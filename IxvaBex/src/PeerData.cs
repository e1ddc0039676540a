/*
 * Defines the JSON shapes of a peer network snapshot (local peer id, reachable peers, overlays,
 * policies and remote devices) and of per-peer user-authentication status. ProcessDetails turns
 * one snapshot into UI state on ThisDeviceDataContext. It builds a PeerDataContext for each peer,
 * and only if that set is accepted does it go on. It then builds device contexts by pairing each
 * remote device with its peer's airwall name, sets overlays and policies, refreshes IPs for each
 * peer and for the device, syncs the raw peer list and raises change notifications. The remaining
 * types give compact text forms, and a string extension adds Contains with a chosen comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;

namespace IxvaBex
{
    [DataContract]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class UAuthInfo
    {
        /// <summary>
        /// With DataContract on the class, Json.NET maps only members that are opted in, which the
        /// JsonProperty on each field does.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        public string user;
        [Newtonsoft.Json.JsonProperty]
        public string timeout;
        [Newtonsoft.Json.JsonProperty]
        public string ts;
        [Newtonsoft.Json.JsonProperty]
        public string hit;
    }

    [DataContract]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PeerUAuthStatuses
    {
        [Newtonsoft.Json.JsonProperty]
        public string bhi_uid;
        [Newtonsoft.Json.JsonProperty]
        [Newtonsoft.Json.JsonConverter(typeof(BooleanJsonConverter))] public bool uauth_enabled;
        [Newtonsoft.Json.JsonProperty]
        public UAuthInfo uauth_info;
        [Newtonsoft.Json.JsonProperty]
        public List<string> authorized_ovls;

        public List<long> AuthorizedOvlsAsIds()
        {
            return OvlsAsIds(authorized_ovls);
        }

        /// <summary>
        /// The overlays' ids; an entry that is no number is left out, and no list gives an empty one.
        /// </summary>
        internal static List<long> OvlsAsIds(List<string> ovls)
        {
            // For ["5", "x", "7"] the filter drops "x" and the result is [5, 7]; each kept entry
            // is parsed twice, once to test it and once to convert it.
            return (ovls ?? new List<string>()).Where(o => long.TryParse(o, out _)).Select(long.Parse).ToList();
        }

    }

    [DataContract]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PeerData
    {
        [Newtonsoft.Json.JsonProperty]
        public long localPeerID;
        [Newtonsoft.Json.JsonProperty]
        public List<NSPeerDetails> peers; //list of peers that the peer can communicate with
        [Newtonsoft.Json.JsonProperty]
        public List<NSOverlay> overlays; //the peers overlay information
        [Newtonsoft.Json.JsonProperty]
        public List<NSPolicy> policies; //how the local peer connects to other peers
        [Newtonsoft.Json.JsonProperty]
        public List<NSRemoteDevice> remote_devices; //known devices on the network

        public override string ToString()
        {
            return $"{this.localPeerID}=>peers#={this.peers.Count},overlay#={this.overlays.Count},policies#={this.policies.Count},remote_devices#={this.remote_devices.Count})";
        }
         /// <summary>
         /// Changes ThisDeviceDataContext, so it is meant for the UI thread, as the first call
         /// checks; a false from SetPeerDataContexts ends it before devices, overlays, IPs, the
         /// peer sync and the status update are touched.
         /// </summary>
         internal void ProcessDetails()
        {
            TrayGlobalGUI.instance.AssertOnUIThread(true);
            var peerContexts = new List<PeerDataContext>();
            // peers and remote_devices are walked directly, so both must be non-null lists; each
            // peer gets a context keyed by its id.
            foreach (var peer in peers)
            {
                
                var context = new PeerDataContext(peer.id, peer);
                peerContexts.Add(context);
            }
            if (!ThisDeviceDataContext.instance.SetPeerDataContexts(peerContexts, localPeerID))
            {
                return;
            }

            // Collected in a set and then passed on as a list, so entries the set counts as equal
            // are kept once.
            HashSet<DeviceDataContext> deviceContexts = new HashSet<DeviceDataContext>();
            //join remote_devs with their peers - as the airwall name is on the peer itself, not the remotedev
            foreach (var remoteDev in remote_devices)
            {
                
                // The airwall is looked up by the remote device's id, after the new peer contexts
                // were set above; when no airwall is found, every device of that remote is
                // skipped.
                foreach (var dev in remoteDev.devices)
                {
                    var peer = ThisDeviceDataContext.instance.GetAirwallOfId(remoteDev.id);
                    if (peer != null)
                    {
                        var deviceContext = new DeviceDataContext(0, dev.ip, dev.name, peer.AirwallName);
                        deviceContexts.Add(deviceContext);
                    }
                }
            }
            
            ThisDeviceDataContext.instance.SetDeviceDataContexts(deviceContexts.ToList());
            ThisDeviceDataContext.instance.SetOverlayContexts(overlays, policies);

            // Per-peer IPs are rebuilt only after the device and overlay contexts are in place,
            // and before the peer sync and the device-wide rebuild.
            foreach (var peer in peerContexts)
            {
                peer.RepopulateIPs();
            }

            ThisDeviceDataContext.instance.SyncPeers(peers);

            ThisDeviceDataContext.instance.RepopulateIPs();
            // A null property name tells WPF bindings that every property of the context may have
            // changed.
            ThisDeviceDataContext.instance.OnPropertyChanged(null);


            TrayGlobalGUI.instance.UpdateHIPStatus(null);
        }
    }

    public class NSPeerDetails
    {
        [Newtonsoft.Json.JsonProperty] public string airwall_name;
        [Newtonsoft.Json.JsonProperty] public string uid;
        [Newtonsoft.Json.JsonProperty][Newtonsoft.Json.JsonConverter(typeof(BooleanJsonConverter))] public bool enabled;
        [Newtonsoft.Json.JsonProperty] public int flags;
        [Newtonsoft.Json.JsonProperty] public string hit;
        [Newtonsoft.Json.JsonProperty] public string ul_ip;
        [Newtonsoft.Json.JsonProperty] public string lsi;
        [Newtonsoft.Json.JsonProperty][Newtonsoft.Json.JsonConverter(typeof(BooleanJsonConverter))] public bool uauth_enabled;
        
        [Newtonsoft.Json.JsonProperty] public long id;
        [Newtonsoft.Json.JsonProperty] public List<long> relays;

        public override string ToString()
        {
            // For id 4, airwall name "A" and relays [1, 2] this gives "id=4, A, relays=1,2".
            return $"id={id}, {airwall_name}, relays={string.Join<long>(",", relays)}";
        }
    }

    public class NSOverlay
    {
        [Newtonsoft.Json.JsonProperty] public long oid;
        [Newtonsoft.Json.JsonProperty] public string name;

        public override string ToString()
        {
            return $"oid={oid}={name}";
        }
    }
    public class NSPolicy
    {
        [Newtonsoft.Json.JsonProperty] public long oid;
        [Newtonsoft.Json.JsonProperty] public long id;
        [Newtonsoft.Json.JsonProperty] public bool block;
        [Newtonsoft.Json.JsonProperty] public List<long> local_peers;
        [Newtonsoft.Json.JsonProperty] public List<long> remote_peers;

        public override string ToString()
        {
            return $"oid={oid}, id={id}, remote peers={string.Join<long>(",", remote_peers)}";
        }
    }
    public class NSRemoteDevice
    {
        [Newtonsoft.Json.JsonProperty] public long id;
        [Newtonsoft.Json.JsonProperty] public List<NSDevice> devices;

        public override string ToString()
        {
            // Each device uses NSDevice.ToString, so id 7 with two devices renders as "7~a@x,b@y".
            return $"{id}~{string.Join<NSDevice>(",", devices)}";
        }
    }
    public class NSDevice
    {
        [Newtonsoft.Json.JsonProperty] public string name;
        [Newtonsoft.Json.JsonProperty] public string ip;
        public string airwall;

        public override string ToString()
        {
            return $"{name}@{ip}";
        }

        public string TooltipValue
        {
            get
            {
                return "Device";
            }
        }

        public string DisplayName
        {
            get
            {
                return name;
            }
        }

        public string AirwallName
        {
            get
            {
                return airwall;
            }
        }

    }

    public static class StringExtensions
    {
        /// <summary>
        /// Supports comparing for "string.Contains(string)" but allowing a specified StringComparison instead of just ordinal.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // When source is null the ?. yields a null int?, and null >= 0 is false, so the method
            // returns false instead of throwing; a match at any index, 0 included, returns true.
            return source?.IndexOf(toCheck, comp) >= 0;
        }
    }

}
