/*
 * Tracks the service's pending requests, the error text stored for each request kind and the auth
 * providers the server allows, and drives the tray's login prompts from them. A uauth request
 * arriving through AddCurrentServiceRequestIfNeeded is stored, its provider list is parsed and
 * compared with the current one, and AskUserToLoginIfNeeded then runs at once, or through a
 * one-shot timer if a reply was sent less than apply_timeout seconds earlier. SendReply stamps
 * that reply time; HandleServiceRequestReplyConfirmation then removes the request and stores or
 * shows its error. Provisioning errors are held for BALOON_IGNORE_TIME seconds so that a repeated
 * identical message is not shown again. Every access to m_requests and m_errors here takes a lock
 * on that collection, since the timer and task continuations run off the UI thread.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace IxvaBex
{
    /// <summary>Handles the local service status monitoring.</summary>

    [Obfuscation(ApplyToMembers = true, Exclude = true)]
    public class RunningServiceInfo : Notifier
    {

        // Timer used to delay applying a uauth request shortly after a reply was sent
        static System.Threading.Timer uauth_apply_timer = null;
        /// <summary>
        /// Seconds that must pass after a uauth reply (UAuthProvider.lastApplyTime) before the next
        /// uauth request is applied; AddCurrentServiceRequestIfNeeded waits out the remainder with
        /// uauth_apply_timer.
        /// </summary>
        const int apply_timeout = 5;

        /// <summary>
        /// Seconds a provisioning error stays in m_errors; while it is stored, the same message
        /// arriving again is logged instead of being reported again.
        /// </summary>
        public const int BALOON_IGNORE_TIME = 15;
        /// <summary>
        /// Cancels the pending removal of the stored provisioning error; it is replaced whenever a
        /// new message is stored, and cancelled when a success leaves no errors.
        /// </summary>
        private CancellationTokenSource baloonRemovalToken;
        private Task baloonRemovalTask;


        public HIPStatus Status { get{ return m_status; } }
        public string InternalError { get { return m_internalError; } }

        /// <summary>
        /// Swaps in new empty instances rather than clearing the old ones, so code still holding
        /// the old dictionary keeps its contents; no change notification is raised here.
        /// </summary>
        public void ResetProfile()
        {
            m_allowedProviders = new List<KnownAuthProviderType>();
            m_requests = new ObservableDictionary<HIPServiceRequestKind, ServiceRequestItem>();            
        }

        /// <summary>
        /// Provider types in the order the server sent them; the list is replaced as a whole rather
        /// than edited, and it also serves as the lock object.
        /// </summary>
        protected List<KnownAuthProviderType> m_allowedProviders = new List<KnownAuthProviderType>();
        /// <summary>
        /// Shared provider entries taken from the "UAuthProviderList" application resource; it
        /// stays empty if that lookup or cast fails in the constructor.
        /// </summary>
        private readonly List<UAuthProvider> m_builtInKnownAuthProviders = new List<UAuthProvider>();        
        protected Dictionary<HIPServiceRequestKind, object> m_errors = new Dictionary<HIPServiceRequestKind, object>();
        protected ObservableDictionary<HIPServiceRequestKind, ServiceRequestItem> m_requests = new ObservableDictionary<HIPServiceRequestKind, ServiceRequestItem>();
        protected HIPStatus m_status = HIPStatus.None;
        protected string m_internalError = "";

        /// <summary>
        /// Read-only indexer over the parent's m_errors so that bindings can index by request kind;
        /// a kind with no entry yields an empty string instead of throwing.
        /// </summary>
        public class ErrorsDict
        {
            public RunningServiceInfo parent;
            public object this[HIPServiceRequestKind key]
            {
                get
                {
                    lock (parent.m_errors)
                    {
                        if (!parent.m_errors.ContainsKey(key))
                            return "";
                        return parent.m_errors[key];
                    }
                }
            }
        }

        ErrorsDict errorsDict = new ErrorsDict();
        /// <summary>
        /// The parent link must be set before Errors is read. A failed resource load is shown to
        /// the user and does not stop construction.
        /// </summary>
        public RunningServiceInfo()
        {
            errorsDict.parent = this;
            try
            {
                m_builtInKnownAuthProviders = ((UAuthProvider[])App.Current.FindResource("UAuthProviderList")).ToList();
            }
            catch (Exception e)
            {
                TrayApplicationContext.MainContext.ShowErrorMessage(String.Format("Fail to get/convert the {0} list: {1}", "UAuthProviderList", e));
            }
        }

        public ErrorsDict Errors
        {
            get
            {
                return errorsDict;
            }
        }

        internal void SetStatus(HIPStatus status)
        {
            m_status = status;
        }

        /// <summary>
        /// Besides storing the text, this forces the status to Error, logs the message and asks the
        /// tray GUI to refresh its status display.
        /// </summary>
        internal void SetInternalError(string errorMessage)
        {
            m_internalError = errorMessage;
            SetStatus(HIPStatus.Error);
            TORVOTIADebug.WriteLine(LogLevelEnum.error, errorMessage);
            TrayGlobalGUI.instance.UpdateHIPStatus(true);
        }


        /// <summary>
        /// A new collection is built on every read, but its items are the shared built-in entries,
        /// so the IsDefault changes below are seen by every other holder of those objects.
        /// </summary>
        public ObservableCollection<UAuthProvider> AllowedProviders
        {
            get
            {
                lock (m_allowedProviders)
                {
                    // Filter the known providers by the allowed ones, and sort them based on the order given by the server
                    IEnumerable<UAuthProvider> res = new List<UAuthProvider>(m_builtInKnownAuthProviders);

                    // Both strings are captured before filtering, only for the log line at the
                    // end.
                    string allowedProvList = String.Join(",", m_allowedProviders);
                    string knownProvList = String.Join(",", res);

                    // The result follows the allowed list's order, the server's, not the resource
                    // order. Providers the server allows but the resource lacks are dropped.
                    res = res.Where(item => m_allowedProviders.Contains(item.Type))
                            .OrderBy(item => m_allowedProviders.IndexOf(item.Type));

                    // Example: allowed = [openid_connect, userpass] and built-in = [userpass,
                    // openid_connect] give [openid_connect, userpass], with openid_connect flagged
                    // as the default.
                    var rc = new ObservableCollection<UAuthProvider>(res);

                    // Mark as default the first in the list: known and allowed by the server and sent in the correct order given by it
                    foreach (var provider in m_builtInKnownAuthProviders)
                        provider.IsDefault = false;
                    // If the server allows none of the built-in providers, the result is empty and
                    // no entry is left flagged as default.
                    if(rc.Count() > 0)
                    {
                       // Only the first provider in the sorted result is flagged default; the
                       // others were cleared above.
                       rc.First().IsDefault = true;
                    }

                    //Update the logfile
                    string returnProvList = String.Join(",", rc);
                    TORVOTIADebug.Debug("Getting the AllowedProviders: known=" + knownProvList + 
                        " - allowed=" + allowedProvList + 
                        " - result=" + returnProvList);                    

                    return rc;

                }
            }
        }

        internal bool HasRequest(HIPServiceRequestKind request)
        {
            lock (m_requests)
            {
                return m_requests.ContainsKey(request);
            }
        }

        internal void AddCurrentServiceRequestIfNeeded(ServiceRequestItem request)
        {
            TORVOTIADebug.Info($"UAUTH Adding providers {request}");
            lock (m_requests)
            {
                // The request is stored only while no uauth request is present. An existing uauth
                // request is kept, but its providers are still taken from the new request below.
                if (!m_requests.ContainsKey(HIPServiceRequestKind.uauth))
                {
                    m_requests.Add(request.kind, request);
                }
            }

            // Stays empty when the providers entry cannot be read.
            List<KnownAuthProviderType> newAllowedProviders = new List<KnownAuthProviderType>();
            Utils.NoTryInDebugger(() =>
            {
                // The "providers" entry is a JSON array of provider types; Distinct keeps the
                // first occurrence in order, so ["userpass","openid_connect","userpass"] becomes
                // userpass, openid_connect.
                newAllowedProviders = JsonConvert.DeserializeObject<List<KnownAuthProviderType>>(request.additionalData["providers"]).Distinct().ToList();
                foreach (var providerType in newAllowedProviders)
                {
                    // Extra data for each provider is looked up under the provider's name. Empty
                    // values are skipped, and others are trimmed and stored in the shared
                    // UAuthProvider.providersInfo.
                    var key = providerType.ToString();
                    if (request.additionalData.ContainsKey(key))
                    {
                        var val = request.additionalData[key];
                        if(val.Length > 0)
                            UAuthProvider.providersInfo[providerType] = val.Trim();
                    }
                }
            },
            $"AddCurrentServiceRequestIfNeeded({request})");


            // SequenceEqual compares order as well as content, so a server reordering the same
            // providers also raises the change and moves the default.
            bool changed = false;
            if (m_allowedProviders == null)
            {
                m_allowedProviders = newAllowedProviders;
                changed = true;
            }
            else
                lock (m_allowedProviders)
                {
                    if (!newAllowedProviders.SequenceEqual(m_allowedProviders))
                    {
                        m_allowedProviders = newAllowedProviders;
                        changed = true;
                    }
                }

            string allowedProviders = String.Join(",", m_allowedProviders);
            TORVOTIADebug.Info($"AllowedProviders changed={changed}: {allowedProviders}");

            if (changed)
            {
                OnPropertyChanged("AllowedProviders");
            }

            // Despite its name, this is the number of seconds since the last uauth reply. Example:
            // a reply 2 s ago gives a timer due in 3 s. If a timer is already pending, or 5 s or
            // more have passed, the prompt runs immediately.
            var timeToWait = (DateTime.Now - UAuthProvider.lastApplyTime).TotalSeconds;
            if (timeToWait < apply_timeout && uauth_apply_timer == null)
            {
                // A zero period makes the timer fire once. Its callback runs on a thread-pool
                // thread, which is why AskUserToLoginIfNeeded moves its UI work onto the
                // dispatcher.
                uauth_apply_timer = new System.Threading.Timer(
                    (state) =>
                    {
                        TORVOTIADebug.Debug("UAUTH uauth_apply_timer fired!");
                        AskUserToLoginIfNeeded(false);
                    },
                    null,
                    TimeSpan.FromSeconds(apply_timeout - timeToWait),
                    TimeSpan.Zero);
                TORVOTIADebug.Debug("UAUTH Making uauth_apply_timer");
            }
            else
            {
                AskUserToLoginIfNeeded(false);
            }
        }

        /// <summary>
        /// With no stored uauth request, forceShow only asks the service for the uauth status over
        /// the pipe; a send failure is shown to the user and logged.
        /// </summary>
        internal void AskUserToLoginIfNeeded(bool forceShow)
        {            
            TORVOTIADebug.Info($"UAUTH AskUserToLoginIfNeeded({forceShow})");
            ServiceRequestItem srvReq = null;
            lock (m_requests)
            {
                if (m_requests.ContainsKey(HIPServiceRequestKind.uauth))
                {
                    srvReq = m_requests[HIPServiceRequestKind.uauth];
                }
            }

            if (srvReq == null)
            {
                TORVOTIADebug.Info($"UAUTH AskUserToLoginIfNeeded({forceShow}) - No current uauth request");
                if (forceShow)
                {
                    try
                    {
                        TrayApplicationContext.MainContext.PipeClient.Send(PipeClient.PIPE_CMD_UAUTH_GET_STATUS, null);
                    }
                    catch(Exception e)
                    {
                        TrayApplicationContext.MainContext.ShowErrorMessage(e);
                        e.LogBacktrace();
                    }

                }
                return;
            }

            // Clearing the static reference lets a later request that arrives within the apply gap
            // create a new timer.
            uauth_apply_timer = null;

            KnownAuthProviderType selectedProvider = KnownAuthProviderType.unknown;

            lock (m_allowedProviders)
            {
                // With exactly one allowed provider it is chosen directly; otherwise the selection
                // stays unknown, which leads to the selector window below.
                if (m_allowedProviders.Count == 1)
                {
                    selectedProvider = m_allowedProviders.First();
                }
                else if (!m_allowedProviders.Contains(selectedProvider))
                {
                    //The selected one cannot be used, so return unknown to generate a new selection
                    selectedProvider = KnownAuthProviderType.unknown;
                }
            }

            TORVOTIADebug.Info($"UAUTH AskUserToLoginIfNeeded({forceShow}), selected provider = {selectedProvider}");

            // Invoke is synchronous, so the calling thread (possibly the timer thread) waits until
            // the window work has finished.
            TrayGlobalGUI.instance.dispatcher.Invoke(() =>
            {
                // userpass runs its provider directly with the selector hidden, and forceShow
                // brings the "Windows Security" window to the front. Any other choice shows or
                // flashes the selector; for openid_connect, the credentials window is closed first
                // and any failure in doing so is ignored.
                if (selectedProvider == KnownAuthProviderType.userpass)
                {
                    AuthSelectorWindow.instance.Hide();
                    UAuthProvider.RunSelectedAuthProvider(selectedProvider);
                    if (forceShow)
                    {
                        RawWindowHelper.FindWindowAndBringToTop("Windows Security");
                    }
                }
                else
                {
                    if (selectedProvider == KnownAuthProviderType.openid_connect)
                    {
                        //Close the Windows Credentials window
                        try
                        {
                            UAuthProvider.TryToCloseWincredWindow();
                        }
                        catch
                        {
                        }
                    }
                    AuthSelectorWindow.instance.ShowOrFlash(forceShow);
                }
            });
        }

        /// <summary>
        /// Removes both the request and its stored error, so a later read of Errors for this kind
        /// returns an empty string. A uauth removal also closes the login window.
        /// </summary>
        internal void RemoveCurrentServiceRequest(HIPServiceRequestKind reqType)
        {
            TORVOTIADebug.Info($"UAUTH Remove providers {reqType}");
            lock (m_requests)
            {
                m_requests.Remove(reqType);
            }
            lock (m_errors)
            {
                m_errors.Remove(reqType);
            }
            if (reqType == HIPServiceRequestKind.uauth)
            {
                UAuthProvider.CloseUAuthWindowIfNeeded();
            }
            // A null property name is passed rather than a single name, since both the requests
            // and the errors have changed.
            OnPropertyChanged(null);
            TrayGlobalGUI.instance.UpdateHIPStatus(null);
        }



        /// <summary>
        /// For uauth, the reply time is stamped before sending; AddCurrentServiceRequestIfNeeded
        /// uses it to delay applying the next request.
        /// </summary>
        internal void SendReply(HIPServiceRequestKind req, object p)
        {
            OnPropertyChanged(null);

            if (req == HIPServiceRequestKind.uauth)
            {                
                UAuthProvider.lastApplyTime = DateTime.Now;
            }

            // The cast to dynamic makes the Reply overload be chosen by the runtime type of p.
            HIPServiceRequestMessage.Reply(req, (dynamic)p);

            TrayGlobalGUI.instance.UpdateHIPStatus(null);
        }



        internal void HandleServiceRequestReplyConfirmation(HIPServiceRequestKind rq, HIPErrorMessage msg, int session_timeout)
        {
            // PendingAccept is not a final answer, so the request and its error are left
            // untouched.
            if (msg.error_code == GUIErrorCode.PendingAccept)
            {                
                return;
            }

            // Every final reply removes the request, and this clears its stored error before the
            // checks below, so the error is read first.
            object lastError;
            lock (m_errors)
                m_errors.TryGetValue(rq, out lastError);
            RemoveCurrentServiceRequest(rq);            

            // A success also cancels the pending provisioning removal once no errors remain, and
            // is reported synchronously on the UI thread.
            if (msg.error_code == GUIErrorCode.OperationSuccess)
            {
                lock (m_errors)
                {
                    if (m_errors.ContainsKey(rq))
                    {
                        m_errors.Remove(rq);
                    }

                    if (m_errors.Count == 0 && baloonRemovalToken != null)
                    {
                        baloonRemovalToken.Cancel();
                        baloonRemovalToken = null;
                    }
                }
                TrayGlobalGUI.instance.dispatcher.Invoke(() =>
                {
                    TrayGlobalGUI.instance.ReportServiceDispatchedError(rq, msg);
                });
            }

            // Only these two provisioning codes are compared with the text stored before removal.
            // Example: the same text again within 15 s is not reported and is put back; once the
            // timed removal has run, the same text is reported again.
            if (rq == HIPServiceRequestKind.provisioning)
            {
                if (msg.error_code == GUIErrorCode.ProvisioningErrorNoConfig || msg.error_code == GUIErrorCode.ProvisioningErrorMisc)
                {
                    lock (m_errors)
                    {
                        if ((string)lastError != msg.error_message)
                        {
                            TrayGlobalGUI.instance.dispatcher.InvokeAsync(() =>
                            {
                                TrayGlobalGUI.instance.ReportServiceDispatchedError(rq, msg);
                            });

                            if (baloonRemovalToken != null)
                            {
                                baloonRemovalToken.Cancel();
                                baloonRemovalToken = null;
                            }

                            m_errors[rq] = msg.error_message;
                            // The continuation checks the token source it was created with, not
                            // the field, which a later error may already have replaced.
                            var removal = baloonRemovalToken = new CancellationTokenSource();
                            // A replaced or cancelled removal leaves the entry alone, so a newer
                            // error is kept for its own full time.
                            baloonRemovalTask = Task.Delay(TimeSpan.FromSeconds(RunningServiceInfo.BALOON_IGNORE_TIME), baloonRemovalToken.Token).ContinueWith(t =>
                            {
                                lock (m_errors)
                                {
                                    if (!removal.IsCancellationRequested && m_errors.ContainsKey(rq))
                                    {
                                        m_errors.Remove(rq);
                                    }
                                }
                            });
                        }
                        else
                        {
                            // Kept until its removal is due.
                            m_errors[rq] = lastError;
                            TORVOTIADebug.WriteLine(LogLevelEnum.debug, "Skipped ShowBalloonTip");
                        }
                    }
                }
            }
            else if (rq == HIPServiceRequestKind.uauth || rq == HIPServiceRequestKind.driver)
            {
                // A failed uauth or driver reply always stores its message; only a non-empty one
                // is reported and forces the login selector window to be shown.
                if (msg.error_code != GUIErrorCode.OperationSuccess)
                {
                    lock (m_errors)
                    {
                        m_errors[rq] = msg.error_message;
                    }

                    //The messages is not empty, and only errors from UAUTH or driver is shown
                    if (msg.error_message.Length > 0)
                    {
                        TrayGlobalGUI.instance.dispatcher.InvokeAsync(() =>
                        {
                            TrayGlobalGUI.instance.ReportServiceDispatchedError(rq, msg);
                        });

                        //Show the login dialog to present the error (Cookies failed, connection problems, etc)
                        TrayGlobalGUI.instance.dispatcher.Invoke(() =>
                        {
                            AuthSelectorWindow.instance.ShowOrFlash(true);
                        });
                    }
                }
            }

            // Raised at the end so that bindings re-read the indexer after all the changes above.
            OnPropertyChanged("Errors");
        }

        /// <summary>
        /// Clears requests and errors without raising a change and without cancelling a pending
        /// provisioning removal.
        /// </summary>
        internal void OnConnecting()
        {
            lock (m_requests)
            {
                m_requests.Clear();
            }
            lock (m_errors)
            {
                m_errors.Clear();
            }
        }

        /// <summary>
        /// Summary text with the status and the allowed providers in the server's order.
        /// </summary>
        public override string ToString()
        {
            string alsStr = String.Join(",", m_allowedProviders);
            return $"Status={m_status} Providers={alsStr}";
        }
    }
}
