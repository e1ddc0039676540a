using System;
using System.IO;
using System.Linq;
using System.Reflection;
using URLHelperUtil;

namespace IxvaBex
{
    /// <summary>
    /// A folder of the files the service and the setup tool use: ebox.conf, with the activation
    /// code, and mapconfig.static, the conductor list.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Profile : Notifier
    {
        const string EboxConf = "ebox.conf";
        const string MapConfig = "mapconfig.static";

        URLHelper.MapServerInfo[] servers = new URLHelper.MapServerInfo[0];
        DateTime loadedEbox, loadedMap;

        public Profile(string folder)
        {
            Folder = folder;
            Load();
        }

        public string Folder { get; }
        public string Name => Path.GetFileName(Folder);
        public string ActivationCode { get; set; }

        /// <summary>
        /// The conductors as one comma line, as the Configure window edits them.
        /// </summary>
        public string Hosts
        {
            get { return URLHelper.MapServerInfosToSingleLine(servers, false); }
            set { SetHostsWithSingleLine(value); }
        }

        /// <summary>
        /// The first conductor's port, else the default one.
        /// </summary>
        public int ConductorPort
        {
            get
            {
                var first = servers.FirstOrDefault(s => s.uriPrio == URLHelper.UriPrio.map_uri);
                return first != null ? first.port : URLHelper.defaultMapPort;
            }
        }

        public string DeviceId => ThisDeviceDataContext.instance.DeviceId;
        public string IP => ThisDeviceDataContext.instance.IP;
        public string Netmask => ThisDeviceDataContext.instance.Netmask;

        public string GetPathInProfile(string fileName)
        {
            return Path.Combine(Folder, fileName);
        }

        /// <summary>
        /// Replaces the conductors with those of a comma line such as "a.example:8096,b.example".
        /// </summary>
        public void SetHostsWithSingleLine(string hosts)
        {
            servers = URLHelper.MapServerInfosUpdateFromSingleLine(servers, hosts ?? "");
            OnPropertyChanged("Hosts");
            OnPropertyChanged("ConductorPort");
        }

        public void Save()
        {
            URLHelper.SaveActivationCode(GetPathInProfile(EboxConf), ActivationCode);
            URLHelper.WriteMapServers(Folder, servers);
            Stamp();
        }

        /// <summary>
        /// Reads the files again when they have changed since they were read (the service may
        /// write them).
        /// </summary>
        public void NeedsUpdate()
        {
            if (File.GetLastWriteTimeUtc(GetPathInProfile(EboxConf)) != loadedEbox
                || File.GetLastWriteTimeUtc(GetPathInProfile(MapConfig)) != loadedMap)
            {
                Load();
                OnPropertyChanged(null);
            }
        }

        void Load()
        {
            string ebox = GetPathInProfile(EboxConf), map = GetPathInProfile(MapConfig);
            ActivationCode = File.Exists(ebox) ? URLHelper.ReadActivationCode(File.ReadLines(ebox)) : null;
            servers = File.Exists(map) ? URLHelper.LinesToMapServerInfos(File.ReadAllLines(map)) : new URLHelper.MapServerInfo[0];
            Stamp();
        }

        void Stamp()
        {
            loadedEbox = File.GetLastWriteTimeUtc(GetPathInProfile(EboxConf));
            loadedMap = File.GetLastWriteTimeUtc(GetPathInProfile(MapConfig));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
