/*
 * Opens a link received as a message in the default browser. Only absolute http or https addresses
 * are accepted. Launch errors are shown to the user on the GUI dispatcher.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace IxvaBex
{

    [DataContract, Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
    class HIPOIDCURLMessageMessage : IFeedObject
    {
        [DataMember(Name = "url"), Obfuscation(Exclude = true)]
        public string url { get; set; }

        public bool Handle(PipeClient pipe)
        {
            // A null or empty url is rejected with false before any parsing.
            if(string.IsNullOrEmpty(url)) {
                return false;
            }

            Uri parsedUrl;
            // A relative path or any other scheme, such as file or mailto, returns false and
            // nothing is started.
            if(!Uri.TryCreate(url, UriKind.Absolute, out parsedUrl)
                || (parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps)) {
                return false;
            }

            // Invoke waits for the lambda to finish, so true is returned only after the launch was
            // tried, even when it failed.
            TrayGlobalGUI.instance.dispatcher.Invoke(() =>
            {
                try {
                    TORVOTIADebug.Debug("Trying to open browser for link: " + url);
                    System.Diagnostics.Process.Start(url);
                }
                catch (System.ComponentModel.Win32Exception ex) {
                    ex.LogBacktrace();
                    // This one error code is shown as the NoBrowser message; any other Win32 error
                    // shows the exception itself.
                    if(ex.ErrorCode == -2147467259) {
                        TrayApplicationContext.MainContext.ShowErrorMessage("NoBrowser");
                    } else {
                        TrayApplicationContext.MainContext.ShowErrorMessage(ex);
                    }
                }
                catch (Exception ex) {
                    ex.LogBacktrace();
                    TrayApplicationContext.MainContext.ShowErrorMessage(ex);
                }
            });

            return true;
        }
    }
}
