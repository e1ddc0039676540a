/*
 * Runs the tray side of a Windows service named "HIP". It decides whether this process may stay as
 * the one tray instance for the current user, and it starts, stops and restarts the service or a
 * console copy of its executable. It also passes menu commands to the service through a named pipe
 * client. MainInitialization must run first, because it sets the static MainContext, the pipe
 * client, the directories and the table of elevatable commands that the later handlers read. An
 * action that needs administrator rights goes through WillingToRestartAsAdminIfNeeded, which
 * relaunches this executable with the "runas" verb and the command name as its argument, then
 * exits; the elevated process finds that name among its arguments and invokes the matching
 * handler. The service and console process handles are kept in fields and are cleared by
 * HIPStopped when a watched process exits.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using IxvaBex.Utility;
using PennedObjectLib;

namespace IxvaBex 
{
    /// <summary>
    /// Meant to be created once and then set up through MainInitialization, which stores the
    /// instance as MainContext. Static helpers such as getCommandIfPresent and CheckBinarySignature
    /// reach MainContext on their error paths, so they depend on that call having run.
    /// </summary>
    public class TrayApplicationContext
    {
        /// <summary>
        /// Returns the dictionary instance itself, not a copy, so callers see the entries that
        /// MainInitialization adds.
        /// </summary>
        public Dictionary<String, EventHandler> Elevatable_Commands { get => elevatable_commands;}

        private String fullName;
        private String installDir;
        /// <summary>
        /// Set by FigureInstallAndExecutableDir. It is the working directory of every process
        /// launched here and the base path for RunOwnCommand.
        /// </summary>
        public String executableDir;
        private String executablePath;
        /// <summary>
        /// Keys are ElevatableCommands names as strings. Dictionary.Add throws on a duplicate key,
        /// so MainInitialization can fill this only once per instance.
        /// </summary>
        private Dictionary<string, EventHandler> elevatable_commands = new Dictionary<string, EventHandler>();
        private bool _isAdmin;
        /// <summary>
        /// Named mutex, one per Windows user, that marks the tray instance. It is held in a field
        /// so ownership lasts as long as the process does.
        /// </summary>
        private Mutex userMutex;
        /// <summary>
        /// Created without initial ownership. The field keeps the handle open for the lifetime of
        /// the context.
        /// </summary>
        private Mutex appMutex;
        /// <summary>
        /// Set to Run by StartServiceNeedRestartElevated and to Stop by StopService. The startup
        /// task sets it to Any when starting needs elevation.
        /// </summary>
        public DesiredServiceState desiredServiceState;
        private const int balloonTimeout = 25;
        /// <summary>
        /// Static, so it is shared by every instance. Once true it stays true, and HIPStopped then
        /// ignores process exits.
        /// </summary>
        private static bool isShutdown;
        /// <summary>
        /// Holds the hip process when it runs outside the service, either started by StartConsole
        /// or adopted by TakeOverProcessIfExists.
        /// </summary>
        private Process executableProcess;
        /// <summary>
        /// Holds the hip process while the service is active. It is set after a successful start or
        /// by TakeOverProcessIfExists, and cleared by HIPStopped.
        /// </summary>
        private Process serviceProcess;
        private PipeClient pipeClient;
        /// <summary>
        /// Null until MainInitialization assigns it.
        /// </summary>
        private static TrayApplicationContext _mainContext;

        public bool IsAdministrator => _isAdmin;
        public string InstallDir => installDir;
        /// <summary>
        /// Reads the ThisDeviceDataContext singleton, which MainInitialization initializes.
        /// </summary>
        public string DeviceId => ThisDeviceDataContext.instance.DeviceId;
        public PipeClient PipeClient => pipeClient;

        /// <summary>
        /// Closes the current client and replaces it with a new client on the same pipe name. Code
        /// that kept a reference to the old PipeClient still holds the closed one.
        /// </summary>
        public void ResetPipe()
        {
            TORVOTIADebug.Debug("Resetting the pipe");
            pipeClient.Close();
            pipeClient = new PipeClient("TNWUIPipe");
        }

        public static TrayApplicationContext MainContext => _mainContext;

        /// <summary>
        /// Checks the current process token for the built-in Administrators role. Under UAC an
        /// unelevated administrator token gives false, and this result decides whether commands
        /// relaunch through runas.
        /// </summary>
        public static bool _IsAdministrator()
        {
            // http://msdn.microsoft.com/en-us/library/system.security.principal.windowsidentity.aspx
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The current user's SID string plus a fixed suffix. Each Windows user therefore gets a
        /// separate mutex, and trays of different users do not block each other.
        /// </summary>
        internal static string userUniqueMutexName => WindowsIdentity.GetCurrent().User.ToString() + "_HIPtray";

        /// <summary>
        /// Returns the rest of the first command-line argument that starts with prefix. For
        /// example, prefix "-x:" and argument "-x:abc" give "abc". An argument equal to the prefix
        /// gives an empty string rather than null, and no match or an exception gives null.
        /// </summary>
        internal static string getCommandIfPresent(string prefix)
        {
            string arg = "";
            try
            {
                arg = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(prefix));

            }
            catch (Exception e)
            {
                TrayApplicationContext.MainContext.ShowErrorMessage(e);
                return null;
            }
            // FirstOrDefault yields null when no argument matches. The length test also turns an
            // empty argument into null.
            if (arg == null || arg.Length == 0)
                return null;
            else
                return arg.Substring(prefix.Length, arg.Length-prefix.Length);
        }
        /// <summary>
        /// With handleLocally set, the URI is handled in this process by a new UriHandler.
        /// Otherwise the handler comes from UriHandler.GetHandler, and nothing happens when it
        /// returns null. restartedElevated is passed through unchanged in both cases.
        /// </summary>
        internal static void handleUrlCommandIfPresent(string urlCommand, bool handleLocally, bool restartedElevated)
        {
            if (handleLocally)
            {
                new UriHandler().HandleUri(urlCommand, restartedElevated);
            }
            else
            {
                IUriHandler handler;
                if ((handler = UriHandler.GetHandler()) != null)
                {
                    handler.HandleUri(urlCommand, restartedElevated);
                }
            }
        }

        /// <summary>
        /// Only logs the exception and its stack. When IsTerminating is true the process still ends
        /// after this handler returns.
        /// </summary>
        private static void CatchallExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            TORVOTIADebug.Error("Unhandled exception: " + e.Message);
            TORVOTIADebug.Error("Stack:" + Environment.NewLine + e.StackTrace);
            TORVOTIADebug.Error($"About to terminate: {args.IsTerminating}");
        }
        /// <summary>
        /// Order matters. Resources load before any ResourceMan lookup, the pipe client exists
        /// before InitializeContext and the background start use it, and the single-instance check
        /// runs after InitializeContext, so a URL command can be handed to a running tray before
        /// this one exits.
        /// </summary>
        public void MainInitialization()
        {
            // Assigned first so that any error path from here on that calls
            // MainContext.ShowErrorMessage finds this instance.
            _mainContext = this;
            AppDomain.CurrentDomain.UnhandledException += CatchallExceptionHandler;
            appMutex = new Mutex(false, "HIPappComponentsMutex");

            LoadResourceAssembly();

            // BACK ON THE MAIN THREAD => Init concrete global GUI
            elevatable_commands.Add(ElevatableCommands.ConfigureMenuItem.ToString(), new EventHandler(this.ConfigureMenuItem_click));
            // Each key is the enum name, the same string DoRestartAsAdmin passes as the relaunch
            // argument. The elevated process finds its handler by exact equality with that
            // argument.
            elevatable_commands.Add(ElevatableCommands.OpenTunnelMenuItem.ToString(), new EventHandler(OpenTunnelMenuItem_click));
            elevatable_commands.Add(ElevatableCommands.CloseTunnelMenuItem.ToString(), new EventHandler(CloseTunnelMenuItem_click));
            elevatable_commands.Add(ElevatableCommands.StartMenuItem.ToString(), new EventHandler(this.StartMenuItem_click));
            elevatable_commands.Add(ElevatableCommands.StopMenuItem.ToString(), new EventHandler(this.StopMenuItem_click));
            // After logging out, this entry also brings up the main console.
            elevatable_commands.Add(ElevatableCommands.UAuthLogout.ToString(), (a, d) => { this.UAuthLogout(); MainConsole.instance.Show(); });
            elevatable_commands.Add(ElevatableCommands.Firewall_On.ToString(), (a, d) => { this.SetFirewallMode(true); });
            elevatable_commands.Add(ElevatableCommands.Firewall_Off.ToString(), (a, d) => { this.SetFirewallMode(false); });
            // The restart entry runs with synchronous false, so invoking it does not wait for the
            // stop to finish.
            elevatable_commands.Add(ElevatableCommands.RestartService.ToString(), (a, d) => { this.RestartHIPIfNeeded(false); });
            // Used as the caption of every message box, so a box shown before this line has a null
            // caption.
            fullName = ResourceMan.StringWithName("AppName") + " " + ResourceMan.StringWithName("TrayName");

            TrayGlobalGUI.Init();
            // Evaluated once, so the elevation state is fixed for the life of the process.
            _isAdmin = _IsAdministrator();
            ThisDeviceDataContext.Init();
            pipeClient = new PipeClient("TNWUIPipe");
            // May end the process when a URL command has been handed to an already running tray.
            InitializeContext();

            // if this is not an uri case, then just do standard login

            bool eventRaised;
            // The query is deferred. It is evaluated again at Any() and at the foreach, and each
            // time it needs an argument exactly equal to a key, not merely starting with it.
            var elevatables = from ec in elevatable_commands where Environment.GetCommandLineArgs().Contains(ec.Key) select ec;

            // The mutex exists when another tray for this user is running. Without an elevatable
            // command this instance exits. With one, it waits for the mutex, which the earlier
            // instance gives up when it exits after launching this one. When that owner ended
            // without releasing it, WaitOne throws AbandonedMutexException while still granting
            // ownership, and the catch below handles that case.
            if (Mutex.TryOpenExisting(userUniqueMutexName, out userMutex))
            {
                try
                {
                    if (!elevatables.Any())
                    {
                        TORVOTIADebug.Debug("Already another instance of CaltaRixTray is running");
                        SoftEnvironmentExit();
                    }
                    else
                    {
                        // This is an URL command!
                        userMutex.WaitOne();
                        // Replaces the opened handle with one built by requesting ownership of the
                        // same name. eventRaised reports whether the mutex was newly created.
                        userMutex = new Mutex(true, userUniqueMutexName, out eventRaised);
                    }
                }
                catch (AbandonedMutexException)
                {
                    // Exception: Existing Mutex was abandoned ...Take control
                    userMutex.ReleaseMutex();
                    userMutex = new Mutex(true, userUniqueMutexName, out eventRaised);
                }
            }
            else
            {
                // No tray holds the name yet, so this instance creates the mutex and owns it.
                userMutex = new Mutex(true, userUniqueMutexName, out eventRaised);
            }
            

            // When the pipe status is not CanCommunicate, the service is started on a pool thread
            // so startup is not blocked by the wait of up to 30 s. An access-denied result only
            // sets the desired state to Any; no elevated relaunch happens here.
            if (!isHipRunning())
            {
                Task.Run(() =>
                {
                    if (StartServiceNeedRestartElevated())
                        desiredServiceState = DesiredServiceState.Any;
                });
            }

            // Registering the URI scheme is tried only when elevated. Failures are logged and
            // startup continues.
            if (IsAdministrator)
            {
                try
                {
                    URIRegister.RegisterUriScheme();
                }
                catch (Exception e)
                {
                    TORVOTIADebug.Error($"Exception registering the URI: {e}");
                }
            }

            UriHandler.Register();

            // Fills serviceProcess or executableProcess from a hip process that is already
            // running, before the GUI starts.
            TakeOverProcessIfExists();
            TrayGlobalGUI.instance.StartGUI();

            // execute commands
            foreach (var a in elevatables)
            {
                // Runs each command name given on the command line. This is how an elevated
                // relaunch resumes the action that caused it.
                TORVOTIADebug.WriteLine(LogLevelEnum.debug, "Tray invoking command " + a.Key + " on start"); 
                a.Value.Invoke(this, new EventArgs());
            }


            TrayGlobalGUI.instance.UpdateHIPStatus();
        }
      

        /// <summary>
        /// Looks up the text by resource name. The owner window makes the box modal to that window.
        /// </summary>
        public void ShowErrorMessage(Window owner, string resourceName)
        {
            MessageBox.Show(
                owner,
                ResourceMan.StringWithName(resourceName),
                FullName,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                MessageBoxOptions.None
            );
        }

        /// <summary>
        /// Same as the owner overload, but the box has no owner window.
        /// </summary>
        public void ShowErrorMessage(String resourceName)
        {
            MessageBox.Show(
                ResourceMan.StringWithName(resourceName),
                FullName,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                MessageBoxOptions.None
            );
        }
        /// <summary>
        /// The list arguments fill the placeholders of the resource string through string.Format.
        /// Yes is the default button, and only a Yes answer returns true.
        /// </summary>
        public bool ShowQuestionMessage(Window owner, string resourceName, params object[] list)
        {
            MessageBoxResult res = MessageBox.Show
                    (
                        owner,
                        string.Format(ResourceMan.StringWithName(resourceName), list),
                        FullName,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.Yes,
                        MessageBoxOptions.None
                    );
            return (res == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Same as the owner overload, but the box has no owner window.
        /// </summary>
        public bool ShowQuestionMessage(String resourceName, params object[] list)
        {
            MessageBoxResult res = MessageBox.Show
                    (
                        string.Format(ResourceMan.StringWithName(resourceName), list),
                        FullName,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.Yes,
                        MessageBoxOptions.None
                    );
            return (res == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Logs the backtrace first, then shows the generic SystemErrorDesc text followed by the
        /// messages from GetMessageRecursive.
        /// </summary>
        public void ShowErrorMessage(Window owner, Exception ex)
        {
            ex.LogBacktrace();
            MessageBox.Show(
                owner,
                ResourceMan.StringWithName("SystemErrorDesc") + "\n\n" + ex.GetMessageRecursive(),
                FullName,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                MessageBoxOptions.None
            );
        }
        /// <summary>
        /// Same as the owner overload, but the box has no owner window.
        /// </summary>
        public void ShowErrorMessage(Exception ex)
        {
            ex.LogBacktrace();
            MessageBox.Show(
                ResourceMan.StringWithName("SystemErrorDesc") + "\n\n" + ex.GetMessageRecursive(),
                FullName,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                MessageBoxOptions.None
            );
        }

        /// <summary>
        /// Must run before any ResourceMan.StringWithName call.
        /// </summary>
        private void LoadResourceAssembly()
        {
            ResourceMan.Create();
        }

        /// <summary>
        /// Stops the service through StopService. When a stop task comes back, the start is
        /// scheduled as its continuation after a 2 s pause, and synchronous waits on the stop task
        /// itself. When nothing had to be stopped, the pause and the start run on the calling
        /// thread.
        /// </summary>
        public void RestartHIPIfNeeded(bool synchronous = false)
        {
            bool needElevatedRestart = false;
            var stopTask = StopService(ElevatableCommands.RestartService.ToString());    // this waits forever if service is not running or in major exception condition
            if (stopTask != null)
            {
                stopTask.ContinueWith((not_used) =>
                {
                    // must wait at least for old process to fully die
                    Thread.Sleep(2000);
                    // restart when right stopped, or continue if was not stopped at all
                    needElevatedRestart = StartServiceNeedRestartElevated();
                });
                if (synchronous)
                    stopTask.Wait();
            }
            else
            {
                TORVOTIADebug.Debug("stopTask is NULL");
                // must wait at least for old process to fully die
                Thread.Sleep(2000);
                needElevatedRestart = StartServiceNeedRestartElevated();
            }

            // Relaunches elevated with RestartService, so the new process runs this handler again.
            if (needElevatedRestart)
            {
                // if needed, it will restart again as Admin
                WillingToRestartAsAdminIfNeeded(ElevatableCommands.RestartService.ToString());
            }
        }

        /// <summary>
        /// Both files must carry an Authenticode signature; an unsigned file throws and gives
        /// false. The binary's signature and chain must be trusted by Windows, and its signer must
        /// have the tray's subject and issuer.
        /// </summary>
        protected bool CheckBinarySignature(string binPath)
        {
            try
            {
                // The tray's own file path, turned from the assembly CodeBase URI into a local
                // path.
                string trayPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                X509Certificate binCertificate = X509Certificate.CreateFromSignedFile(binPath);
                X509Certificate trayCertificate = X509Certificate.CreateFromSignedFile(trayPath);
                // Windows trust of the binary is checked first. After that, only the subject and
                // issuer strings of the two certificates are compared.
                return WinAPIInterface.IsSignatureTrusted(binPath)
                    && binCertificate.Subject == trayCertificate.Subject && binCertificate.Issuer == trayCertificate.Issuer;
            }
            catch (Exception e)
            {
                // Any failure, such as an unsigned file, shows an error box and gives false.
                TrayApplicationContext.MainContext.ShowErrorMessage(e);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the start failed with access denied. Every other outcome returns
        /// false: already running, not installed, started, or another error. So false does not mean
        /// the service is running.
        /// </summary>
        public bool StartServiceNeedRestartElevated()
        {
            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "DesiredServiceState.Run");
            // Set before any check, so it stays Run even when the start then fails.
            desiredServiceState = DesiredServiceState.Run;

            bool serviceStarted = false;
            bool bNeedsRestart = false;

            // When no service named "HIP" is registered, InstallService asks the user and tries to
            // register it.
            if (!CheckIfHIPServiceExists())
            {
                if (!InstallService())
                {
                    TORVOTIADebug.Error("Can't start service; it's not registered");
                    return false;
                }
            }

            ServiceController controller = new ServiceController("HIP");
            if (controller == null)
            {
                TORVOTIADebug.Error("ServiceController is NULL");
                return false;
            }
            // Only Stopped goes on. StartPending, Running and every other state return false
            // without starting.
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                if (controller.Status == ServiceControllerStatus.Running)
                    TORVOTIADebug.Info("Not starting service because it was already running (out of sync?)");
                else
                    TORVOTIADebug.Warn("Not starting service because it's not Stopped: " + controller.Status.ToString());
                return false;
            }

            try
            {
                TORVOTIADebug.Info("Service stopped, trying to start...");
                controller.Start();
                // The pipe connects right after the start request, before the service has reached
                // Running.
                pipeClient.Connect();
                serviceStarted = true;
            }
            catch (Exception e)
            {
                TORVOTIADebug.Warn("Caught exception trying to start service: " + e.Message);
                // Access denied is returned to the caller, which decides on an elevated relaunch.
                // Other errors are shown here.
                bNeedsRestart = e.isAccessDenied();
                if (!bNeedsRestart)
                    ShowErrorMessage(e);
            }

            if (serviceStarted)
            {
                try
                {
                    TORVOTIADebug.Info("Waiting of service to be running");
                    // A service not Running within 30 s throws a timeout, shown below.
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    // Takes the first process named "hip" once the service reports Running.
                    serviceProcess = findHIPprocess();
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex);
                }

                // Watches the process for exit so that HIPStopped clears the fields and updates
                // the menu.
                if (serviceProcess != null)
                {
                    serviceProcess.EnableRaisingEvents = true;
                    serviceProcess.Exited += (a, d) => this.HIPStopped();
                    TrayGlobalGUI.instance.UpdateHIPStatus();
                }
                else
                {
                    TORVOTIADebug.Warn("Service failed to be found after reaching running");
                }
            }

            return bNeedsRestart;
        }

        private void StartConsole()
        {
            Process startProcess = CreateMenuItemProcess();
            startProcess.StartInfo.CreateNoWindow = false;
            // runas needs UseShellExecute, which CreateMenuItemProcess sets. Declining the UAC
            // prompt raises the Win32Exception caught below.
            startProcess.StartInfo.Verb = "runas";

            var protectedIP = ConfigurationManager.AppSettings["protectedIP"];
            if (protectedIP!=null && protectedIP.Length > 0)
            {
                string maskIP;

                startProcess.StartInfo.Arguments = $" -ip{protectedIP}"; // HIP Project-Template
                maskIP = ConfigurationManager.AppSettings["protectedMask"];
                if (maskIP != null && maskIP.Length > 0)
                    startProcess.StartInfo.Arguments += $":{maskIP}"; // HIP Project-Template
            }

            try
            {
                // Exited is raised because CreateMenuItemProcess set EnableRaisingEvents.
                if (startProcess.Start())
                {
                    this.executableProcess = startProcess;
                    startProcess.Exited += (a, d) => this.HIPStopped();
                    pipeClient.Connect();
                    TrayGlobalGUI.instance.UpdateHIPStatus();
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                ShowErrorMessage(e);
            }
        }

        /// <summary>
        /// Nothing is elevated here; the command name goes to the GUI's PerformMenuCommand.
        /// </summary>
        internal void TryToElevateAndPerformCommand(string command)
        {
            TrayGlobalGUI gui = TrayGlobalGUI.instance;
            gui.PerformMenuCommand(command);
        }

        /// <summary>
        /// Guarded by the static flag, so icon cleanup runs once even when several exit paths call
        /// this.
        /// </summary>
        internal void OnApplicationExit()
        {
            if (!IsShutdown)
            {
                isShutdown = true;
                TrayGlobalGUI.instance.IconCleanup();
            }
        }
        /// <summary>
        /// Finds the directories first, which may end the process, then loads profiles from
        /// installDir, then handles URL arguments. A plain URL command goes to the running tray
        /// when this user's mutex exists, and this process then exits; otherwise it is handled here
        /// and startup continues. An elevated URL command is always handled here with
        /// restartedElevated true, and the plain prefix is checked first.
        /// </summary>
        private void InitializeContext()
        {
            FigureInstallAndExecutableDir();
            ProfilesCollection.Init(installDir);


            string urlCommand;

            if ((urlCommand = getCommandIfPresent(URIRegister.urlCommandPrefix)) != null)
            {
                if (Mutex.TryOpenExisting(userUniqueMutexName, out Mutex m))
                {
                    // The opened handle is only used to test for a running tray and is disposed
                    // when the block ends.
                    using (m)
                    {
                        handleUrlCommandIfPresent(urlCommand, false, false);
                        SoftEnvironmentExit();
                    }
                }
                else
                {
                    handleUrlCommandIfPresent(urlCommand, true, false);
                }
            }
            else if ((urlCommand = getCommandIfPresent(URIRegister.urlElevatedCommandPrefix)) != null)
            {
                handleUrlCommandIfPresent(urlCommand, true, true);
            }
        }
        /// <summary>
        /// Looks for the service file in this order: the application base directory, the
        /// Tempered_APP_DIR environment variable, then a fixed Program Files path. When none of
        /// them holds it, an error is shown and the process exits with code 1.
        /// </summary>
        private void FigureInstallAndExecutableDir()
        {

            // determine install directory based on location of executable path, the path directory where the service exe is
            string asSvc = "\\" + ResourceMan.StringWithName("ServiceName");

            executableDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(executableDir + asSvc))
            {
                // When the variable is unset the result is null, and the concatenation below is
                // just the backslash-prefixed name, tested at the root of the current drive.
                executableDir = Environment.GetEnvironmentVariable("Tempered_APP_DIR");
                if (!File.Exists(executableDir + asSvc))
                {
                    executableDir = @"C:\Program Files (x86)\CaltaRix";
                    if (!File.Exists(executableDir + asSvc))
                    {
                        ShowErrorMessage("SwitchNotInstalled");
                        Environment.Exit(1);
                    }
                }
            }
            executablePath = executableDir + asSvc;
            installDir = executableDir;

            Utility.Utility.SetAirShellPath(executableDir);

            // Under a debugger installDir moves to the fixed install path when that directory
            // exists, while executableDir keeps the directory that was found.
            if (Debugger.IsAttached)
            {
                // Temporarily point to installed location
                string installDirDebugDir = @"C:\Program Files (x86)\CaltaRix";
                if (Directory.Exists(installDirDebugDir))
                    installDir = installDirDebugDir;
            }
        }

        /// <summary>
        /// On access denied an elevated relaunch carrying the ConfigureMenuItem command is tried.
        /// The error is shown unless that relaunch has ended this instance.
        /// </summary>
        internal void HeaderMenuItem_click(object sender, EventArgs e)
        {
            MainConsole console = MainConsole.instance;

            try
            {
                console.ShowAtTheEdge();
            }
            catch (Exception ex)
            {
                if (ex.isAccessDenied())
                    WillingToRestartAsAdminIfNeeded(ElevatableCommands.ConfigureMenuItem.ToString());
                ShowErrorMessage(ex);
            }
        }

        private void OpenTunnelMenuItem_click(object sender, EventArgs e)
        {
            // Sends without checking the connection first. Errors from Send are not caught here.
            pipeClient.Send(PipeClient.PIPE_CMD_OPEN);
        }

        private void CloseTunnelMenuItem_click(object sender, EventArgs e)
        {
            pipeClient.Send(PipeClient.PIPE_CMD_CLOSE);
        }
        /// <summary>
        /// Resolves strCommand against executableDir and starts it with a hidden window. It returns
        /// the result of Start and does not wait for the command to finish.
        /// </summary>
        internal bool RunOwnCommand(string strCommand, string strPars)
        {
            Process command_process = new Process();
            command_process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            command_process.StartInfo.FileName = Path.Combine(this.executableDir, strCommand);
            command_process.StartInfo.Arguments = strPars;
            return command_process.Start();
        }

        internal void SubscribeOnPeers()
        {
            // Sends the subscribe command with a null payload, through the current client.
            PipeClient.Send(PipeClient.PIPE_CMD_PEER_FEED_SUBSCRIBE, null);
        }
        internal void UnsubscribeFromPeers()
        {
            PipeClient.Send(PipeClient.PIPE_CMD_PEER_FEED_UNSUBSCRIBE, null);
        }
        /// <summary>
        /// Needs administrator rights. Because a successful relaunch ends this process, false from
        /// the first check is seen only when the relaunch could not start. Any exception while
        /// sending also gives false.
        /// </summary>
        internal bool SetFirewallMode(bool flag)
        {
            if (!WillingToRestartAsAdminIfNeeded(flag ? ElevatableCommands.Firewall_On.ToString() : ElevatableCommands.Firewall_Off.ToString()))
            {
                // Not running as Elevated = needs to restart elevated
                return false;
            }
            try
            {
                PipeClient client = TrayApplicationContext.MainContext.PipeClient;

                // When turning the firewall off and the pipe is not connected, the torvotia-fw
                // helper runs with -f first. The flag command is sent afterwards in either case.
                if (!flag && !client.isConnected())
                {
                    // If trying to disable firewall => need to run this 
                    RunOwnCommand(@"torvotia-fw", "-f");
                }
                client.SendFlagCommand(PipeClient.PIPE_CMD_TOGGLE_FW_MODE, flag);
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal void AskUserToLoginIfNeeded()
        {
            // Passes true to the current client's RunningServiceInfo.
            runningServiceInfo.AskUserToLoginIfNeeded(true);
        }
        /**
         * Assumption is per user per app login
         * */
        internal bool UAuthLogout()
        {
            // Builds "DOMAIN;user" and compares it with the stored local_username. Equals is
            // ordinal and case-sensitive, and only a different user needs elevation.
            string installUser = $"{Environment.UserDomainName};{Environment.UserName}";
            if (!installUser.Equals(ThisDeviceDataContext.instance.local_username))
            {
                if(!WillingToRestartAsAdminIfNeeded(ElevatableCommands.UAuthLogout.ToString()))
                {
                    return false;
                }
            }
            TORVOTIADebug.Debug($"UAUTH Sending logout command to service");
            try
            {
                // Local UAuth data is cleaned only after the logout command has been sent without
                // error. A failure is shown and logged, and the method still returns true.
                PipeClient.Send(PipeClient.PIPE_CMD_UAUTH_LOGOUT);
                ThisDeviceDataContext.instance.CleanUAuthInfo();
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
                e.LogBacktrace();
            }
            return true;
        }

        internal void ReadMeMenuItem_click(object sender, EventArgs e)
        {
            ShowHelp();
        }

        /// <summary>
        /// Opens README.txt from installDir through the shell, so under a debugger it may come from
        /// the fixed install path.
        /// </summary>
        public void ShowHelp()
        {
            try
            {
                Process.Start(installDir + "\\README.txt");
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }

        /// <summary>
        /// Cleans up the tray icon, then ends the process. It never returns. Any mutex still owned
        /// is left abandoned, which lets a waiting elevated instance take it over.
        /// </summary>
        public void SoftEnvironmentExit()
        {
            // Whatever LOG file might be below
            OnApplicationExit();
            // When something serios happens, this causes Exceptions in crash dump generation
            Environment.Exit(0);
        }

        /// <summary>
        /// Asks the main window to close, then kills the process at once if it has not exited yet.
        /// Returns true when a live console process was found, and false when there was none or it
        /// had already exited.
        /// </summary>
        private bool StopConsole()
        {
            if (executableProcess != null)
            {
                if (!executableProcess.HasExited)
                {
                    executableProcess.CloseMainWindow();
                    if (!executableProcess.HasExited)
                        executableProcess.Kill();
                    return true;
                }
            }
            return false;
        }


        /**
         * Returns the stopping task, or null if there was nothing to stop
         * */
        private Task StopService(string elevationCommand)
        {
            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "DesiredServiceState.Stop");
            // Set before any check, so the desired state is Stop even when there is nothing to
            // stop.
            desiredServiceState = DesiredServiceState.Stop;
            UAuthProvider.CloseUAuthWindowIfNeeded();
            // Returns null when no hip process exists, or when the service is Stopped or
            // StopPending.
            if (!isHipServiceStopable())
                return null;

            ServiceController controller = new ServiceController("HIP");
            if (controller == null)
                return null;
            if (controller.Status.Equals(ServiceControllerStatus.Stopped))
                return null;

            // Stops the service on a pool thread and waits up to 5 s for Stopped.
            return Task.Run(() =>
            {
                try
                {
                    controller.Stop();
                    try
                    {
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(5000));
                    }
                    catch (System.ServiceProcess.TimeoutException) { } // Such exception should happen due to UAUTH lock only at virtual IP process :(
                }
                catch (Exception e)
                {
                    // On access denied an elevated relaunch is tried. If it cannot start, the task
                    // returns without updating the service status. Other errors are logged unless
                    // the service was already stopped.
                    if (e.isAccessDenied())
                    {
                         // We need time to open main window here!
                        if (!WillingToRestartAsAdminIfNeeded(elevationCommand))
                            return;
                    }
                    else if (!e.isServiceAlreadyStopped())
                    {
                        e.LogBacktrace();
                    }
                }
                // Reached after a stop, after a timeout, or after an error that was logged, so the
                // status shown reflects whatever state the service reached.
                ThisDeviceDataContext.instance.UpdateServiceStatus(controller);
            });
        }
        /// <summary>
        /// When there is no live console process and no known service process, a running hip
        /// process is adopted first. After that both the console and the service are stopped.
        /// </summary>
        public void StopHIP(bool synchronous = false)
        {
            if (executableProcess == null || executableProcess.HasExited)
            {
                // provjeri da li je servis je pokrenut - a da je varijabla onda: postavi CurrentProc na service exe
                if (serviceProcess == null)
                    TakeOverProcessIfExists();
            }
            StopConsole();
            Task stopTask = StopService(ElevatableCommands.StopMenuItem.ToString());    // this waits forever if service is not running or in major exception condition
            if (stopTask != null)
            {
                // Refreshes the GUI when the stop task completes, including when it ended early.
                stopTask.ContinueWith((not_used) =>
                {
                    TrayGlobalGUI.instance.UpdateHIPStatus();
                });
                if (synchronous)
                    try
                    {
                        stopTask.Wait();
                    }
                    catch (Exception e)
                    {
                        ShowErrorMessage(e);
                    }
            }
        }

        /// <summary>
        /// Requires administrator rights first. The profile reset, the notification, the pipe reset
        /// and the GUI refresh then follow at once, without waiting for the stop task.
        /// </summary>
        private void StopMenuItem_click(object sender, EventArgs e)
        {
            TORVOTIADebug.Info("Stop service button pressed");
            if (!WillingToRestartAsAdminIfNeeded(ElevatableCommands.StopMenuItem.ToString()))
                return;

            StopHIP(false);
            ProfilesCollection.instance.ResetProfile();
            ConductorDataContext.instance.ServiceStopped();
            ResetPipe();
            TrayGlobalGUI.instance.UpdateHIPStatus();
            TORVOTIADebug.Info("Stop service button pressed - Completed");
        }

        /// <summary>
        /// Raised from the Exited events of watched processes. It does nothing after shutdown, and
        /// otherwise forgets both process handles and updates the menu.
        /// </summary>
        private void HIPStopped()
        {
            if (IsShutdown)
                return;

            serviceProcess = null;
            executableProcess = null;
            TrayGlobalGUI.instance.UpdateMenu();
        }

        /// <summary>
        /// Relaunches elevated only when the start reported access denied.
        /// </summary>
        private void StartMenuItem_click(object sender, EventArgs e)
        {
            TORVOTIADebug.Info("Start service button pressed");
            if (StartServiceNeedRestartElevated())  // forced to wait for system service to die
            {
                WillingToRestartAsAdminIfNeeded(ElevatableCommands.StartMenuItem.ToString());
            }
            TORVOTIADebug.Info("Start service button pressed - Completed");
        }

        /// <summary>
        /// Asks a live console to close without waiting for it, then starts a new one.
        /// </summary>
        private void StartConsoleMenuItem_click(object sender, EventArgs e)
        {
            // provjeri da li je servis je pokrenut - a da je varijabla onda: postavi CurrentProc na service exe
            if (executableProcess != null && !executableProcess.HasExited)
                executableProcess.CloseMainWindow();
            StartConsole();

            TrayGlobalGUI.instance.UpdateHIPStatus();
        }

        /// <summary>
        /// Returns true when already elevated, and the caller then continues. Otherwise it launches
        /// an elevated copy, and on success the process exits inside that call. So false comes back
        /// only when the launch failed or was declined.
        /// </summary>
        internal bool WillingToRestartAsAdminIfNeeded(string command)
        {
            if (!IsAdministrator)
            {
                DoRestartAsAdmin(command);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Relaunches this executable with runas and executableDir as the working directory.
        /// Arguments start empty, so the command name becomes the only argument.
        /// </summary>
        private void DoRestartAsAdmin(string command)
        {
            Process startProcess = new Process();
            startProcess.StartInfo.UseShellExecute = true;

            string fileLocation = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            startProcess.StartInfo.FileName = fileLocation;
            startProcess.StartInfo.WorkingDirectory = executableDir;
            startProcess.EnableRaisingEvents = true;
            startProcess.StartInfo.CreateNoWindow = false;
            startProcess.StartInfo.Verb = "runas";
            startProcess.StartInfo.Arguments += command;

            try
            {
                if (startProcess.Start())
                {
                    // Ends this process after the elevated copy has started. The exit abandons the
                    // user mutex that the new instance waits on.
                    TrayApplicationContext.MainContext.SoftEnvironmentExit();
                }
            }
            catch
            {
            }
        }

        public void ConfigureMenuItem_click(object sender, EventArgs e)
        {
            // Hack: called from PerformMenuCommand
            ShowConfig();
        }
        /// <summary>
        /// Needs administrator rights before showing the Configure singleton.
        /// </summary>
        internal void ShowConfig()
        {
            if (!WillingToRestartAsAdminIfNeeded(ElevatableCommands.ConfigureMenuItem.ToString()))
                return;

            Configure configurationWindow = Configure.instance;
            try
            {
                WindowExtension.ShowActive(configurationWindow);
            }
            catch (Exception ex)
            {
                // Access denied leads to an elevated relaunch. When this process is already
                // elevated that call just returns true, and the error is then shown.
                if (ex.isAccessDenied())
                    WillingToRestartAsAdminIfNeeded(ElevatableCommands.ConfigureMenuItem.ToString());
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Prepares a process for the service executable without starting it. EnableRaisingEvents
        /// is set so Exited fires later.
        /// </summary>
        private Process CreateMenuItemProcess()
        {
            Process startProcess = new Process();
            startProcess.StartInfo.UseShellExecute = true;
            startProcess.StartInfo.FileName = executablePath;
            startProcess.StartInfo.WorkingDirectory = executableDir;
            startProcess.EnableRaisingEvents = true;
            startProcess.StartInfo.CreateNoWindow=true;

            return startProcess;
        }

        /// <summary>
        /// Looks up processes named "hip" and returns the first, or null when there are none. When
        /// several match, which one is first is not defined.
        /// </summary>
        public static Process findHIPprocess()
        {
            Process[] pname = Process.GetProcessesByName("hip");
            if (pname != null && pname.Length > 0)
                return pname[0];

            return null;
        }

        /// <summary>
        /// When a hip process runs, and the "HIP" service is registered in a state other than
        /// Stopped or StopPending, the process is treated as the service. Otherwise it is treated
        /// as a console. For example, a registered Running service gives serviceProcess, while a
        /// hip process with the service Stopped gives executableProcess. No Exited handler is
        /// attached here.
        /// </summary>
        private void TakeOverProcessIfExists()
        {
            Process hipProcess = findHIPprocess();
            if (hipProcess != null)
            {
                if (ServiceController.GetServices()
                    .FirstOrDefault(serviceController =>
                        serviceController.ServiceName.Equals("HIP")) != null)
                {
                    ServiceControllerStatus hsStatus = HipServiceStatus();
                    if (!hsStatus.Equals(ServiceControllerStatus.Stopped) && !hsStatus.Equals(ServiceControllerStatus.StopPending))
                    {
                        this.serviceProcess = hipProcess;
                        return;
                    }
                }
                this.executableProcess = hipProcess;
            }
        }

        public bool isHipExeRunning()
        {
            return findHIPprocess() != null;
        }

        /// <summary>
        /// A missing service throws InvalidOperationException on the Status read and is reported as
        /// Stopped, so missing and stopped look the same. The controller is disposed in every case.
        /// </summary>
        public ServiceControllerStatus HipServiceStatus()
        {
            ServiceController hsController = new ServiceController("HIP");
            if (hsController == null)
                return ServiceControllerStatus.Stopped;
            try
            {
                return hsController.Status;
            }
            catch (InvalidOperationException)
            {
                return ServiceControllerStatus.Stopped;
            }
            finally
            {
                if (hsController != null)
                {
                    hsController.Dispose();
                }
            }
        }

        /// <summary>
        /// Needs both a live hip process and a service state other than Stopped or StopPending.
        /// </summary>
        internal bool isHipServiceStopable()
        {
            if (!isHipExeRunning())
                return false;
            ServiceControllerStatus hsStatus = HipServiceStatus();
            return !hsStatus.Equals(ServiceControllerStatus.Stopped) && !hsStatus.Equals(ServiceControllerStatus.StopPending);
        }
        /// <summary>
        /// When a service process is known, the service must be Running or StartPending. Otherwise
        /// any hip process counts as running.
        /// </summary>
        private bool isHipRunningOld()
        {
            bool hipIsRunning = isHipExeRunning();
            if (hipIsRunning == false)
                return false;

            if (serviceProcess != null)
            {
                ServiceControllerStatus hsStatus = HipServiceStatus();
                return hsStatus.Equals(ServiceControllerStatus.Running) || hsStatus.Equals(ServiceControllerStatus.StartPending);
            }

            return hipIsRunning;
        }

        internal bool isHipRunning()
        {
            // Decided by the pipe client's view of the service, not by any process or service
            // state.
            return pipeClient.runningServiceInfo.Status == HIPStatus.CanCommunicate;
        }
        private bool CheckIfHIPServiceExists()
        {
            // Name match is ordinal and case-sensitive against "HIP".
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("HIP"));
        }

        internal void AskAndExitTray()
        {
            // Exits only when the user answers Yes.
            if (MainContext.ShowQuestionMessage("ExitPrompt"))
                MainContext.SoftEnvironmentExit();
        }
        /// <summary>
        /// hip.exe is taken from the startup path, not from executableDir. Returns true only when
        /// the user agreed, the signatures matched and the service is registered once the
        /// installer has finished or its 5 s wait is over.
        /// </summary>
        private bool InstallService()
        {
            // Process start errors are swallowed below, and the outcome is decided by the
            // registration check afterwards.
            string fileName = System.Windows.Forms.Application.StartupPath + @"\hip.exe";

            if (System.Windows.Forms.MessageBox.Show(ResourceMan.StringWithName("ServiceNotInstalled"), FullName, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
            {
                if (!CheckBinarySignature(fileName))
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(ResourceMan.StringWithName("InstallSignatureFail"), fileName), FullName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }

                try
                {
                    System.Diagnostics.Process SvcInstProcess = new System.Diagnostics.Process();
                    SvcInstProcess.StartInfo = new System.Diagnostics.ProcessStartInfo { WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, FileName = fileName, Arguments = "-i" };
                    SvcInstProcess.Start();
                    // Waits at most 5 s for the installer. After that the check runs whether or
                    // not the installer has finished.
                    SvcInstProcess.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
                return CheckIfHIPServiceExists();

            }

            return false;
        }

        public bool hasDeviceId
        {
            get
            {
                string deviceId = MainContext.DeviceId;
                // False when the id equals the NoDeviceId resource text, or when it is empty.
                return !ResourceMan.StringWithName("NoDeviceId").Equals(deviceId) && deviceId.Length > 0;
            }
        }
        public bool IsShutdown { get { return isShutdown; } }

        public String FullName => fullName;

        /// <summary>
        /// Follows the current client, so after ResetPipe this reads the new client's info.
        /// </summary>
        public RunningServiceInfo runningServiceInfo => pipeClient.runningServiceInfo;

        /// <summary>
        /// Requires MainContext to be set.
        /// </summary>
        public static RunningServiceInfo RunningServiceInfo => MainContext.runningServiceInfo;

        /// <summary>
        /// Unlike ResetPipe, the setter replaces the client without closing the previous one.
        /// </summary>
        public PipeClient PipeClient1 { get => pipeClient; set => pipeClient = value; }
    }
}
