/*
 * Describes a user-authentication provider for display and drives the reply to the service's uauth
 * request. RunSelectedAuthProvider either starts WincredTask, or sends an OpenID Connect reply
 * directly. WincredTask prompts for a username and password on a thread-pool task, then sends the
 * reply or withdraws the request. A static cancellation source marks a prompt in progress: it
 * blocks a second prompt and lets TryToCloseWincredWindow or CloseUAuthWindowIfNeeded cancel the
 * open one. If a uauth request is still pending after a prompt, a one-shot timer removes it after
 * 210 seconds.
 */
using Newtonsoft.Json;
using PennedObjectLib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxvaBex
{
    public class UAuthProvider
    {

        /// <summary>
        /// Seconds a uauth request may stay pending after a prompt before the timer removes it; 210
        /// s is 3.5 minutes.
        /// </summary>
        const int backup_creds_timeout = 210;
        /// <summary>
        /// Per-type text substituted into Description. Types without a non-empty entry fall back to
        /// ProviderName.
        /// </summary>
        internal static Dictionary<KnownAuthProviderType, string> providersInfo { get; } = new Dictionary<KnownAuthProviderType, string>();


        public KnownAuthProviderType Type { get; set; }

        public String Picture { get; set; }
        public String ProviderName { get; set; }

        public string DisplayDescription
        {
            get
            {
                String descSource = "";

                if (providersInfo.ContainsKey(Type))
                    descSource = providersInfo[Type];

                // With Description "Sign in with {0}", no entry for Type and ProviderName "Corp",
                // the result is "Sign in with Corp".
                String desc = string.IsNullOrEmpty(descSource)? ProviderName : descSource;
                return string.Format(this.Description, desc);
            }
        }

        public override  string ToString()
        {
            return Type.ToString();            
        }

        public String Description { get; set; }
        public bool IsDefault { get; set; }
        static System.Threading.Timer uauth_reply_wait_timer = null;


        /// <summary>
        /// The userpass branch returns at WincredTask's first await, so the selector window is
        /// minimized while the prompt is still open. The openid_connect reply carries empty secret
        /// fields.
        /// </summary>
        public static void RunSelectedAuthProvider(KnownAuthProviderType selectedProvider)
        {
            TORVOTIADebug.Info(String.Format("UAUTH Running selected auth provider {0}", selectedProvider));
            switch (selectedProvider)
            {
                case KnownAuthProviderType.userpass:
                    UAuthProvider.WincredTask();
                    break;
                case KnownAuthProviderType.openid_connect:
                    RunningServiceInfo iface = TrayApplicationContext.MainContext.runningServiceInfo;
                    iface.SendReply(HIPServiceRequestKind.uauth, (KnownAuthProviderType.openid_connect, "", ""));
                    iface.OnPropertyChanged("Self");
                    break;
                case KnownAuthProviderType.unknown:
                    break;
            }
            if (AuthSelectorWindow.instance.Visibility == System.Windows.Visibility.Visible)
            {
                TORVOTIADebug.Info("UAUTH Minimizing auth selection window");
                AuthSelectorWindow.instance.WindowState = System.Windows.WindowState.Minimized;
            }
        }

        /// <summary>
        /// Non-null while a prompt is in progress. It is read and cleared from both the calling
        /// thread and the task thread.
        /// </summary>
        static volatile System.Threading.CancellationTokenSource wincredCancelation;
        internal static System.DateTime lastApplyTime { get; set; } = DateTime.Now;
        static System.Threading.Tasks.Task credHarvestTask;
        /// <summary>
        /// Closes the credential window found by the title "Windows Security" and cancels the
        /// token. Errors from these two steps are swallowed.
        /// </summary>
        internal static void TryToCloseWincredWindow()
        {
            try
            {
                IntPtr wincredHwnd = WinAPIInterface.FindWindowHwnd("Windows Security");
                if (wincredHwnd != IntPtr.Zero)
                    WinAPIInterface.CancelWindow(wincredHwnd);
                if (wincredCancelation != null)
                    wincredCancelation.Cancel();
            } catch
            {

            }
            // Waits at most 3 seconds for the prompt task, without the token just cancelled;
            // exceptions from the wait reach the caller.
            if (credHarvestTask != null && wincredCancelation != null)
                credHarvestTask.Wait(3000);
        }


        /// <summary>
        /// Runs synchronously on the UI thread. It hides the selector and, only while the prompt
        /// task is unfinished, tries to close the credential window, ignoring any exception.
        /// </summary>
        public static void CloseUAuthWindowIfNeeded()
        {
            TrayGlobalGUI.instance.dispatcher.Invoke(new Action(() =>
            {
                AuthSelectorWindow.instance.Hide();
                if (credHarvestTask != null && !credHarvestTask.IsCompleted)
                {
                    try
                    {
                        TryToCloseWincredWindow();
                    }
                    catch (Exception)
                    {
                    }
                }
            }));
        }

        /// <summary>
        /// async void: callers regain control at the await and receive no task to wait on.
        /// </summary>
        public static async void WincredTask()
        {
            TORVOTIADebug.Info("UAUTH User/Password credentials task");

            // A prompt that is already open is flashed instead of opening a second one.
            if (wincredCancelation != null)
            {
                RawWindowHelper.FindWindowAndFlash("Windows Security");
                TORVOTIADebug.Info("UAUTH User/Password credentials task already running, bail this second time");
                return;
            }
            
            RunningServiceInfo serviceIface = TrayApplicationContext.MainContext.runningServiceInfo;
            wincredCancelation = new System.Threading.CancellationTokenSource();
            
            await (credHarvestTask = Task.Run(() =>
            {                
                
                try
                {
                    wincredCancelation.Token.ThrowIfCancellationRequested();
                    // The request is checked before and after the prompt, because it may be
                    // removed while the prompt is open. If it is gone, the task sends nothing.
                    if (!serviceIface.HasRequest(HIPServiceRequestKind.uauth))
                        return;

                    string pem = ProfilesCollection.instance.CurrentProfile.GetPathInProfile("scmp.pem");
                    string username = "", password = "";
                    bool doneOk = false;

                    try
                    {
                        TORVOTIADebug.Info("UAUTH Prompting for user credentials");

                        // An exception from the prompt is logged and treated like a cancelled
                        // prompt.
                        doneOk = InstallableUtils.PromptForCredentials(pem, ref username, ref password);
                        TORVOTIADebug.Info(String.Format("UAUTH Prompting for user credentials returned {0}",doneOk));
                    } catch (Exception ex)
                    {
                        TORVOTIADebug.Error("UAUTH PromptForCredentials threw exception: " + ex.Message);
                    }

                    if (!doneOk || username == null || password == null)
                        username = password = "";
                    
                    if (!serviceIface.HasRequest(HIPServiceRequestKind.uauth))
                        return;

                    if (doneOk)
                    {
                        TORVOTIADebug.Info("UAUTH Sending/user password to HIP service");

                        // The tuple carries the password before the username.
                        serviceIface.SendReply(HIPServiceRequestKind.uauth, (KnownAuthProviderType.userpass, password, username));
                        TORVOTIADebug.Info("UAUTH Sent/user password to HIP service");

                        serviceIface.OnPropertyChanged("Self");
                    }                    
                    else
                    {
                        TORVOTIADebug.Info("UAUTH Cancelling addition of user/password");
                        // A programmatic cancel exits here and leaves the request pending; only a
                        // cancel from the prompt itself removes it.
                        wincredCancelation.Token.ThrowIfCancellationRequested();
                        serviceIface.RemoveCurrentServiceRequest(HIPServiceRequestKind.uauth);
                    }
                }
                catch(OperationCanceledException) {  }
                catch (Exception ex) { ex.LogBacktrace(); }
                // Cleared both here and after the await, so a new prompt can start once this one
                // ends.
                wincredCancelation = null;
            }));
            wincredCancelation = null;

            // Starts, or restarts through Change, a one-shot timer (period zero) that removes the
            // still-pending request after 210 seconds.
            if (serviceIface.HasRequest(HIPServiceRequestKind.uauth))
            {
                if (uauth_reply_wait_timer == null)
                {
                    uauth_reply_wait_timer = new System.Threading.Timer((state) =>
                    {
                        serviceIface.RemoveCurrentServiceRequest(HIPServiceRequestKind.uauth);
                    }, null, TimeSpan.FromSeconds(backup_creds_timeout), TimeSpan.Zero);

                    TORVOTIADebug.Debug("UAUTH Making uauth_reply_wait_timer");
                }
                else
                {
                    uauth_reply_wait_timer.Change(TimeSpan.FromSeconds(backup_creds_timeout), TimeSpan.Zero);
                    TORVOTIADebug.Debug("UAUTH Reinitializing uauth_reply_wait_timer");
                }
            }
        }
    }
}
