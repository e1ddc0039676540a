using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace URLHelperUtil
{
    class URLHelper
    {
        public enum UriPrio
        {
            map_shared_uri = 0,
            map_uri = 1,
            m2_uri  = 2,
            map_master_uri = 3,
            map_standby_uri = 4
        }

        public enum M2Proto
        {
            m2ProtoNone = 0,
            m2ProtoHTTPS = 1,
            m2ProtoHIP = 2,
            m2ProtoUnix = 3,
            m2ProtoWss = 4
        }

        public const int defaultMapPort = 8096;
        public const int defaultWSSMapPort = 443;
        public const string defaultMapScheme = "https://";
        public const string defaultWSSMapScheme = "wss://";

        public class MapServerInfo
        {
            public UriPrio uriPrio;
            public string host;
            public string scheme;
            public int port;

            /// <summary>
            /// Uses non-short-circuit '&amp;', so every field is compared; host and scheme compare
            /// ordinally, case-sensitive.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (obj is MapServerInfo)
                {
                    var other = (MapServerInfo)obj;
                    return uriPrio == other.uriPrio &
                        String.Compare(host, other.host) == 0 &
                        String.Compare(scheme, other.scheme) == 0 &
                        port == other.port;
                }
                else
                {
                    return false;
                }
            }

            public override int GetHashCode()
            {
                // Throws if host or scheme is null, which only happens for an object built from an
                // empty string.
                return uriPrio.GetHashCode() ^ host.GetHashCode() ^
                    scheme.GetHashCode() ^ port.GetHashCode();
            }

            public MapServerInfo(string uri, out bool valid)
            {
                valid = false;
                UriPrio? prio = null;
                if (!string.IsNullOrEmpty(uri))
                {
                    int i = uri.IndexOf("=");
                    if (i != -1)
                    {
                        // An unknown label gives null here and the entry falls back to map_uri
                        // below.
                        prio = MapStringToUriPrio(uri.Substring(0, i));
                        uri = uri.Substring(i + 1);
                    }
                    else
                    {
                        prio = null;
                    }
                    i = uri.IndexOf("://");
                    if (i != -1)
                    {
                        this.scheme = uri.Substring(0, i + 3);
                        uri = uri.Substring(i + 3);
                    }
                    // LastIndexOf keeps colons inside the host; for "a:b:8096" the host is "a:b"
                    // and the port 8096.
                    i = uri.LastIndexOf(":");
                    if (i != -1)
                    {
                        var port_str = uri.Substring(i + 1);
                        this.host = uri.Substring(0, i);

                        try
                        {
                            // A non-numeric port rejects the whole entry; "host:" also fails since
                            // Parse gets an empty string.
                            this.port = Int32.Parse(port_str);
                        }
                        catch (Exception)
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
                    if (string.IsNullOrEmpty(this.scheme))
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
                        if (String.Compare(this.scheme, defaultWSSMapScheme, true) == 0)
                        {
                            this.port = defaultWSSMapPort;
                        }
                        else
                        {
                            this.port = defaultMapPort;
                        }
                    }
                    if (prio.HasValue)
                    {
                        this.uriPrio = prio.Value;
                    } else
                    {
                        this.uriPrio = URLHelper.UriPrio.map_uri;
                    }
                    valid = true;
                }
            }

            public string ToString(bool withPrio)
            {
                string r;
                if (withPrio)
                {
                    r = String.Format("{0}={1}{2}:{3}",
                        MapUriPrioToString(this.uriPrio),
                        this.scheme, this.host, this.port);
                }
                else
                {
                    r = String.Format("{0}{1}:{2}",
                        this.scheme, this.host, this.port);
                }
                return r;
            }

            public override string ToString()
            {
                return this.ToString(true);
            }
        }

        /// <summary>
        /// Prefix match, so numbered labels such as "map_uri_2" written by MapServerInfosToLines
        /// read back as map_uri. The input must not be null.
        /// </summary>
        public static UriPrio? MapStringToUriPrio(string label)
        {
            label = label.ToLowerInvariant();
            if (label.StartsWith("map_shared_uri"))
            {
                return UriPrio.map_shared_uri;
            }
            else if (label.StartsWith("map_uri"))
            {
                return UriPrio.map_uri;
            }
            else if (label.StartsWith("m2_uri"))
            {
                return UriPrio.m2_uri;
            }
            else if (label.StartsWith("map_master_uri"))
            {
                return UriPrio.map_master_uri;
            }
            else if (label.StartsWith("map_standby_uri"))
            {
                return UriPrio.map_standby_uri;
            }
            else
            {
                return null;
            }
        }

        public static string MapUriPrioToString(UriPrio uriPrio)
        {
            if (uriPrio == UriPrio.map_shared_uri)
            {
                return "map_shared_uri";
            }
            else if (uriPrio == UriPrio.map_uri)
            {
                return "map_uri";
            }
            else if (uriPrio == UriPrio.m2_uri)
            {
                return "m2_uri";
            }
            else if (uriPrio == UriPrio.map_master_uri)
            {
                return "map_master_uri";
            }
            else if (uriPrio == UriPrio.map_standby_uri)
            {
                return "map_standby_uri";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Invalid entries are dropped silently, so the result may be shorter than the input or
        /// empty.
        /// </summary>
        public static MapServerInfo[] LinesToMapServerInfos(string[] lines)
        {
            List<MapServerInfo> mapServerInfos = new List<MapServerInfo>();
            foreach (var line in lines)
            {
                var mapServerInfo = new MapServerInfo(line, out bool valid);
                if (valid)
                {
                    mapServerInfos.Add(mapServerInfo);
                }
            }
            return mapServerInfos.ToArray();
        }

        /// <summary>
        /// Only map_uri entries produce lines; every other priority is omitted. With withPrio, the
        /// second and later entries get suffixes taken from their position in the full array,
        /// skipped entries included. Example: [map_uri, m2_uri, map_uri] gives "map_uri=..." and
        /// "map_uri_3=...".
        /// </summary>
        public static string[] MapServerInfosToLines(MapServerInfo[] mapServerInfos, bool withPrio)
        {
            string MapServerInfoToString(MapServerInfo mapServerInfo, int ordinal)
            {
                if (mapServerInfo.uriPrio == UriPrio.map_uri)
                {
                    string r;
                    if (withPrio)
                    {
                        var prio = MapUriPrioToString(mapServerInfo.uriPrio);
                        if (ordinal > 1)
                        {
                            prio += String.Format("_{0}", ordinal);
                        }
                        r = prio + "=" + mapServerInfo.ToString(false);
                    }
                    else
                    {
                        r = mapServerInfo.ToString(false);
                    }
                    return r;
                }
                else
                {
                    return null;
                }
            }

            int count = 0;
            var lines = new List<string>();
            foreach (var mapServerInfo in mapServerInfos)
            {
                count += 1;
                var line = MapServerInfoToString(mapServerInfo, count);
                if (line != null)
                {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }

        public static string MapServerInfosToSingleLine(MapServerInfo[] mapServerInfos, bool withPrio)
        {
            var lines = MapServerInfosToLines(mapServerInfos, withPrio);
            return string.Join(",", lines);
        }

        /// <summary>
        /// Keeps every non-map_uri entry in its original order, then appends the parsed map_uri
        /// list from the comma-separated line. Entries from the line keep whatever priority their
        /// own label gives.
        /// </summary>
        public static MapServerInfo[] MapServerInfosUpdateFromSingleLine(
            MapServerInfo[] mapServerInfos, string line)
        {
            List<MapServerInfo> result = new List<MapServerInfo>();
            var newMapServerInfos = LinesToMapServerInfos(line.Split(',')).ToList();
            foreach (var mapServerInfo in mapServerInfos)
            {
                if (mapServerInfo.uriPrio != UriPrio.map_uri)
                {
                    result.Add(mapServerInfo);
                }
            }
            result.AddRange(newMapServerInfos);
            return result.ToArray();
        }

        public static void WriteMapServers(string path, MapServerInfo[] mapServerInfos)
        {
            // A null or empty list never touches the file, so an all-invalid SAVEMAP argument
            // changes nothing.
            if (mapServerInfos != null && mapServerInfos.Length > 0)
            {
                bool weShouldSave = false;
                var mapconfig_static = System.IO.Path.Combine(path, "mapconfig.static");
                if (File.Exists(mapconfig_static))
                {
                    var readIn = LinesToMapServerInfos(File.ReadAllLines(mapconfig_static));
                    var readIn_map_uris = (from msi in readIn
                                           where msi.uriPrio == UriPrio.map_uri
                                           select msi).ToArray();
                    var current_map_uris = (from msi in mapServerInfos
                                            where msi.uriPrio == UriPrio.map_uri
                                            select msi).ToArray();
                    // When the new list has no map_uri entries, no save happens. Comparison is
                    // ordered, so a reordering counts as a change.
                    if (current_map_uris.Length > 0)
                    {
                        weShouldSave = !readIn_map_uris.SequenceEqual(current_map_uris);
                    }
                } else
                {
                    weShouldSave = true;
                }

                if (weShouldSave)
                {
                    var lines = MapServerInfosToLines(mapServerInfos, true);
                    // Non-map_uri entries passed in are not written, because the line builder
                    // drops them.
                    File.WriteAllLines(mapconfig_static, lines);

                    // Cached state is removed only after a successful write, and only when the
                    // list changed. File.Delete does not fail when a file is absent.
                    File.Delete(System.IO.Path.Combine(path, "m2_cache"));
                    File.Delete(System.IO.Path.Combine(path, "mapconfig.cached"));
                    File.Delete(System.IO.Path.Combine(path, "map.state"));
                    File.Delete(System.IO.Path.Combine(path, "peers"));
                }
            }
        }

        public static string activation_code = "activation_code";
        public static string activation_code_prefix = activation_code + "=";

        /// <summary>
        /// Finds the first line that starts with "activation_code=", matched case-insensitively,
        /// and returns the text after it. Returns null when no such line exists, and "" only on
        /// InvalidOperationException.
        /// </summary>
        public static string ReadActivationCode(IEnumerable<string> ebox_lines)
        {
            string result = "";
            try
            {
                result = ebox_lines
                    .Where(line => line.StartsWith(activation_code_prefix, true, null))
                    .FirstOrDefault();
                if (result != null)
                {
                    result = result.Substring(activation_code_prefix.Length);
                }
            }
            catch (InvalidOperationException)
            {
                result = "";
            }
            return result;
        }

        public static void PrintActivationCode(string profiledEboxConf, string output_file)
        {
            string acode = "";
            try
            {
                // A missing or unreadable conf file yields an empty code rather than an error, so
                // the output file is still created.
                acode = ReadActivationCode(File.ReadLines(profiledEboxConf));
            }
            catch (Exception)
            {
                acode = "";
            }

            // FileMode.Create truncates any existing file, so the output holds only the code, with
            // no newline.
            FileStream fileStream = new FileStream(output_file, FileMode.Create);
            var old = Console.Out;

            StreamWriter writer = new StreamWriter(fileStream);
            // Console output is redirected so Write goes to the file; the previous writer is
            // restored before closing.
            Console.SetOut(writer);
            Console.Out.Write(acode);
            Console.SetOut(old);
            writer.Close();
        }

        /// <summary>
        /// Replaces only the first "key=value" line whose key matches exactly (case-sensitive,
        /// lines trimmed); comments and blank lines are kept. A line with a second '=' never
        /// matches. Returns without writing when the value is already equal.
        /// </summary>
        internal static void SaveKeyValue(string confFile, string key, string newValue )
        {
            var newState = false;
            List<string> lines = new List<string>();
            try
            {
                foreach (var line in File.ReadLines(confFile))
                {
                    if (line.Length == 0 || (line.Length > 0 && line[0] == '#'))
                    {
                        lines.Add(line);
                        continue;
                    }
                    var structure = line.Trim().Split(new char[] { '=' });
                    if (!newState && structure.Length == 2 && String.Compare(structure[0], key) == 0)
                    {
                        if (String.Compare(structure[1], newValue) == 0)
                        {
                            return;
                        }
                        
                        newState = true;
                        lines.Add(key + "=" + newValue);
                    } else
                    {
                        lines.Add(line);
                    }
                }
            }
            catch { }

            if (!newState)
            {
                lines.Add(key + "=" + newValue);
            }

            File.WriteAllLines(confFile, lines);
        }

        public static void SaveActivationCode(string profiledEboxConf, string newCode)
        {
            if (newCode != null)
            {
                SaveKeyValue(profiledEboxConf, activation_code, newCode);
            }
        }
    }
}
