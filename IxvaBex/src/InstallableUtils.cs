using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PennedObjectLib
{
    /// <summary>
    /// credui: the Windows credential prompt (its window is titled "Windows Security").
    /// </summary>
    static class InstallableUtils
    {
        const int ERROR_SUCCESS = 0;
        const uint CREDUIWIN_GENERIC = 0x1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO pUiInfo, int dwAuthError, ref uint pulAuthPackage,
            IntPtr pvInAuthBuffer, uint ulInAuthBufferSize, out IntPtr ppvOutAuthBuffer, out uint pulOutAuthBufferSize,
            ref bool pfSave, uint dwFlags);

        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        static extern bool CredUnPackAuthenticationBuffer(uint dwFlags, IntPtr pAuthBuffer, uint cbAuthBuffer,
            StringBuilder pszUserName, ref int pcchMaxUserName, StringBuilder pszDomainName, ref int pcchMaxDomainName,
            StringBuilder pszPassword, ref int pcchMaxPassword);

        [DllImport("ole32.dll")]
        static extern void CoTaskMemFree(IntPtr ptr);

        /// <summary>
        /// Asks for a user name and password; true with both when the user confirms. The prompt
        /// names the conductor that asks for them, the subject of the profile's certificate
        /// (scmp.pem), when it can be read.
        /// </summary>
        public static bool PromptForCredentials(string pemPath, ref string username, ref string password)
        {
            string asker = "the conductor";
            try
            {
                asker = new X509Certificate2(pemPath).GetNameInfo(X509NameType.SimpleName, false);
            }
            catch (CryptographicException)
            {
                // No certificate in the profile: the prompt names no conductor.
            }
            var info = new CREDUI_INFO { pszCaptionText = "Sign in", pszMessageText = "Sign in to " + asker };
            info.cbSize = Marshal.SizeOf(info);
            uint authPackage = 0;
            bool save = false;
            if (CredUIPromptForWindowsCredentials(ref info, 0, ref authPackage, IntPtr.Zero, 0, out IntPtr buffer, out uint size,
                ref save, CREDUIWIN_GENERIC) != ERROR_SUCCESS)
                return false;
            try
            {
                var user = new StringBuilder(256);
                var domain = new StringBuilder(256);
                var pass = new StringBuilder(256);
                int userLength = user.Capacity, domainLength = domain.Capacity, passLength = pass.Capacity;
                if (!CredUnPackAuthenticationBuffer(0, buffer, size, user, ref userLength, domain, ref domainLength, pass, ref passLength))
                    return false;
                username = user.ToString();
                password = pass.ToString();
                return true;
            }
            finally
            {
                CoTaskMemFree(buffer);
            }
        }
    }
}
