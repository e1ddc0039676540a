using System;
using System.Reflection;

namespace IxvaBex
{
    /// <summary>
    /// What the network view shows of a policy, a peer (airwall) or a device behind one; the
    /// filter box narrows the views through SatisfiesFilter.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public abstract class HIPHost : Notifier
    {
        protected const string UAuthDisabledString = "User authentication is off";
        protected const string UAuthNotAllowLocalString = "The signed-in user may not use this network";
        protected const string UAuthAllowLocalString = "The signed-in user may use this network";

        public long m2CacheId { get; }

        protected HIPHost(long m2CacheId)
        {
            this.m2CacheId = m2CacheId;
        }

        public abstract string TooltipDisplayName { get; }
        public abstract string TooltipValue { get; }
        public virtual string TooltipIsExpanded => "";
        public abstract bool IsUAuthEnabled { get; }
        public virtual bool IsExpanded { get; set; }
        public abstract string DisplayName { get; }
        public abstract bool IsOnline { get; }
        public virtual string StatusString => IsOnline ? "online" : "offline";
        public abstract void CmdPing_Click(object sender, EventArgs e);
        public abstract bool isAuthorizedForPolicy(PolicyDataContext pol);
        internal abstract bool SatisfiesFilter(string filterString);

        /// <summary>
        /// Opens a console that pings the address.
        /// </summary>
        protected static void Ping(HostAddress address)
        {
            System.Diagnostics.Process.Start("ping", "-t " + address);
        }
    }
}
