using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace URLHelperUtil
{
    class URLHelper
    {
        public enum M2Proto { m2ProtoNone, m2ProtoHTTPS, m2ProtoHIP, m2ProtoUnix, m2ProtoWss };
        /// <summary>
        /// These are labels for server entries; MapStringToUriPrio and MapUriPrioToString convert
        /// them to and from the text before the = sign.
        /// </summary>
        public enum UriPrio { map_shared_uri, map_uri, m2_uri, map_master_uri, map_standby_uri };
        public const int defaultMapPort = 8096;
        public const int defaultWSSMapPort = 443;
        public const string defaultMapScheme = "https://";
        public const string defaultWSSMapScheme = "wss://";
        public static string activation_code = "activation_code";
        /// <summary>
        /// activation_code= marks the start of the config line that holds the activation code.
        /// </summary>
        public static string activation_code_prefix = activation_code + "=";

        /// <summary>
        /// One parsed server entry. Equals compares all four fields, which lets WriteMapServers
        /// spot a change with SequenceEqual.
        /// </summary>
        public class MapServerInfo
        {
            public UriPrio uriPrio;
            public string host;
            public string scheme;
            public int port;
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (obj is MapServerInfo)
                {
                    MapServerInfo msi = (MapServerInfo)obj;
                    return (uriPrio == msi.uriPrio) && (String.Compare(host, msi.host) == 0) 
                        && (String.Compare(scheme, msi.scheme) == 0) && (port == msi.port);
                }
                return false;
            }
            public override int GetHashCode()
            {
                return uriPrio.GetHashCode() ^ host.GetHashCode() ^ scheme.GetHashCode() ^ port.GetHashCode();
            }

            public MapServerInfo(string uri, out bool valid)
            {
                valid = false;
                UriPrio? uriPrio = null;
                if (!String.IsNullOrEmpty(uri))
                {
                    if (uri.IndexOfAny(new char[] { '\r', '\n' }) != -1)
                    {
                        return;
                    }
                    // Text before the first = is a label. An unknown label maps to null and later
                    // defaults to map_uri instead of failing the parse.
                    int indexEquals = uri.IndexOf("=");
                    if (indexEquals != -1)
                    {
                        uriPrio = MapStringToUriPrio(uri.Substring(0, indexEquals));
                        uri = uri.Substring(indexEquals + 1);
                    }
                    else
                    {
                        uriPrio = null;
                    }
                    int indexSchemeSeparator = uri.IndexOf("://");
                    if (indexSchemeSeparator != -1)
                    {
                        // The scheme keeps its :// so that ToString can join it straight to the
                        // host.
                        this.scheme = uri.Substring(0, indexSchemeSeparator + 3);
                        uri = uri.Substring(indexSchemeSeparator + 3);
                    }
                    // The last colon splits off the port, so only the final :digits is read as the
                    // port.
                    int indexColon = uri.LastIndexOf(":");
                    if (indexColon != -1)
                    {
                        string portStr = uri.Substring(indexColon + 1);
                        this.host = uri.Substring(0, indexColon);
                        try
                        {
                            this.port = Int32.Parse(portStr);
                        }
                        catch
                        {
                            valid = false;
                            return;
                        }
                    }
                    else
                    {
                        this.port = 0;
                        this.host = uri;
                    }
                    if (String.IsNullOrEmpty(this.scheme))
                    {
                        if (this.port == defaultWSSMapPort)
                        {
                            this.scheme = defaultWSSMapScheme;
                        }
                        else
                        {
                            this.scheme = defaultMapScheme;
                        }
                    }
                    if (this.port == 0)
                    {
                        if (String.Compare(scheme, defaultWSSMapScheme, true) == 0)
                        {
                            this.port = defaultWSSMapPort;
                        }
                        else
                        {
                            this.port = defaultMapPort;
                        }
                    }
                    if (uriPrio.HasValue)
                        this.uriPrio = (UriPrio)uriPrio;
                    else
                        this.uriPrio = UriPrio.map_uri;
                    valid = true;
                }
            }
            public string ToString(bool withPrio)
            {
                if (withPrio)
                    return string.Format("{0}={1}{2}:{3}", MapUriPrioToString(this.uriPrio), this.scheme, this.host, this.port);
                else
                    return string.Format("{0}{1}:{2}", this.scheme, this.host, this.port);
            }
            public override string ToString()
            {
                return ToString(true);
            }
        }

        /// <summary>
        /// Matches by prefix after lowercasing, so a numbered label such as MAP_URI_3 written by
        /// MapServerInfosToLines maps back to map_uri. Unknown labels return null.
        /// </summary>
        public static UriPrio? MapStringToUriPrio(string label)
        {
            label = label.ToLowerInvariant();
            if (label.StartsWith("map_shared_uri"))
                return UriPrio.map_shared_uri;
            if (label.StartsWith("map_uri"))
                return UriPrio.map_uri;
            if (label.StartsWith("m2_uri"))
                return UriPrio.m2_uri;
            if (label.StartsWith("map_master_uri"))
                return UriPrio.map_master_uri;
            if (label.StartsWith("map_standby_uri"))
                return UriPrio.map_standby_uri;
            return null;
        }
        /// <summary>
        /// Returns null for any value outside the five named members.
        /// </summary>
        public static string MapUriPrioToString(UriPrio uriPrio)
        {
            switch (uriPrio)
            {
                case UriPrio.map_shared_uri:
                    return "map_shared_uri";
                case UriPrio.map_uri:
                    return "map_uri";
                case UriPrio.m2_uri:
                    return "m2_uri";
                case UriPrio.map_master_uri:
                    return "map_master_uri";
                case UriPrio.map_standby_uri:
                   return "map_standby_uri";
            }
            return null;
        }

        /// <summary>
        /// True when the text is a host name or address with an optional port, or, when
        /// allowScheme is set, a URL with a scheme, an optional port and no path beyond "/". The host
        /// is left in urlOrHostname and a port given in port, which otherwise keeps its value.
        /// </summary>
        public static bool getHostFromString(ref string urlOrHostname, bool allowScheme, ref int port)
        {
            string text = urlOrHostname ?? "";
            int indexSchemeSeparator = text.IndexOf("://");
            if (indexSchemeSeparator != -1)
            {
                if (!allowScheme || !Uri.CheckSchemeName(text.Substring(0, indexSchemeSeparator)))
                    return false;
                text = text.Substring(indexSchemeSeparator + 3);
                if (text.EndsWith("/"))
                    text = text.Substring(0, text.Length - 1);
            }
            string host = text;
            int newPort = port;
            int indexColon = text.LastIndexOf(':');
            // A colon counts as a port separator only after the last ], so [::1]:8080 gives host
            // [::1] and port 8080, while [::1] keeps its colons. A non-numeric port, or one
            // outside 1 to 65535, fails.
            if (indexColon != -1 && indexColon > text.LastIndexOf(']'))
            {
                host = text.Substring(0, indexColon);
                if (!int.TryParse(text.Substring(indexColon + 1), out newPort) || newPort < 1 || newPort > 65535)
                    return false;
            }
            // The brackets are stripped only for this check, and the stored host keeps them.
            if (Uri.CheckHostName(host.Trim('[', ']')) == UriHostNameType.Unknown)
                return false;
            // Both ref values are written only on success.
            urlOrHostname = host;
            port = newPort;
            return true;
        }

        /// <summary>
        /// Invalid lines are dropped without notice, and valid ones keep their order.
        /// </summary>
        public static MapServerInfo[] LinesToMapServerInfos(string[] lines)
        {
            List<MapServerInfo> mapServerInfos = new List<MapServerInfo>();
            foreach (string line in lines)
            {
                bool valid;
                MapServerInfo mapServerInfo = new MapServerInfo(line, out valid);
                if (valid)
                {
                    mapServerInfos.Add(mapServerInfo);
                }
            }
            return mapServerInfos.ToArray();
        }

        /// <summary>
        /// Only map_uri entries produce lines, but ordinal counts every entry, so suffixes follow
        /// array positions. For example, [map_master_uri A, map_uri B, map_uri C] gives map_uri_2=B
        /// and map_uri_3=C, while a map_uri at position 1 gets a plain map_uri label.
        /// </summary>
        public static string[] MapServerInfosToLines(MapServerInfo[] mapServerInfos, bool withPrio)
        {
            int ordinal = 0;
            List<string> resultLines = new List<string>();
            foreach (MapServerInfo mapServerInfo in mapServerInfos)
            {
                ordinal++;
                string line = MapServerInfoToString(mapServerInfo, ordinal, withPrio);
                if (line != null)
                {
                    resultLines.Add(line);
                }
            }
            return resultLines.ToArray();
        }
        private static string MapServerInfoToString(MapServerInfo mapServerInfo, int ordinal, bool withPrio)
        {
            // Entries other than map_uri return null, and the caller leaves them out.
            if (mapServerInfo.uriPrio == UriPrio.map_uri)
            {
                if (withPrio)
                {
                    string prefix = MapUriPrioToString(mapServerInfo.uriPrio);
                    if (ordinal > 1)
                        prefix += string.Format("_{0}", ordinal);
                    return prefix + "=" + mapServerInfo.ToString(false);
                }
                else
                {
                    return mapServerInfo.ToString(false);
                }
            }
            return null;
        }
        public static string MapServerInfosToSingleLine(MapServerInfo[] mapServerInfos, bool withPrio)
        {
            string[] lines = MapServerInfosToLines(mapServerInfos, withPrio);
            return string.Join(",", lines);
        }
        /// <summary>
        /// Keeps every entry whose prio is not map_uri and replaces all map_uri entries with those
        /// parsed from the comma-separated line, added after the kept ones. An entry in the line
        /// with another label is added too, and a line with no valid entry leaves no map_uri
        /// entries at all.
        /// </summary>
        public static MapServerInfo[] MapServerInfosUpdateFromSingleLine(MapServerInfo[] mapServerInfos, string line)
        {
            List<MapServerInfo> mapServerInfosUpdated = new List<MapServerInfo>();
            List<MapServerInfo> mapServerInfosUpdatedLine = LinesToMapServerInfos(line.Split(',')).ToList<MapServerInfo>();
            foreach (MapServerInfo mapServerInfo in mapServerInfos)
            {
                if (mapServerInfo.uriPrio != UriPrio.map_uri)
                {
                    mapServerInfosUpdated.Add(mapServerInfo);
                }
            }
            mapServerInfosUpdated.AddRange(mapServerInfosUpdatedLine);
            return mapServerInfosUpdated.ToArray();
        }
        /// <summary>
        /// Null or empty input changes nothing. Only map_uri entries are compared, in order, so a
        /// reordered list also counts as a change, and only map_uri lines are written back because
        /// MapServerInfosToLines drops the rest.
        /// </summary>
        public static void WriteMapServers(string path, MapServerInfo[] mapServerInfos)
        {
            if (mapServerInfos != null && mapServerInfos.Length > 0)
            {
                bool hadChanges = false;
                string mapconfigStaticPath = Path.Combine(path, "mapconfig.static");
                if (File.Exists(mapconfigStaticPath))
                {
                    MapServerInfo[] mapsOld =
                        (LinesToMapServerInfos(File.ReadAllLines(mapconfigStaticPath))
                        .Where((msi) => msi.uriPrio == UriPrio.map_uri)).ToArray();
                    MapServerInfo[] mapsNew =
                        (mapServerInfos.Where((msi) => msi.uriPrio == UriPrio.map_uri)).ToArray();
                    // If the new list has no map_uri entries, hadChanges stays false and nothing is
                    // written.
                    if (mapsNew.Length > 0)
                    {
                        // SequenceEqual uses MapServerInfo.Equals, so prio, scheme, host and port
                        // must all match at each position.
                        hadChanges = !mapsOld.SequenceEqual(mapsNew);
                    }
                }
                else
                {
                    // If the file does not exist yet, that always counts as a change.
                    hadChanges = true;
                }
                if (hadChanges)
                {
                    string[] newLines = MapServerInfosToLines(mapServerInfos, true);
                    File.WriteAllLines(mapconfigStaticPath, newLines);
                    // After each rewrite, these four files in the same folder are removed.
                    // File.Delete does not throw when one of them is already absent.
                    File.Delete(Path.Combine(path, "m2_cache"));
                    File.Delete(Path.Combine(path, "mapconfig.cached"));
                    File.Delete(Path.Combine(path, "map.state"));
                    File.Delete(Path.Combine(path, "peers")); 
                }
            }
        }
        /// <summary>
        /// Returns the text after the first line that starts with activation_code=, ignoring case,
        /// so ACTIVATION_CODE=abc gives abc. With no such line, FirstOrDefault yields null, and
        /// that null is returned.
        /// </summary>
        public static string ReadActivationCode(IEnumerable<string> ebox_lines)
        {
            string activationCode = "";
            try
            {
                activationCode = (ebox_lines.Where(
                    (line) => line.StartsWith(activation_code_prefix, true, null))).FirstOrDefault();
                if (activationCode != null)
                {
                    activationCode = activationCode.Substring(activation_code_prefix.Length);
                }
            }
            catch (InvalidOperationException)
            {
                activationCode = "";
            }
            return activationCode;
        }
        /// <summary>
        /// A read failure leaves the code empty. The output file is still created or truncated, so
        /// it ends up either empty or holding only the code, with no newline.
        /// </summary>
        public static void PrintActivationCode(string profiledEboxConf, string output_file)
        {
            string activationCode = "";
            try
            {
                activationCode = URLHelper.ReadActivationCode(File.ReadLines(profiledEboxConf));
            }
            catch
            { }
            FileStream outStream = new FileStream(output_file, FileMode.Create);
            TextWriter oldOut = Console.Out;
            StreamWriter writer = new StreamWriter(outStream);
            // Console.Out points at the file only for this one write and is then restored. Closing
            // the writer flushes the text and closes the file stream.
            Console.SetOut(writer);
            Console.Out.Write(activationCode);
            Console.SetOut(oldOut);
            writer.Close();
        }
        /// <summary>
        /// Replaces the value of the first key=value line whose key matches exactly, or appends
        /// key=newValue when none does, then rewrites the whole file. If the first match already
        /// holds newValue, the method returns without writing.
        /// </summary>
        internal static void SaveKeyValue(string confFile, string key, string newValue)
        {
            // CR or LF in the key or value would add lines to the file, so they are rejected
            // before anything is read.
            if ((key != null && key.IndexOfAny(new char[] { '\r', '\n' }) != -1) ||
                (newValue != null && newValue.IndexOfAny(new char[] { '\r', '\n' }) != -1))
            {
                throw new ArgumentException("Configuration key and value must be single-line");
            }
            bool found = false;
            List<string> ebox = new List<string>();
            try
            {
                IEnumerable<string> iebox = File.ReadLines(confFile);
                foreach (string line in iebox)
                {
                    // Blank lines and lines starting with # are copied unchanged and never
                    // matched.
                    if ((line.Length == 0) || ((line.Length > 0) && (line[0] == '#')))
                    {
                        ebox.Add(line);
                    }
                    else
                    {
                        // Lines are trimmed before the split, so a replaced line loses its
                        // surrounding spaces. A line with more than one =, such as k=a=b, splits
                        // into more than two parts, never matches, and is copied as it is.
                        string[] splitline = line.Trim().Split('=');
                        if (!found && (splitline.Length == 2) && string.Compare(splitline[0], key) == 0)
                        {
                            if (string.Compare(splitline[1], newValue) == 0)
                            {
                                return;
                            }
                            else
                            {
                                // Only the first matching line is replaced, because found is now
                                // true and later lines with the same key are copied unchanged.
                                found = true;
                                ebox.Add(key + "=" + newValue);
                            }
                        }
                        else
                        {
                            ebox.Add(line);
                        }
                    }
                }
            }
            catch
            {

            }
            // A read failure such as a missing file is swallowed, so a missing file is created
            // holding only key=newValue.
            if (!found)
            {
                ebox.Add(key + "=" + newValue);
            }
            File.WriteAllLines(confFile, ebox);
        }

        /// <summary>
        /// A null code is skipped, and the file is left untouched.
        /// </summary>
        public static void SaveActivationCode(string profiledEboxConf, string newCode)
        {
            if (newCode != null)
            {
                SaveKeyValue(profiledEboxConf, URLHelper.activation_code, newCode);
            }
        }
    }
}
