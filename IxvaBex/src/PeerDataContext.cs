using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace IxvaBex
{
    /// <summary>
    /// A peer (airwall) from the service's details; its id is the m2CacheId.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class PeerDataContext : HIPHost
    {
        public PeerDataContext(long id, NSPeerDetails peer) : base(id)
        {
            Details = peer;
        }

        public NSPeerDetails Details { get; }
        public long Id => m2CacheId;
        public string AirwallName => Details.airwall_name;
        public override string DisplayName => AirwallName;
        public override string TooltipDisplayName => "Airwall name";
        public override string TooltipValue => Details.uid;
        public override bool IsOnline => Details.enabled;
        public override bool IsUAuthEnabled => Details.uauth_enabled;

        /// <summary>
        /// Its own addresses and those of its relays.
        /// </summary>
        public ObservableCollection<HostAddress> IPs { get; } = new ObservableCollection<HostAddress>();

        /// <summary>
        /// The peer's own addresses, then its relays' (the relays being peers of the same details).
        /// </summary>
        public void RepopulateIPs()
        {
            var relays = (Details.relays ?? Enumerable.Empty<long>()).Select(id => ThisDeviceDataContext.instance.GetAirwallOfId(id)).Where(p => p != null);
            IPs.Clear();
            foreach (var ip in OwnIPs().Concat(relays.SelectMany(r => r.OwnIPs())).Distinct())
                IPs.Add(ip);
            OnPropertyChanged("IPs");
        }

        internal IEnumerable<HostAddress> OwnIPs()
        {
            return new[] { Details.ul_ip, Details.lsi }.Where(ip => !string.IsNullOrEmpty(ip)).Select(ip => new HostAddress(ip));
        }

        public override void CmdPing_Click(object sender, EventArgs e)
        {
            if (IPs.Count > 0)
                Ping(IPs[0]);
        }

        public override bool isAuthorizedForPolicy(PolicyDataContext pol)
        {
            return pol.Peers.Contains(this);
        }

        internal override bool SatisfiesFilter(string filterString)
        {
            return AirwallName.Contains(filterString, StringComparison.CurrentCultureIgnoreCase)
                || OwnIPs().Any(ip => ip.Address.Contains(filterString, StringComparison.OrdinalIgnoreCase));
        }

        public override bool Equals(object obj)
        {
            return obj is PeerDataContext other && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return AirwallName;
        }
    }
}
