using IxvaBex;
using System;
using System.Windows.Forms;

namespace PennedObjectLib
{
    /// <summary>
    /// The tray icon's menu. An item that runs an elevatable command carries the command's name,
    /// so TrayGlobalGUI.PerformMenuCommand finds it by that name.
    /// </summary>
    class TrayMainMenu
    {
        public ContextMenuStrip menuStrip;

        static readonly string[] TunnelOpenItems = { ElevatableCommands.CloseTunnelMenuItem.ToString() };
        static readonly string[] TunnelClosedItems = { ElevatableCommands.OpenTunnelMenuItem.ToString() };
        static readonly string[] TalkingItems = { ElevatableCommands.Firewall_On.ToString(), ElevatableCommands.Firewall_Off.ToString(), "UAuthLoginMenuItem" };
        static readonly string[] RunningItems = { ElevatableCommands.StopMenuItem.ToString(), ElevatableCommands.RestartService.ToString() };
        static readonly string[] StoppedItems = { ElevatableCommands.StartMenuItem.ToString() };

        public void Create()
        {
            TrayApplicationContext context = TrayApplicationContext.MainContext;
            menuStrip = new ContextMenuStrip();
            Add("HeaderMenuItem", context.FullName, context.HeaderMenuItem_click).Font = new System.Drawing.Font(menuStrip.Font, System.Drawing.FontStyle.Bold);
            menuStrip.Items.Add(new ToolStripSeparator());
            AddCommand(ElevatableCommands.OpenTunnelMenuItem, "Open tunnel");
            AddCommand(ElevatableCommands.CloseTunnelMenuItem, "Close tunnel");
            AddCommand(ElevatableCommands.Firewall_On, "Firewall on");
            AddCommand(ElevatableCommands.Firewall_Off, "Firewall off");
            menuStrip.Items.Add(new ToolStripSeparator());
            Add("UAuthLoginMenuItem", "Log in", (s, e) => context.AskUserToLoginIfNeeded());
            Add("UAuthLogoutMenuItem", "Log out", context.Elevatable_Commands[ElevatableCommands.UAuthLogout.ToString()]);
            menuStrip.Items.Add(new ToolStripSeparator());
            AddCommand(ElevatableCommands.ConfigureMenuItem, "Configure...");
            AddCommand(ElevatableCommands.StartMenuItem, "Start service");
            AddCommand(ElevatableCommands.StopMenuItem, "Stop service");
            AddCommand(ElevatableCommands.RestartService, "Restart service");
            menuStrip.Items.Add(new ToolStripSeparator());
            Add("ReadMeMenuItem", "Read me", context.ReadMeMenuItem_click);
            Add("ExitMenuItem", "Exit", (s, e) => context.AskAndExitTray());
            AppStatusChanged(HIPStatus.None);
        }

        ToolStripItem Add(string name, string text, EventHandler onClick)
        {
            ToolStripItem item = menuStrip.Items.Add(text, null, onClick);
            item.Name = name;
            return item;
        }

        void AddCommand(ElevatableCommands command, string text)
        {
            Add(command.ToString(), text, TrayApplicationContext.MainContext.Elevatable_Commands[command.ToString()]);
        }

        public void SetMenuItemsEnabled(string[] itemNames, bool enabled)
        {
            foreach (string name in itemNames)
                foreach (ToolStripItem item in menuStrip.Items.Find(name, false))
                    item.Enabled = enabled;
        }

        /// <summary>
        /// The tunnel can be closed while it is open and opened while it is closed; the firewall and
        /// sign-in are used while the service talks; it can be stopped while it runs, even in error,
        /// and started otherwise.
        /// </summary>
        public void AppStatusChanged(HIPStatus status)
        {
            bool talking = status == HIPStatus.CanCommunicate || status == HIPStatus.DisableCommunication;
            SetMenuItemsEnabled(TunnelOpenItems, status == HIPStatus.CanCommunicate);
            SetMenuItemsEnabled(TunnelClosedItems, status == HIPStatus.DisableCommunication);
            SetMenuItemsEnabled(TalkingItems, talking);
            SetMenuItemsEnabled(RunningItems, talking || status == HIPStatus.Error);
            SetMenuItemsEnabled(StoppedItems, !talking);
        }
    }
}
