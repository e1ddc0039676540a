using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace IxvaBex
{
    /// <summary>
    /// This device as the service reports it, its sign-in state, and the network view: the
    /// policies (one for each overlay) with the peers and devices they reach, and all peers and devices.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ThisDeviceDataContext : Notifier
    {
        public static ThisDeviceDataContext instance { get; private set; }

        public static void Init()
        {
            instance = new ThisDeviceDataContext();
        }

        Dictionary<long, PeerDataContext> peers = new Dictionary<long, PeerDataContext>();

        string deviceId = "", ip, netmask, underIP, underIface;
        bool firewallMode, canChangeFirewallMode;
        public string DeviceId { get => deviceId; set => Set(ref deviceId, value); }
        public string IP { get => ip; set => Set(ref ip, value); }
        public string Netmask { get => netmask; set => Set(ref netmask, value); }
        public string UnderIP { get => underIP; set => Set(ref underIP, value); }
        public string UnderIface { get => underIface; set => Set(ref underIface, value); }
        public bool FirewallMode { get => firewallMode; private set => Set(ref firewallMode, value); }
        public bool CanChangeFirewallMode { get => canChangeFirewallMode; set => Set(ref canChangeFirewallMode, value); }
        public ServiceControllerStatus ServiceStatus { get; private set; } = ServiceControllerStatus.Stopped;

        public UAuthInfo uauth_info { get; set; }
        public bool uauth_enabled { get; set; }
        public List<long> authorized_ovls { get; set; }
        public string uauth_username { get; set; }
        public string local_username { get; set; }

        /// <summary>
        /// The local peer, found among the service's peers by its id.
        /// </summary>
        public PeerDataContext LocalPeer { get; private set; }

        public ObservableCollection<PolicyDataContext> Policies { get; } = new ObservableCollection<PolicyDataContext>();
        public HashSet<PolicyDataContext> SelectedPolicies { get; } = new HashSet<PolicyDataContext>();

        /// <summary>
        /// The peers other than the local one, and the devices behind them.
        /// </summary>
        public ObservableCollection<PeerDataContext> Peers { get; } = new ObservableCollection<PeerDataContext>();
        public ObservableCollection<DeviceDataContext> Devices { get; } = new ObservableCollection<DeviceDataContext>();

        /// <summary>
        /// This device's addresses: its own, its underlay's and the local peer's.
        /// </summary>
        public ObservableCollection<HostAddress> IPs { get; } = new ObservableCollection<HostAddress>();

        public bool IsUAuthEnabled => uauth_enabled;
        public bool isUAuthLoggedOn => !string.IsNullOrEmpty(uauth_info?.user);

        public string StatisticsDescr => $"{GetTotalNumberOfConnectedDevices()} connected out of {GetTotalNumberOfDevices()} device(s) in {Policies.Count} network(s)";

        public bool AuthorizedInPolicy(long m2CacheId)
        {
            return authorized_ovls != null && authorized_ovls.Contains(m2CacheId);
        }

        public void SetFWMode(bool fwMode)
        {
            FirewallMode = fwMode;
        }

        public void ReflectChangedProperties()
        {
            OnPropertyChanged(null);
            foreach (var policy in Policies)
                policy.OnPropertyChanged(null);
            TrayGlobalGUI.instance.SetNeedUpdateIcon();
        }

        public void CleanUAuthInfo()
        {
            uauth_info = null;
            uauth_username = null;
            authorized_ovls = null;
            ReflectChangedProperties();
        }

        /// <summary>
        /// A service that is not installed counts as stopped.
        /// </summary>
        public void UpdateServiceStatus(ServiceController controller)
        {
            try
            {
                controller.Refresh();
                ServiceStatus = controller.Status;
            }
            catch (InvalidOperationException)
            {
                ServiceStatus = ServiceControllerStatus.Stopped;
            }
            OnPropertyChanged("ServiceStatus");
        }

        public void UpdateStatistics()
        {
            OnPropertyChanged("StatisticsDescr");
            TrayGlobalGUI.instance.CheckNeedUpdateIconTooltip();
        }

        internal void ReflectCollectionViewChanges()
        {
            foreach (PolicyDataContext p in Policies)
            {
                p.ReflectDevicesCollectionViewChanges();
                p.ReflectPeersCollectionViewChanges();
            }
        }

        /// <summary>
        /// Devices are counted once, however many policies reach them.
        /// </summary>
        public int GetTotalNumberOfDevices()
        {
            return Policies.SelectMany(p => p.Devices).Distinct().Count();
        }

        public int GetTotalNumberOfConnectedDevices()
        {
            return Policies.SelectMany(p => p.Devices).Distinct().Count(d => d.IsOnline);
        }

        /// <summary>
        /// Keeps the peers by id; false when the local peer is not among them.
        /// </summary>
        internal bool SetPeerDataContexts(List<PeerDataContext> peerContexts, long localPeerID)
        {
            peers = peerContexts.ToDictionary(p => p.Id);
            peers.TryGetValue(localPeerID, out PeerDataContext local);
            LocalPeer = local;
            return local != null;
        }

        internal PeerDataContext GetAirwallOfId(long id)
        {
            peers.TryGetValue(id, out PeerDataContext peer);
            return peer;
        }

        /// <summary>
        /// Keeps the devices, each with the airwall it sits behind.
        /// </summary>
        internal void SetDeviceDataContexts(List<DeviceDataContext> deviceContexts)
        {
            foreach (var device in deviceContexts)
                device.ManagingHIPService = peers.Values.FirstOrDefault(p => p.AirwallName == device.AirwallName);
            Sync(Devices, deviceContexts);
        }

        /// <summary>
        /// One policy for each overlay, holding the peers that the overlay's unblocked policies reach
        /// from the local peer and the devices behind them. A policy already shown is kept, so its
        /// expanded and selected state stays; one whose overlay is gone is dropped.
        /// </summary>
        internal void SetOverlayContexts(List<NSOverlay> overlays, List<NSPolicy> policies)
        {
            foreach (var device in Devices)
                device.Policies.Clear();
            var current = new List<PolicyDataContext>();
            foreach (var overlay in overlays)
            {
                PolicyDataContext policy = Policies.FirstOrDefault(p => p.m2CacheId == overlay.oid);
                if (policy == null)
                {
                    policy = new PolicyDataContext(overlay.oid, overlay.name);
                    Policies.Add(policy);
                }
                else if (policy.DisplayName != overlay.name)
                {
                    policy.SetName(overlay.name);
                }

                var reached = policies
                    .Where(p => p.oid == overlay.oid && !p.block && p.local_peers != null && p.local_peers.Contains(LocalPeer.Id))
                    .SelectMany(p => p.remote_peers ?? new List<long>())
                    .Distinct()
                    .Select(GetAirwallOfId)
                    .Where(p => p != null && !p.Equals(LocalPeer))
                    .ToList();
                policy.SetPeersDataContext(reached);
                policy.Devices.Clear();
                foreach (var device in Devices.Where(d => reached.Contains(d.ManagingHIPService)))
                {
                    policy.Devices.Add(device);
                    device.Policies.Add(policy);
                }
                current.Add(policy);
            }
            foreach (var gone in Policies.Except(current).ToList())
            {
                Policies.Remove(gone);
                SelectedPolicies.Remove(gone);
                PolicyDataContext.expandedPolicies.Remove(gone);
            }
            UpdateStatistics();
        }

        /// <summary>
        /// Brings the peer list in line with the service's, leaving out the local peer.
        /// </summary>
        internal void SyncPeers(List<NSPeerDetails> peerDetails)
        {
            Sync(Peers, peerDetails.Select(p => GetAirwallOfId(p.id)).Where(p => p != null && !p.Equals(LocalPeer)));
        }

        public void RepopulateIPs()
        {
            var own = new[] { IP, UnderIP }.Where(ip => !string.IsNullOrEmpty(ip)).Select(ip => new HostAddress(ip));
            Sync(IPs, own.Concat(LocalPeer?.IPs ?? Enumerable.Empty<HostAddress>()).Distinct());
        }

        /// <summary>
        /// A status message sets these on each pass; bindings hear only of a change.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Makes the collection hold the items in their order: what is gone is removed, what is new
        /// or changed is put in place.
        /// </summary>
        static void Sync<T>(ObservableCollection<T> collection, IEnumerable<T> items)
        {
            var list = items.ToList();
            foreach (var gone in collection.Where(c => !list.Contains(c)).ToList())
                collection.Remove(gone);
            for (int i = 0; i < list.Count; i++)
            {
                int at = collection.IndexOf(list[i]);
                if (at == i)
                    collection[i] = list[i];
                else
                {
                    if (at >= 0)
                        collection.RemoveAt(at);
                    collection.Insert(i, list[i]);
                }
            }
        }
    }
}
