using System;
using System.Collections.Generic;
using System.Reflection;

namespace IxvaBex
{
    /// <summary>
    /// A device behind an airwall; equal when its address, name and airwall are.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class DeviceDataContext : HIPHost
    {
        readonly string name;

        public DeviceDataContext(long id, string ip, string name, string airwallName) : base(id)
        {
            IP = new HostAddress(ip);
            this.name = name;
            AirwallName = airwallName;
        }

        public HostAddress IP { get; }
        public string AirwallName { get; }

        /// <summary>
        /// The airwall the device sits behind, set when the service's details are taken.
        /// </summary>
        public PeerDataContext ManagingHIPService { get; internal set; }

        /// <summary>
        /// The policies that reach the device.
        /// </summary>
        public List<PolicyDataContext> Policies { get; } = new List<PolicyDataContext>();

        public override string DisplayName => name;
        public override string TooltipDisplayName => "Device name";
        public override string TooltipValue => "Device behind " + AirwallName;
        public override bool IsOnline => ManagingHIPService != null && ManagingHIPService.IsOnline;
        public override bool IsUAuthEnabled => ManagingHIPService != null && ManagingHIPService.IsUAuthEnabled;

        public override void CmdPing_Click(object sender, EventArgs e)
        {
            Ping(IP);
        }

        public override bool isAuthorizedForPolicy(PolicyDataContext pol)
        {
            return Policies.Contains(pol);
        }

        internal override bool SatisfiesFilter(string filterString)
        {
            return (name ?? "").Contains(filterString, StringComparison.CurrentCultureIgnoreCase)
                || IP.Address.Contains(filterString, StringComparison.OrdinalIgnoreCase)
                || (AirwallName ?? "").Contains(filterString, StringComparison.CurrentCultureIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceDataContext other && IP.Equals(other.IP) && name == other.name && AirwallName == other.AirwallName;
        }

        public override int GetHashCode()
        {
            return IP.GetHashCode() ^ (name ?? "").GetHashCode() ^ (AirwallName ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return $"{name}@{IP}";
        }
    }
}
