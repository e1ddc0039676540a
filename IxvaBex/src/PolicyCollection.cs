using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace IxvaBex
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PolicyCollectionDataContext : Notifier
    {
        public enum ShowTypeEnum { Devices, Switches };
        /// <summary>
        /// The peer currently selected in the view, or null.
        /// </summary>
        protected PeerDataContext _selectedHIPservice = null;

        readonly ObservableCollection<PolicyDataContext> m_policies = new ObservableCollection<PolicyDataContext>();

        /// <summary>
        /// Policies the user has selected; RemovePolicy drops a policy from this set too.
        /// </summary>
        readonly HashSet<PolicyDataContext> selected_policies = new HashSet<PolicyDataContext>();

        PolicyCollectionDataContext()
        {
            ShowType = ShowTypeEnum.Devices;
            // Each add, remove or clear of the policy list refreshes the summary text and the tray
            // tooltip.
            m_policies.CollectionChanged += delegate(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                UpdateStatistics();
            };
        }

        public void UpdateStatistics()
        {
            OnPropertyChanged("PoliciesNumberDescr");
            TrayGlobalGUI.instance.SetNeedUpdateIconTooltip();
        }

        internal void ReflectCollectionViewChanges()
        {
            foreach (PolicyDataContext p in Policies)
            {
                p.ReflectDevicesCollectionViewChanges();
                p.ReflectPeersCollectionViewChanges();
            }
        }

        public int GetTotalNumberOfDevices()
        {
            return m_policies.Sum(pol => pol.Devices.Count);
        }

        public int GetTotalNumberOfConnectedDevices()
        {
            return m_policies.Sum(pol => pol.Devices.Where(d => d.IsOnline).Count());
        }

        /// <summary>
        /// Counts are summed per policy, so a device or peer in two policies counts twice. Example:
        /// one network with 3 devices (2 online) and one with 1 offline device give, for Devices,
        /// "2 connected out of total: 4 device(s) in 2 network(s)". Switches counts peers instead
        /// and says Airwall(s).
        /// </summary>
        public string GetPoliciesNumberDescr(ShowTypeEnum type)
        {
            int nConnected = (type == ShowTypeEnum.Devices
                ? m_policies.Sum(pol => pol.Devices.Where(d => d.IsOnline).Count())
                : m_policies.Sum(pol => pol.Peers.Where(d => d.IsOnline).Count()));

            var total = (type == ShowTypeEnum.Devices
                ? m_policies.Sum(pol => pol.Devices.Count)
                : m_policies.Sum(pol => pol.Peers.Count));

            return type == ShowTypeEnum.Devices
                ? "" + nConnected + " connected out of total: " + total + " device(s) in " + m_policies.Count + " network(s)"
                : "" + nConnected + " connected out of total: " + total + " Airwall(s) in " + m_policies.Count + " network(s)";
        }
        /// <summary>
        /// Reads ShowType at the moment it is read, so it reflects whichever type is current when a
        /// change notification arrives.
        /// </summary>
        public string PoliciesNumberDescr { get { return GetPoliciesNumberDescr(ShowType); } }

        public IEnumerable<PolicyDataContext> Policies { get { return m_policies; } }

        public HashSet<PolicyDataContext> SelectedPolicies { get { return selected_policies; } }

        /// <summary>
        /// Covers every policy: each peer's own IPs joined with its relays' IPs. Union removes
        /// duplicates within one peer, but a peer that appears in two policies yields its addresses
        /// twice.
        /// </summary>
        public IEnumerable<HostAddress> GetSelectedPolicyPeerIPs()
        {
            return m_policies.SelectMany(pdc => pdc.Peers.SelectMany(p => p.IPs.Union(p.Relays.SelectMany(r => r.IPs))));
        }
        /// <summary>
        /// Yields the IP of each device in each policy, with duplicates kept.
        /// </summary>
        public IEnumerable<HostAddress> GetSelectedPolicyDeviceIPs()
        {
            return m_policies.SelectMany(pdc => pdc.Devices).Select(d => d.IP);
        }

        public PeerDataContext SelectedHIPservice
        {
            get { return _selectedHIPservice; }
            set
            {
                // Setting the same peer again does nothing; otherwise both the new and the old
                // peer raise IsSelected so their items redraw.
                if (value == _selectedHIPservice)
                    return;

                PeerDataContext old = _selectedHIPservice;
                _selectedHIPservice = value;
                OnPropertyChanged();
                if (_selectedHIPservice != null)
                    value.OnPropertyChanged("IsSelected");
                if (old != null)
                    old.OnPropertyChanged("IsSelected");
            }
        }

        public static PolicyCollectionDataContext instance
        {
            get { return _instance; }
        }

        private PolicyDataContext AddPolicy(string policyname, string policyid)
        {
            PolicyDataContext policy = null;
            // Policies are matched by id, ignoring case in the current culture. An existing policy
            // only has its name replaced when the name differs.
            if ((policy = m_policies.FirstOrDefault<PolicyDataContext>(pol => pol.Id.Equals(policyid, System.StringComparison.CurrentCultureIgnoreCase))) == null)

            {
                policy = new PolicyDataContext(policyname, policyid);
                m_policies.Add(policy);
                OnPropertyChanged(null, true);
            }
            if (policy.DisplayName != policyname)
                policy.SetName(policyname);

            return policy;
        }

        /// <summary>
        /// Sets the policies which match across the local relay and the peer
        /// </summary>
        /// <param name="ulPolicies"></param>
        /// <param name="pdc"></param>
        internal void SetPoliciesForPeer(List<PeerULPolicy> ulPolicies, List<PeerOLPolicy> olPolicies, PeerDataContext pdc)
        {
            // Runs synchronously through the GUI dispatcher, because it changes the policy
            // collection and the policies' peer lists.
            TrayGlobalGUI.instance.dispatcher.Invoke(() =>
            {
                // A snapshot of the policies that hold this peer now, keyed by id ignoring case.
                // Ids that are still listed are removed from it, leaving the policies the peer
                // must leave.
                var currentPolicies = m_policies.Where(p => p.Peers.Contains(pdc)).ToDictionary(p => p.Id, p => p, System.StringComparer.CurrentCultureIgnoreCase);
                foreach (PeerULPolicy polData in ulPolicies)
                {
                    string polName = polData.name.ToString();
                    string polId = polData.id.ToString();
                    // An id of "0" is never linked. Because it also stays in currentPolicies, the
                    // peer is unlinked from any policy with that id.
                    if (polId.Equals("0"))
                        continue;
                    LinkPolicyWithPeer(polName, polId, pdc);
                    // Keys match ignoring case, as networks are found.
                    currentPolicies.Remove(polData.id);
                }
                foreach (KeyValuePair<string, PolicyDataContext> kvp in currentPolicies)
                {
                    kvp.Value.RemovePeer(pdc);
                }
                // Overlay policies are applied only after the peer's policy links are settled.
                pdc.applyOLPolicy(olPolicies);
            });
        }

        internal PolicyDataContext PolicyWithId(string policyid)
        {
            return m_policies.FirstOrDefault(pol => pol.Id.Equals(policyid, System.StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Creates or renames the policy as needed and adds the peer at most once.
        /// </summary>
        internal PolicyDataContext LinkPolicyWithPeer(string policyname, string policyid, PeerDataContext pdc)
        {
            PolicyDataContext p = AddPolicy(policyname, policyid);
            if (!p.Peers.Contains(pdc))
                p.AddPeer(pdc);

            return p;
        }

        internal void AddOwnRelay(PeerDataContext relay)
        {
        }

        internal void Clear()
        {
            TrayGlobalGUI.instance.dispatcher.Invoke(() =>
            {
                m_policies.Clear();
            });
        }

        /// <summary>
        /// Called from PeerCollectionDataContext.RemovePeer once a policy has no peers. It removes
        /// the policy from the list, the selection and the expanded set.
        /// </summary>
        internal void RemovePolicy(PolicyDataContext p)
        {
            m_policies.Remove(p);
            SelectedPolicies.Remove(p);
            PolicyDataContext.expandedPolicies.Remove(p);
            OnPropertyChanged(null, true);
        }

        /// <summary>
        /// A plain auto-property: setting it raises no change, so PoliciesNumberDescr shows the new
        /// type only on its next notification.
        /// </summary>
        public ShowTypeEnum ShowType
        {
            get;
            set;
        }

        /// <summary>
        /// Marking the request handled stops it from bubbling up to a ScrollViewer, so selecting an
        /// item doesn't scroll the tree.
        /// </summary>
        void TreeViewItem_RequestBringIntoView(object sender, System.Windows.RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        private static PolicyCollectionDataContext _instance = new PolicyCollectionDataContext();
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PolicyCollectionFilter : Notifier
    {
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                // The check runs before trimming, so text that differs only by surrounding spaces
                // still notifies and refreshes every view.
                if (value == _filterString)
                    return;
                _filterString = value.Trim();
                OnPropertyChanged();
                // Each policy re-evaluates its device and peer views against the new text.
                PolicyCollectionDataContext.instance.ReflectCollectionViewChanges();
            }
        }

        public bool CustomFilter(object item)
        {
            // Each item must be an HIPHost, which tests itself against the trimmed filter text.
            return (item as HIPHost).SatisfiesFilter(_filterString);
        }

        public static PolicyCollectionFilter instance
        {
            get { return _instance; }
        }

        public string _filterString = "";
        private static PolicyCollectionFilter _instance = new PolicyCollectionFilter();
    }
}
