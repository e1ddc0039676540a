/*
 * Keeps the peer state as a singleton: peer contexts keyed by bhi_uid, plus peer contexts and
 * association data keyed by hit. SyncPeers passes a peer list through AddPeerJson, which creates
 * or updates each PeerDataContext. AddPeerJson sends the local device's record to
 * ThisDeviceDataContext and hands other peers' policies to PolicyCollectionDataContext. Peers
 * missing from the list are then removed, together with their policy links. UpdatePeer stores
 * association state per hit and refreshes the matching peer. PeerULPolicy and PeerOLPolicy are the
 * JSON shapes of the policies each peer carries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using System.Windows.Threading;
using System.Reflection;

namespace IxvaBex
{
    [DataContract]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PeerULPolicy
    {
        [JsonProperty]
        public string id;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string bhi_uid;
    }

    [DataContract]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PeerOLPolicy
    {
        [JsonProperty]
        public string ovl_id;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string device_name;
        [JsonProperty]
        public List<string> ln_ips;
        [JsonProperty]
        public object dg_src;
        [JsonProperty]
        public object dg_dst;
    }

    public class PeerCollectionDataContext
    {
        /// <summary>
        /// Drops all association data, then has every known peer re-raise its property changes so
        /// bound views refresh.
        /// </summary>
        public void ServiceStoped()
        {
            m_hitAssocData.Clear();

            foreach (PeerDataContext pdc in m_peers.Values)
            {
                pdc.ReflectChangedProperties();
            }
        }

        public void UpdatePeer(AssocData dynPeer)
        {
            // Association data with no peer hit can't be keyed, so it is ignored.
            if (dynPeer.peer_hi == null)
            {
                return;
            }

            HIPAssocStatus status = HIPAssocStatus.UNASSOCIATED;
            // A state that names no HIPAssocStatus value, even ignoring case, falls back to
            // UNASSOCIATED.
            if (!Enum.TryParse(dynPeer.state, true, out status))
            {
                status = HIPAssocStatus.UNASSOCIATED;
            }

            HIPAssocData assoc = new HIPAssocData(dynPeer, status);

            // Later data for the same hit replaces earlier data. Only a peer already mapped by hit
            // is refreshed, but the data is stored even when no peer has that hit yet.
            m_hitAssocData[dynPeer.peer_hi] = assoc;
            if (m_hitPeers.ContainsKey(dynPeer.peer_hi))
            {
                m_hitPeers[dynPeer.peer_hi].ReflectChangedProperties();
            }
            TORVOTIADebug.WriteLine(LogLevelEnum.debug,
                "Peer " + Convert.ToString(dynPeer.peer_hi) +
                " has status " + Convert.ToString(dynPeer.state));
        }

        public void AddPeerJson(PeerData peerDetails)
        {
            // Any exception is logged and swallowed, so one bad record doesn't stop SyncPeers from
            // handling the rest.
            try
            {
                string bhi_uid = peerDetails.bhi_uid;
                string this_device_uid = ThisDeviceDataContext.instance.DeviceId;
                PeerDataContext pdc = null;
                if (m_peers.ContainsKey(bhi_uid))
                {
                    pdc = m_peers[bhi_uid];
                    pdc.Details = peerDetails;
                    pdc.ReflectChangedProperties();
                }
                else
                {
                    pdc = new PeerDataContext(bhi_uid);
                    pdc.Details = peerDetails;
                    m_peers.Add(bhi_uid, pdc);
                    // The hit map is filled only when a peer is first seen, and only if it has a
                    // hit.
                    if (pdc.Details.hit != null)
                    {
                        m_hitPeers[pdc.Details.hit] = pdc;
                        pdc.OnPropertyChanged(null, true);
                    }
                }
                if (pdc != null)
                {
                    // With an empty device id, no peer counts as this device and no policies are
                    // set for any peer.
                    if (this_device_uid.Length > 0)
                    {
                        // A bhi_uid that ends with this device's id marks this device: its details
                        // go to ThisDeviceDataContext and none of its policies are linked.
                        if (bhi_uid.EndsWith(this_device_uid))
                        {
                            ThisDeviceDataContext.instance.Details = pdc.Details;
                            ThisDeviceDataContext.instance.OnPropertyChanged(null, false);
                        }
                        else
                        {
                            PolicyCollectionDataContext.instance.SetPoliciesForPeer(peerDetails.ul_policies, peerDetails.ol_policies, pdc);
                        }
                    }

                    pdc.ReflectChangedProperties();
                }
            }
            catch (Exception e)
            {
                TORVOTIADebug.WriteLine(LogLevelEnum.error, e.Message);
            }
        }
        public static PeerCollectionDataContext instance
        {
            get { return _instance; }
        }

 
        public Dictionary<string, PeerDataContext> Peers
        {
            get { return m_peers; }
            set { m_peers = value; }
        }


        public Dictionary<string, HIPAssocData> AssocDataMap
        {
            get { return m_hitAssocData; }
            set { m_hitAssocData = value; }
        }


        protected Dictionary<string, PeerDataContext> m_peers = new Dictionary<string, PeerDataContext>();
        protected Dictionary<string, HIPAssocData> m_hitAssocData = new Dictionary<string, HIPAssocData>();
        protected Dictionary<string, PeerDataContext> m_hitPeers = new Dictionary<string, PeerDataContext>();
        private static PeerCollectionDataContext _instance = new PeerCollectionDataContext();

        /// <summary>
        /// Forgets all peers and policies but leaves both hit maps as they are, so the next
        /// SyncPeers rebuilds every peer from scratch.
        /// </summary>
        internal void RenewPeers()
        {
            m_peers.Clear();
            PolicyCollectionDataContext.instance.Clear();
        } 

        internal void SyncPeers(List<PeerData> peers)
        {
            // The copy is taken before adding, so it holds only the previously known peers. Each
            // peer in the new list is struck off, and whatever remains is removed.
            Dictionary<string, PeerDataContext> removedPeers = new Dictionary<string, PeerDataContext>(m_peers);
            peers.ForEach(delegate(PeerData peer)
            {
                instance.AddPeerJson(peer);
                removedPeers.Remove(peer.bhi_uid);
            });

            foreach (KeyValuePair<string, PeerDataContext> p in removedPeers)
            {
                RemovePeer(p.Value);
            }
            TrayGlobalGUI.instance.CheckHipStatus(null);
        }

        private void RemovePeer(PeerDataContext p)
        {
            // Policy edits go through the GUI dispatcher, as in SetPoliciesForPeer and Clear.
            // Empty policies are gathered first and removed after the loop, because removing them
            // while enumerating Policies would break the enumeration.
            TrayGlobalGUI.instance.dispatcher.Invoke(() =>
            {
                List<PolicyDataContext> rem = new List<PolicyDataContext>();
                foreach (PolicyDataContext pol in PolicyCollectionDataContext.instance.Policies)
                {
                    pol.RemovePeer(p);
                    if (pol.Peers.Count == 0)
                        rem.Add(pol);
                }

                foreach (PolicyDataContext pol in rem)
                    PolicyCollectionDataContext.instance.RemovePolicy(pol);
            });

            m_peers.Remove(p.Id);
            // The hit maps are keyed by the peer's hit, not its id.
            if (p.Details.hit != null)
            {
                m_hitPeers.Remove(p.Details.hit);
                m_hitAssocData.Remove(p.Details.hit);
            }
        }
    }
}
