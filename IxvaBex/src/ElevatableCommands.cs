namespace IxvaBex
{
    /// <summary>
    /// Commands that may need administrator rights. Their names are menu item names and also
    /// command-line switches, with which an elevated restart runs the command.
    /// </summary>
    public enum ElevatableCommands
    {
        ConfigureMenuItem,
        OpenTunnelMenuItem,
        CloseTunnelMenuItem,
        StartMenuItem,
        StopMenuItem,
        UAuthLogout,
        Firewall_On,
        Firewall_Off,
        RestartService
    }
}
