/*
 * Holds the single tray-icon controller. Init builds it on the calling thread, and that thread's
 * dispatcher receives all later UI work. StartGUI shows the NotifyIcon and starts a one-second
 * timer. Each tick calls UpdateHIPStatus, which moves to the UI thread, reconciles the "HIP"
 * Windows service with the desired start or stop state, polls the pipe client and calls
 * UpdateApplicationGUI. That method redraws the icon and tooltip only when the service status
 * changed, a caller forces it, or a need-update flag is set. CheckNeedUpdateIconTooltip sets a
 * flag, and Updated or Reset clears both.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using PennedObjectLib;
using System.Windows;
using System.ServiceProcess;
using System.Windows.Threading;
using System.Threading;
using System.IO;
using System.ComponentModel.DataAnnotations;

namespace IxvaBex
{
    class TrayGlobalGUI
    {
        public enum NetworkTabSelection
        {
            Overlays,
            Devices,
            Airwalls
        }
        /// <summary>
        /// These are the last values seen by CheckNeedUpdateIconTooltip. Null never equals a bool
        /// reading, so the first check after construction or Reset always raises the tooltip flag.
        /// </summary>
        Nullable<bool> lastIsOnline = null;
        int lastTotal = -1;
        int lastOnline = -1;

        bool needUpdateIcon = false;
        bool needUpdateIconTooltip = false;
        NotifyIcon trayIcon = null;
        
        bool addId = false;
        bool trayInitialized = false;

        private Dispatcher _dispatcher;
        public Dispatcher dispatcher
        {
            get { return _dispatcher; }
        }

        /// <summary>
        /// Status drawn by the last full UpdateApplicationGUI pass; it is compared with the live
        /// appStatus to skip redundant redraws.
        /// </summary>
        HIPStatus lastAppStatus;
        /// <summary>
        /// Not cached: each access reads the running service info again.
        /// </summary>
        public HIPStatus appStatus
        {
            get { return TrayApplicationContext.MainContext.runningServiceInfo.Status; }
        }

        public bool NeedUpdateIcon
        {
            get { return needUpdateIcon; }
        }

        public void SetNeedUpdateIcon()
        {
            needUpdateIcon = true;
        }

        public bool NeedUpdateIconTooltip
        {
            get { return needUpdateIconTooltip; }
        }

        void SetNeedUpdateIconTooltip() { needUpdateIconTooltip = true; }

        static TrayGlobalGUI __instance;
        public static TrayGlobalGUI instance
        {
            get { return __instance; }
        }

        public bool NeedsToUpdateApplicationGUI
        {
            get {
                return needUpdateIcon || needUpdateIconTooltip;
            }
        }

        TrayMainMenu mainMenu = new TrayMainMenu();
        public NetworkTabSelection networkTabSelection { get; set; }

        /// <summary>
        /// Prefixes the id and a space only while addId is set, so ("Menu", "7") gives "7 Menu".
        /// Otherwise the text comes back unchanged.
        /// </summary>
        public string AddId(string text,string id)
        {
            if (addId)
                text = id + " " + text;
            return text;
        }

        /// <summary>
        /// Returns false and logs an error, rather than throwing, when no dispatcher has been
        /// captured.
        /// </summary>
        public bool OnUIThread()
        {
            if (dispatcher == null)
            {
                TORVOTIADebug.Error("OnUIThread call too early");
                return false;
            }
            return dispatcher.CheckAccess();
        }


        /// <summary>
        /// Only logs and never throws. When the thread's UI status differs from AssertOn, it writes
        /// the caller's stack with file info; frame 1 skips this method. Pass false to assert that
        /// code runs off the UI thread.
        /// </summary>
        public  void AssertOnUIThread(bool AssertOn=true)
        {
            bool onUIThread = OnUIThread();
            if (onUIThread != AssertOn)
            {
                string StackFrame = new System.Diagnostics.StackTrace(1, true).ToString();
                TORVOTIADebug.Error("UI function called "+(onUIThread ? "on":"not on")+" the main UI thread:" + Environment.NewLine + StackFrame);
            }
        }

        /// <summary>
        /// Call this on the thread that will own the tray UI, because the constructor captures that
        /// thread's dispatcher. The Overlays network tab starts out selected.
        /// </summary>
        internal static void Init()
        {
            __instance = new TrayGlobalGUI();
            __instance.networkTabSelection = TrayGlobalGUI.NetworkTabSelection.Overlays;
        }
        /// <summary>
        /// Restores the change-detection sentinels and drops pending flags, so the next
        /// CheckNeedUpdateIconTooltip call flags a tooltip update again.
        /// </summary>
        public void Reset()
        {
            lastTotal = -1;
            lastOnline = -1;
            lastIsOnline = null;
                                    
            needUpdateIcon = false;
            needUpdateIconTooltip = false;
        }

        public TrayGlobalGUI()
        {
            // Dispatcher.CurrentDispatcher returns, or creates, the constructing thread's
            // dispatcher. Every later Invoke or CheckAccess in this class targets that dispatcher.
            _dispatcher = Dispatcher.CurrentDispatcher;
            mainMenu.Create();
        }

        /// <summary>
        /// The icon shows the not-running overlay until the first status pass replaces it. The
        /// timer fires at once and then every second on a thread-pool thread.
        /// </summary>
        public void StartGUI()
        {
                       
            trayIcon = new NotifyIcon();
            trayIcon.Text = TrayApplicationContext.MainContext.FullName;            
            trayIcon.Icon = ResourceMan.AdoptedLogoWithOvlWithName("OvlNotRunning", ResourceMan.TrayIconPos.LeftTop);
            
            trayIcon.ContextMenuStrip = mainMenu.menuStrip;
            trayIcon.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Icon_click);
            trayIcon.Visible = true;

            timerCallback = new TimerCallback(UpdateHIPStatus);
            checkVmTimer = new System.Threading.Timer(timerCallback, null, TimeSpan.Zero, System.TimeSpan.FromSeconds(1));

            // Set last, so timer ticks that arrive before this line return early in
            // UpdateHIPStatus.
            trayInitialized = true;
        }

        internal void Updated()
        {
            needUpdateIcon = false;
            needUpdateIconTooltip = false;           
        }

        private string MakeIconText(string strText)
        {   string text = ResourceMan.StringWithName("AppName").Trim() + ", " + strText; 
            // Prefixes the trimmed app name and caps the result at 63 characters, the NotifyIcon
            // tooltip limit; an 80-character result keeps only its first 63.
            return text.Substring(0, Math.Min(63, text.Length));
        }

        /// <summary>
        /// Shows a two-second balloon for a finished service request. On success it shows the
        /// request's Display name plus the message, with the Info icon. On failure the text and
        /// icon depend on the request kind, and the icon defaults to Warning.
        /// </summary>
        internal void ReportServiceDispatchedError(HIPServiceRequestKind rq, HIPErrorMessage msg)
        {
            ToolTipIcon icon = ToolTipIcon.Warning;

            if (msg.error_code != GUIErrorCode.OperationSuccess)
            {
                String text = "";

                switch (rq)
                {
                    
                    case HIPServiceRequestKind.provisioning:

                        // A missing-config error appears as a plain informational note instead of
                        // the provisioning warning.
                        if (msg.error_code == GUIErrorCode.ProvisioningErrorNoConfig)
                        {
                            text = msg.error_message;
                            icon = ToolTipIcon.Info;                            
                        }
                        else
                            text = "This " + ResourceMan.StringWithName("AppName") + " still needs to be provisioned.\n Details: " + msg.error_message;
                                            
                        break;
                    case HIPServiceRequestKind.uauth:
                        text = "Authentication failed: " + msg.error_message;
                        icon = ToolTipIcon.Warning;
                        break;
                    case HIPServiceRequestKind.lockdown:
                        text = msg.error_message;
                        icon = ToolTipIcon.Warning;
                        break;
                    case HIPServiceRequestKind.driver:
                        text = msg.error_message;
                        icon = ToolTipIcon.Error;
                        break;                        
                    default:
                        // Other request kinds are described by the DisplayAttribute name on their
                        // enum member.
                        text = "Couldn't perform " + rq.GetAttributeOfType<DisplayAttribute>().Name + "\n Details: "+msg.error_message;
                        break;
                }

                trayIcon.ShowBalloonTip(2000, ResourceMan.StringWithName("AppName"), text, icon);
            }
            else
                trayIcon.ShowBalloonTip(2000, ResourceMan.StringWithName("AppName"),
                    rq.GetAttributeOfType<DisplayAttribute>().Name + " " + msg.error_message, ToolTipIcon.Info);

            TORVOTIADebug.WriteLine(LogLevelEnum.info, "ShowBalloonTip: " + string.Format(" {0} {1}",msg.error_code,msg.error_message));
        }

        /// <summary>
        /// Runs on the UI thread. The logout menu item is refreshed on every call, before the
        /// change check. The rest runs only when the service status differs from the last one
        /// drawn, bForce is true, or an update flag is pending.
        /// </summary>
        internal void UpdateApplicationGUI(bool bForce = false)
        {
            AssertOnUIThread();

            if (TrayApplicationContext.MainContext.IsShutdown)
                return;
            bool isUAuthEnabled = ThisDeviceDataContext.instance.IsUAuthEnabled;
            mainMenu.SetMenuItemsEnabled(new string[] { "UAuthLogoutMenuItem" }, isUAuthEnabled);


            if (lastAppStatus == appStatus && !bForce && !instance.NeedsToUpdateApplicationGUI)
                return;

            TORVOTIADebug.Debug( String.Format("App status changed from {0} to {1}",lastAppStatus, appStatus));

            // Flags are cleared before drawing, so a flag set after this line is kept for the next
            // pass.
            instance.Updated();

            if (trayIcon != null)
                trayIcon.Visible = true;

            mainMenu.AppStatusChanged(appStatus);


            // Only CanCommunicate uses the connection-dependent icon. DisableCommunication keeps
            // the not-running icon but still shows the device counts in the tooltip.
            switch (appStatus)
            {
                case HIPStatus.DisableCommunication:

                    trayIcon.Icon = ResourceMan.AdoptedLogoWithOvlWithName("OvlNotRunning", ResourceMan.TrayIconPos.LeftTop);
                    trayIcon.Text = RegularIconText();
                    break;


                case HIPStatus.None:
                case HIPStatus.WaitingForService:

                    trayIcon.Icon = ResourceMan.AdoptedLogoWithOvlWithName("OvlNotRunning", ResourceMan.TrayIconPos.LeftTop);
                    trayIcon.Text = MakeIconText("waiting for local service to start..");
                    break;

                case HIPStatus.CanCommunicate:

                    trayIcon.Icon = GetRegularStateIcon();
                    trayIcon.Text = RegularIconText();
                    break;

                case HIPStatus.Error:
                    trayIcon.Icon = ResourceMan.AdoptedLogoWithOvlWithName("OvlNotRunning", ResourceMan.TrayIconPos.LeftTop);
                    trayIcon.Text = MakeIconText("error: cannot recognize local service!");
                    break;
            }

            // Both data contexts are notified with a null property name after every redraw.
            ConductorDataContext.instance.OnPropertyChanged(null);
            ThisDeviceDataContext.instance.OnPropertyChanged(null);

            // Recorded last, so the next call compares against the status just drawn.
            lastAppStatus = appStatus;
        }

        TimerCallback timerCallback;
        System.Threading.Timer checkVmTimer;

        private void CheckExeStatusDelegate(object stateInfo, EventArgs e)
        {
            UpdateHIPStatus(stateInfo);
        }
        object hipStatusLock = new object();

        /// <summary>
        /// Entry point for the timer and for UpdateMenu. Off the UI thread it re-enters itself
        /// synchronously through the dispatcher, so the service check and the redraw always run on
        /// the UI thread. If another thread holds hipStatusLock, the call returns without doing
        /// anything.
        /// </summary>
        public void UpdateHIPStatus(object stateInfo = null)
        {
            if (TrayApplicationContext.MainContext.IsShutdown || dispatcher == null || !trayInitialized)
                return;
            if (dispatcher.CheckAccess())
            {                
                if (!Monitor.TryEnter(hipStatusLock))
                    return;
                ServiceController tnservice = null;
                try
                {
                    // Each pass opens a fresh controller for the service named "HIP" and disposes
                    // it in finally. Monitor.Exit there releases the lock even when an exception
                    // is thrown.
                    tnservice = new ServiceController("HIP");
                    ThisDeviceDataContext.instance.UpdateServiceStatus(tnservice);

                    // Reconciles a requested start or stop. Pending states wait quietly, and other
                    // mismatches are logged. Reaching Running or Stopped resets the desired state
                    // to Any, and reaching Stopped also resets the app status to None.
                    if (TrayApplicationContext.MainContext.desiredServiceState == DesiredServiceState.Run)
                    {
                        if (tnservice.Status != ServiceControllerStatus.Running && tnservice.Status != ServiceControllerStatus.StartPending)
                            TORVOTIADebug.WriteLine(LogLevelEnum.debug, String.Format("Service desired running, but controller status is {0}", tnservice.Status));
                        else
                            if (tnservice.Status == ServiceControllerStatus.Running)
                        {
                            TrayApplicationContext.MainContext.desiredServiceState = DesiredServiceState.Any;
                            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "Service running, desired state -> Any");
                        }
                    }
                    else
                    {
                        if (TrayApplicationContext.MainContext.desiredServiceState == DesiredServiceState.Stop)
                        {
                            if (tnservice.Status != ServiceControllerStatus.Stopped && tnservice.Status != ServiceControllerStatus.StopPending)
                                TORVOTIADebug.WriteLine(LogLevelEnum.debug, String.Format("Service desired stopped, but controller status is {0}", tnservice.Status));
                            else
                                if (tnservice.Status == ServiceControllerStatus.Stopped)
                            {
                                TrayApplicationContext.MainContext.desiredServiceState = DesiredServiceState.Any;
                                TORVOTIADebug.WriteLine(LogLevelEnum.debug, "Service stopped, desired state -> Any");
                                TrayApplicationContext.MainContext.runningServiceInfo.SetStatus(HIPStatus.None);
                            }
                        }
                        
                    }

                    // The pipe client is polled only while the service is running.
                    if (tnservice.Status == ServiceControllerStatus.Running)
                        TrayApplicationContext.MainContext.PipeClient.CheckStatus();

                    // True only when stateInfo is a boxed true. The timer passes null, so its
                    // ticks never force a redraw.
                    bool bForce = (stateInfo as bool?) == true;
                    UpdateApplicationGUI(bForce);
                }
                finally
                {
                    tnservice?.Dispose();
                    Monitor.Exit(hipStatusLock);
                }
            }
            else
            {
                MethodInvoker m = new MethodInvoker(() =>
                {
                    CheckExeStatusDelegate(stateInfo, new EventArgs());
                });

                // Invoke blocks the caller, such as the timer thread, until the UI pass finishes.
                dispatcher.Invoke(m, new object[] { });
            }
        }
       

        /// <summary>
        /// Hides and disposes the tray icon, first marshaling itself through the dispatcher when
        /// called off the UI thread. Later calls find trayIcon null and do nothing.
        /// </summary>
        internal void IconCleanup()
        {
            if (dispatcher != null && dispatcher.CheckAccess())
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Icon = null;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
            }
            else
                dispatcher.Invoke(IconCleanup);
        }

        /// <summary>
        /// An offline conductor gives the no-conductor overlay. Online without UAuth gives the
        /// plain logo. Online with UAuth gives the got-auth or need-auth overlay, depending on
        /// whether the user is logged on.
        /// </summary>
        private Icon GetRegularStateIcon()
        {
            if (ConductorDataContext.instance.IsOnline)
            {
                if (ThisDeviceDataContext.instance.IsUAuthEnabled)
                {                    
                    if (ThisDeviceDataContext.instance.isUAuthLoggedOn)
                        return ResourceMan.AdoptedLogoWithOvlWithName("OvlGotAuth", ResourceMan.TrayIconPos.RightTop);
                    else
                        return ResourceMan.AdoptedLogoWithOvlWithName("OvlNeedAuth", ResourceMan.TrayIconPos.RightTop);                    
                }
                else
                    return ResourceMan.AdoptedTrayIconWithName("LogoRegularIcon", ResourceMan.TrayIconPos.NoPos);
            }
            else
                return ResourceMan.AdoptedLogoWithOvlWithName("OvlNoCond", ResourceMan.TrayIconPos.LeftTop);
            
        }

        /// <summary>
        /// Raises the tooltip flag when total devices, connected devices or conductor state differ
        /// from the last check. For example, 3 total and 1 connected followed by 3 and 2 sets the
        /// flag; repeating 3 and 2 does not.
        /// </summary>
        public void CheckNeedUpdateIconTooltip()
        {
            int total = ThisDeviceDataContext.instance.GetTotalNumberOfDevices();
            int online = ThisDeviceDataContext.instance.GetTotalNumberOfConnectedDevices();
            bool isOnline =ConductorDataContext.instance.IsOnline; 
            if (lastTotal != total || lastOnline != online || lastIsOnline != isOnline)
            {
                lastTotal = total;
                lastOnline = online;
                lastIsOnline = isOnline;
                SetNeedUpdateIconTooltip();
            }
        }

        
        /// <summary>
        /// With 3 trusted, 2 connected and the conductor online, this yields "AppName, conductor
        /// on, 3 trusted, 2 connected", cut to 63 characters.
        /// </summary>
        private string RegularIconText()
        {
            int total = ThisDeviceDataContext.instance.GetTotalNumberOfDevices();
            int online = ThisDeviceDataContext.instance.GetTotalNumberOfConnectedDevices();
            string deviceLine = total.ToString() + " trusted, " + online.ToString()+" connected";

            return MakeIconText("conductor "+(ConductorDataContext.instance.IsOnline ? "on":"off") + ", " + deviceLine);

        }

        /// <summary>
        /// Only the left button opens the header menu item; the right button is left to the context
        /// menu strip.
        /// </summary>
        private void Icon_click(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                TrayApplicationContext.MainContext.HeaderMenuItem_click(sender, e);
        }

        /// <summary>
        /// Refreshes the status and redraws through UpdateHIPStatus, but only once the menu strip
        /// exists.
        /// </summary>
        internal void UpdateMenu()
        {
            if (mainMenu.menuStrip != null)
                UpdateHIPStatus();
        }

        /// <summary>
        /// Clicks the top-level item whose Name equals command. Find does not search sub-items, and
        /// First throws InvalidOperationException when no item matches.
        /// </summary>
        internal void PerformMenuCommand(string command)
        {
            mainMenu.menuStrip.Items.Find(command, false).First().PerformClick();
        }
    }
}
