/*
 * Applies a service status report to the tray's state. The status text and numeric state are
 * combined into an HIPStatus, which sets the online state and the running service info. Device
 * addresses, firewall mode and peer details are copied into ThisDeviceDataContext, and the
 * profiles are then told to refresh. All of this work is queued with InvokeAsync on the GUI
 * dispatcher, so Handle returns true before anything is applied.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{
    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    class HIPServiceStatusFeed : IFeedObject
    {
        [DataMember(Name = "driver_status"), Obfuscation(Exclude = true)]
        public bool driver_status { get; set; }
        [DataMember(Name = "status"), Obfuscation(Exclude = true)]
        public string status { get; set; }
        [DataMember(Name = "state"), Obfuscation(Exclude = true)]
        public int state { get; set; }
        [DataMember(Name = "under_ip"), Obfuscation(Exclude = true)]
        public string under_ip { get; set; }
        /// <summary>
        /// IsRequired is false, so a report may leave under_iface out.
        /// </summary>
        [DataMember(Name = "under_iface", IsRequired = false), Obfuscation(Exclude = true)]
        public string under_iface { get; set; }
        [DataMember(Name = "dev_ip"), Obfuscation(Exclude = true)]
        public string device_ip { get; set; }
        [DataMember(Name = "dev_mask"), Obfuscation(Exclude = true)]
        public string device_mask { get; set; }
        [DataMember(Name = "device_id"), Obfuscation(Exclude = true)]
        public string device_ID { get; set; }
        [DataMember(Name = "can_change_fw_mode"), Obfuscation(Exclude = true)]
        public bool can_change_fw_mode { get; set; }
        [DataMember(Name = "can_change_tun_mode"), Obfuscation(Exclude = true)]
        public bool can_change_tun_mode { get; set; }
        [DataMember(Name = "tun_mode"), Obfuscation(Exclude = true)]
        public bool tun_mode { get; set; }
        [DataMember(Name = "tunnel_egress_gw"), Obfuscation(Exclude = true)]
        public string tun_egress_gw { get; set; }
        [DataMember(Name = "fw_mode"), Obfuscation(Exclude = true)]
        public bool fw_mode { get; set; }
        /// <summary>
        /// details is read through StringTypeConverter and may be null, so it is only processed
        /// when present.
        /// </summary>
        [DataMember(Name = "details"), JsonConverter(typeof(StringTypeConverter)), Obfuscation(Exclude = true)]
        public PeerData details { get; set; }

        public bool Handle(PipeClient pipe)
        {
            TrayGlobalGUI.instance.dispatcher.InvokeAsync(() =>
            {
                HIPServiceStatus hsStatus;
                // The status text is matched to HIPServiceStatus names case-insensitively, so the
                // same name in any letter case parses.
                bool isParsed = Enum.TryParse<HIPServiceStatus>(this.status, true, out hsStatus);
                // The integer is cast without a range check, so any number becomes an
                // HIPServiceState value.
                HIPServiceState hsState = (HIPServiceState)this.state;

                if (isParsed) {
                    HIPStatus actualStatus = HIPStatusConverter.statusFromServiceStatus(hsStatus, hsState);
                    ConductorDataContext.instance.SetOnlineFromHipStatus(actualStatus);
                    pipe.runningServiceInfo.SetStatus(actualStatus);
                } else {
                    // An unknown status text leaves the online state untouched and records an
                    // internal error that carries the raw text.
                    pipe.runningServiceInfo.SetInternalError("Unexpected server status: " + this.status);
                }

                // The device fields are copied whether or not the status parsed.
                ThisDeviceDataContext.instance.DeviceId = this.device_ID;
                ThisDeviceDataContext.instance.Netmask = this.device_mask;
                ThisDeviceDataContext.instance.IP = this.device_ip;
                ThisDeviceDataContext.instance.UnderIP = this.under_ip;
                ThisDeviceDataContext.instance.UnderIface = this.under_iface;
                if(details != null) details.ProcessDetails();
                ThisDeviceDataContext.instance.SetFWMode(this.fw_mode);
                ThisDeviceDataContext.instance.CanChangeFirewallMode = this.can_change_fw_mode;
                // SelectedProfile is marked for update, while the property notices below go to
                // CurrentProfile.
                ProfilesCollection.instance.SelectedProfile.NeedsUpdate();

                // These notices let bindings on the current profile pick up the device id, IP and
                // netmask set above.
                ProfilesCollection.instance.CurrentProfile.OnPropertyChanged("DeviceId");
                ProfilesCollection.instance.CurrentProfile.OnPropertyChanged("IP");
                ProfilesCollection.instance.CurrentProfile.OnPropertyChanged("Netmask");

            });

            return true;
        }
    }
}
