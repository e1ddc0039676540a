/*
 * Lets one process hand activation URIs to another over .NET Remoting IPC, and registers a custom
 * URI scheme so the shell starts this executable with such URIs. Register publishes UriHandler
 * under a fixed IPC port name. GetHandler connects to that name from another process and returns a
 * proxy, or null when nothing listens. HandleUri checks the version and service in the URI and
 * reads its query, then through the GUI dispatcher finds or creates a profile and makes it
 * selected and current. RegisterUriScheme writes the registry keys whose open command passes the
 * URI behind the -activation-uri: prefix.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.IO;
using System.Windows.Forms;
using IxvaBex;
using System.Web;

namespace IxvaBex
{
    /// <summary>
    /// Register publishes this type in SingleCall mode, so each remote call runs on a fresh
    /// instance and nothing is kept between calls.
    /// </summary>
    class UriHandler : MarshalByRefObject, IUriHandler
    {
        /// <summary>
        /// Register and GetHandler both use this port name, so the server side and the client URL
        /// always agree.
        /// </summary>
        private static string IPC_CHANNEL_NAME = "TORVOTIA-Tray-Instance";

        /// <summary>
        /// Returns false when any step throws, such as when another process already holds this port
        /// name.
        /// </summary>
        internal static bool Register()
        {
            try
            {
                IChannel ipcChannel = new IpcServerChannel(IPC_CHANNEL_NAME);
                ChannelServices.RegisterChannel(ipcChannel, true);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(UriHandler), "UriHandler", WellKnownObjectMode.SingleCall);
                return true;
            }
            catch
            {
                // error is a fail
            }
            return false;
        }
        /// <summary>
        /// Activator.GetObject only builds a proxy and does not contact the server. The ToString
        /// call forces a round trip, which throws when no server listens, so the method then
        /// returns null.
        /// </summary>
        internal static IUriHandler GetHandler()
        {
            try
            {
                IChannel ipcChannel = new IpcClientChannel();
                ChannelServices.RegisterChannel(ipcChannel, true);
                string channelName = string.Format("ipc://{0}/UriHandler", IPC_CHANNEL_NAME);
                IUriHandler uriHandler = (IUriHandler)Activator.GetObject(
                    typeof(IUriHandler), channelName);
                // try null write just to test if remote connection exists
                TextWriter.Null.WriteLine(uriHandler.ToString());
                return uriHandler;
            }
            catch
            {
                // no channel, wrong scheme
            }
            return null;
        }
        /// <summary>
        /// Returns true only for a v1 activate command on URI_SCHEME that carries a host. True is
        /// returned even if the profile work fails, because that work catches and logs its own
        /// exceptions.
        /// </summary>
        public bool HandleUri(string uriStr, bool restartedElevated)
        {
            const string currentVersion = "v1";
            const string clientService = "hipclient";
            const string serverService = "hipserver";

            return Utils.NoTryInDebuggerWithResult(() =>
            {
                Uri uri = new Uri(uriStr);
                string command = null;
                string version = null;
                // take scheme into account and check that this is to us
                if (uri.Authority.Length > 0)
                {
                    var parts = uri.Authority.Split('.');
                    if (parts.Length > 1)
                    {
                        version = parts[0];
                        // Service names are compared case-sensitively, unlike the version.
                        if (!clientService.Equals(parts[1]) && !serverService.Equals(parts[1]))
                        {
                            return false;
                        }
                        command = uri.AbsolutePath.Trim('/');
                    }
                }
                if (version == null || version.Length == 0)
                {
                    if (uri.AbsolutePath.Length > 1)
                    {
                        string[] subparts = uri.AbsolutePath.Trim('/').Split('/');
                        if (subparts.Length > 1)
                        {
                            version = subparts[0];
                            command = subparts[1];
                        }
                    }
                }
                // The version match ignores case, so V1 passes, and a version that is still null
                // fails here.
                if (!currentVersion.Equals(version, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (command != null && command.Length > 0)
                {
                    // Only the activate command on URI_SCHEME is handled, and any other command or
                    // scheme falls through to the error below.
                    if (uri.Scheme.Equals(URIRegister.URI_SCHEME) &&
                        "activate".Equals(command, StringComparison.OrdinalIgnoreCase))
                    {
                        string strHost = "";
                        string strActivationCode = "";
                        string strPort = "";
                        string strProfileName = "";
                        string strHosts = "";

                        try
                        {
                            // Get returns null for a missing key. The empty catch keeps any values
                            // that were read before a failure.
                            var strQuery = HttpUtility.ParseQueryString(uri.Query, Encoding.UTF8);
                            // "host" was used previously to do activation; "hosts" is multiples servers
                            strHost = strQuery.Get("host");
                            strActivationCode = strQuery.Get("code");
                            // legacy URIs (before multiple activation URLs) included port#
                            strPort = strQuery.Get("port");
                            strProfileName = strQuery.Get("name");
                            strHosts = strQuery.Get("hosts");
                        }
                        catch
                        { }
                        // check to see if the strHosts is set; if not, create it from host/port op codes
                        if (string.IsNullOrEmpty(strHosts))
                        {
                            // Legacy form: host=h with port=8096 becomes h:8096, and host alone
                            // stays h. With neither host nor hosts, the URI is rejected.
                            strHosts = strHost;
                            if (string.IsNullOrEmpty(strHosts))
                            {
                                TORVOTIADebug.Error("Activation line with no host/hosts " + uriStr);
                                return false;
                            }
                            if (!string.IsNullOrEmpty(strPort))
                            {
                                strHosts += ":" + strPort;
                            }
                        }
                        // CR or LF in the code or hosts is refused, so each value stays one line.
                        // A null code passes this check.
                        if ((strActivationCode != null && strActivationCode.IndexOfAny(new char[] { '\r', '\n' }) != -1) ||
                            strHosts.IndexOfAny(new char[] { '\r', '\n' }) != -1)
                        {
                            TORVOTIADebug.Error("Activation line with multi-line code or hosts " + uriStr);
                            return false;
                        }
                        TrayGlobalGUI.instance.dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                // An existing profile with the same activation code is reused as
                                // is, so opening the same link again only reselects it. Otherwise
                                // a new profile is made from FactorySettingsProfile, named from
                                // the name parameter or left unnamed, given the code and hosts,
                                // and saved.
                                Profile profile = ProfilesCollection.instance.FindProfileWithActivationCode(strActivationCode);
                                if (profile == null)
                                {
                                    if (strProfileName != null && strProfileName.Length > 0)
                                    {
                                        profile = ProfilesCollection.instance.makeNewUserProfile(ProfilesCollection.instance.FactorySettingsProfile, strProfileName);
                                    }
                                    else
                                    {
                                        profile = ProfilesCollection.instance.makeNewUserProfile(ProfilesCollection.instance.FactorySettingsProfile, "");
                                    }
                                    profile.ActivationCode = strActivationCode;
                                    profile.SetHostsWithSingleLine(strHosts);
                                    profile.Save();
                                }
                                ProfilesCollection.instance.OnPropertyChanged("Items");
                                ProfilesCollection.instance.SetSelectedProfile(profile);
                                ProfilesCollection.instance.SetCurrentProfile(profile);
                            }
                            catch (Exception e)
                            {
                                // On access denied, the whole URI goes to
                                // WillingToRestartAsAdminIfNeeded behind urlElevatedCommandPrefix,
                                // the elevated counterpart of the prefix that RegisterUriScheme
                                // writes.
                                if (e.isAccessDenied())
                                {
                                    TrayApplicationContext.MainContext.WillingToRestartAsAdminIfNeeded(URIRegister.urlElevatedCommandPrefix + uriStr);
                                }

                                e.LogBacktrace();
                            }
                            // Runs whether the profile step succeeded or failed.
                            TrayApplicationContext.MainContext.RestartHIPIfNeeded(false);
                        }));
                        return true;
                    }
                    TORVOTIADebug.Error("Passed invalid scheme in UriHandler " + uri.Scheme);
                    return false;
                }
                TORVOTIADebug.Error("Passed no command in UriHandler");
                return false;
            },
            "Exception processing url " + uriStr + ":", false);
        }
    }
    /// <summary>
    /// Registers URI_SCHEME under HKEY_CLASSES_ROOT so that opening such a URI starts this
    /// executable.
    /// </summary>
    public class URIRegister
    {
        public static string URI_SCHEME = "torvotia-hip";
        static string URI_KEY = "CaltaRix: Invite";
        public static string urlCommandPrefix = "-activation-uri:";
        public static string urlElevatedCommandPrefix = "-elevate-activation-uri:";

        public static void RegisterUriScheme()
        {
            try
            {
                // Any earlier registration is removed first so no old subkeys remain. The catch
                // covers the case where the key does not exist yet.
                Registry.ClassesRoot.DeleteSubKeyTree(URI_SCHEME);
            }
            catch
            {
            }

            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(URI_SCHEME))
            {
                key.SetValue(null, URI_KEY);
                // The empty URL Protocol value is what marks this key as a URI protocol handler
                // for the Windows shell.
                key.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);

                using (RegistryKey iconKey = key.CreateSubKey("DefaultIcon"))
                {
                    // The suffix ,0 selects the first icon resource in the executable.
                    string path = string.Format(@"{0},0", Application.ExecutablePath);
                    iconKey.SetValue(null, path);
                }

                //add open command
                using (RegistryKey shellKey = key.CreateSubKey("shell"))
                {
                    using (RegistryKey open = shellKey.CreateSubKey("open"))
                    {
                        using (RegistryKey openCmd = open.CreateSubKey("command"))
                        {
                            // Example: for X.exe the command is "X.exe" -activation-uri:"%1". The
                            // shell replaces %1 with the opened URI, and the quotes keep a URI
                            // with spaces as one argument.
                            string path = string.Format(@"""{0}"" {1}""%1""", Application.ExecutablePath, urlCommandPrefix);
                            openCmd.SetValue(null, path);
                        }
                    }
                }
            }
        }
    }
}
