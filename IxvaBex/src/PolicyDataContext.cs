/*
 * Models one policy as a HIPHost node holding observable lists of peers and devices. Each list is
 * wrapped in its default collection view, filtered by the shared CollectionFilter predicate and
 * sorted by DisplayName. Any change to either list makes ThisDeviceDataContext recompute
 * statistics. Expansion state lives in a static list, and selection lives in
 * ThisDeviceDataContext.SelectedPolicies. Both are looked up through the Equals override, which
 * compares only m2CacheId, so a policy object rebuilt with the same id keeps its expanded and
 * selected state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;

namespace IxvaBex {
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PolicyDataContext : HIPHost {
        /// <summary>
        /// Shared across all policies and compared through the Equals override, so one entry stands
        /// for every instance with the same m2CacheId.
        /// </summary>
        public static readonly List<PolicyDataContext> expandedPolicies = new List<PolicyDataContext>();
        /// <summary>
        /// The list's contents are replaced in place rather than swapping the collection, so the
        /// view built in the constructor, with its filter and sort, stays attached. Each Clear and
        /// Add raises CollectionChanged and so a statistics update.
        /// </summary>
        public void SetPeersDataContext(List<PeerDataContext> peerDataContexts) {
            m_peers.Clear();
            foreach (PeerDataContext peerDataContext in peerDataContexts)
                m_peers.Add(peerDataContext);
        }

        private readonly ObservableCollection<PeerDataContext> m_peers = new ObservableCollection<PeerDataContext>();
        private readonly ObservableCollection<DeviceDataContext> m_devices = new ObservableCollection<DeviceDataContext>();
        private ICollectionView m_peersViewSource;
        private ICollectionView m_devicesViewSource;

        private string m_Name;
        public override string TooltipDisplayName { get { return "Policy (overlay network) name"; } }
        public override string TooltipValue { get { return ""; } }

        public override string TooltipIsExpanded
        {
            get
            {
                if (!IsExpanded)
                    return "Show devices participating in this policy";
                else
                    return "Hide devices participating in this policy";
            }
        }

        public override bool IsUAuthEnabled { get { return ThisDeviceDataContext.instance.IsUAuthEnabled; } }

        public bool UAuthAllowsCurrentUser { get { return ThisDeviceDataContext.instance.AuthorizedInPolicy(m2CacheId); } }

        /// <summary>
        /// The checks run in order, so with UAuth off the disabled text is shown whatever the
        /// current user's authorization in this policy.
        /// </summary>
        public string UAuthInfoDisplay
        {
            get
            {
                if (!ThisDeviceDataContext.instance.IsUAuthEnabled)
                    return UAuthDisabledString;
                if (!UAuthAllowsCurrentUser)
                    return UAuthNotAllowLocalString;
                return UAuthAllowLocalString;
            }
        }

        public override bool IsExpanded
        {
            get => expandedPolicies.Contains(this);
            set
            {
                // Held once at most, so a single false collapses it.
                if (value)
                {
                    if (!expandedPolicies.Contains(this))
                        expandedPolicies.Add(this);
                }
                else
                    expandedPolicies.Remove(this);
            }
        }

        public bool IsSelected
        {
            // Selection is found through the Equals override, so it follows m2CacheId rather than
            // the object. Unlike IsExpanded, the setter adds without first checking Contains.
            get => ThisDeviceDataContext.instance.SelectedPolicies.Contains(this);
            set
            {
                if (value)
                    ThisDeviceDataContext.instance.SelectedPolicies.Add(this);
                else
                    ThisDeviceDataContext.instance.SelectedPolicies.Remove(this);
            }
        }

        public ObservableCollection<DeviceDataContext> Devices
        {
            get { return m_devices; }
        }

        public ObservableCollection<PeerDataContext> Peers
        {
            get { return m_peers; }
        }

        public ICollectionView PeersCollectionViewSource { get { return m_peersViewSource; } }
        public ICollectionView DevicesCollectionViewSource { get { return m_devicesViewSource; } }

        public override string DisplayName { get { return m_Name; } }

        /// <summary>
        /// A null DisplayName becomes an empty string. It is then passed with m2CacheId, as text,
        /// to TrayGlobalGUI.AddId, and that result is returned.
        /// </summary>
        public override string ToString() {
            string result = DisplayName ?? "";
            result = TrayGlobalGUI.instance.AddId(result, "" + m2CacheId);
            return result;
        }

        /// <summary>
        /// Also raises Policies on ThisDeviceDataContext, so bindings on the policy collection
        /// re-read after a rename, not only those on this node.
        /// </summary>
        internal void SetName(string name) {
            m_Name = name;
            OnPropertyChanged("DisplayName");
            ThisDeviceDataContext.instance.OnPropertyChanged("Policies");
        }

        public PolicyDataContext(long m2CacheId, string policyname)
            : base(m2CacheId) {

            m_Name = policyname;
            OnPropertyChanged("DisplayName");

            // Any add, remove or clear on either list triggers a statistics recount, including
            // every step of SetPeersDataContext.
            m_peers.CollectionChanged += (a, d) => ThisDeviceDataContext.instance.UpdateStatistics();
            m_devices.CollectionChanged += (a, d) => ThisDeviceDataContext.instance.UpdateStatistics();

            //Create view sources and set them up for sorting and filtering
            m_peersViewSource = CollectionViewSource.GetDefaultView(m_peers);
            // Peers and devices share one predicate, so one filter text narrows both lists. An
            // empty text shows everything.
            m_peersViewSource.Filter = CollectionFilter.instance.CustomFilter;
            m_peersViewSource.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));

            m_devicesViewSource = CollectionViewSource.GetDefaultView(m_devices);
            m_devicesViewSource.Filter = CollectionFilter.instance.CustomFilter;
            m_devicesViewSource.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));

            // Every new policy starts out expanded, without a second entry for one rebuilt.
            IsExpanded = true;
        }

        internal void RemovePeer(PeerDataContext pdc)
        {
            if(m_peers.Contains(pdc))
                m_peers.Remove(pdc);

            // Devices are picked by comparing ManagingHIPService with the removed peer. The query
            // is copied to a list first, because removing from m_devices while enumerating a live
            // Where over it would throw.
            List<DeviceDataContext> deviceList = m_devices.Where(d => d.ManagingHIPService == pdc).ToList();
            foreach (DeviceDataContext dev in deviceList) {
                // Clearing dev.Policies detaches the device from every policy it lists, not just
                // this one, before it leaves this list.
                dev.Policies.Clear();
                m_devices.Remove(dev);
            }
        }

        /// <summary>
        /// With removeFromPolicies false, only this policy's device list changes, and dev.Policies
        /// is left as it is.
        /// </summary>
        internal void RemoveDevice(DeviceDataContext dev, bool removeFromPolicies = true)
        {
            if (removeFromPolicies)
                dev.Policies.Remove(this);
            m_devices.Remove(dev);
        }

        internal DeviceDataContext AddDeviceFromPolicyPart(PolicyDataContext policyDataContext, PeerDataContext pdc) {
            System.Diagnostics.Debugger.Break();
            return null;
        }

        public override bool IsOnline
        {
            get { return true; }
        }

        public override string StatusString
        {
            get { return "policy"; }
        }

        internal void SelectAllDevices(bool isChecked) {

        }

        internal void SelectAllPeers(bool isChecked) {
        }

        /// <summary>
        /// Equality depends only on the runtime type and m2CacheId. For example, two instances with
        /// id 7 and different names are equal, while a subclass instance never equals a plain
        /// PolicyDataContext.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType())
                return false;
            PolicyDataContext other = (PolicyDataContext)obj;
            return m2CacheId == other.m2CacheId;
        }

        /// <summary>
        /// The hash uses the same id as Equals, so equal policies land in the same bucket of any
        /// hash-based set.
        /// </summary>
        public override int GetHashCode() {
            return m2CacheId.GetHashCode();
        }

        /// <summary>
        /// Refresh re-runs the filter and sort over the device list. Raising the property
        /// afterwards makes bindings on the view read it again.
        /// </summary>
        internal void ReflectDevicesCollectionViewChanges() {
            m_devicesViewSource.Refresh();
            OnPropertyChanged("DevicesCollectionViewSource");
        }

        /// <summary>
        /// This is the same refresh-then-notify step as for devices, applied to the peer view.
        /// </summary>
        internal void ReflectPeersCollectionViewChanges() {
            m_peersViewSource.Refresh();
            OnPropertyChanged("PeersCollectionViewSource");
        }

        public override void CmdPing_Click(object sender, EventArgs e) {
        }

        public override bool isAuthorizedForPolicy(PolicyDataContext pol) {
            return true;
        }

        /// <summary>
        /// Always true, so CustomFilter admits a policy itself whatever the filter text is.
        /// </summary>
        internal override bool SatisfiesFilter(string filterString) {
            return true;
        }
    }
}
