using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SelmeVex
{
    /// <summary>
    /// Impersonation for a network folder that the current account cannot reach. Windows only.
    /// </summary>
    static class MyNetworkUtility
    {
        // The credentials are used for outgoing network connections only.
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Logs on with the first user and password, then with the second, and impersonates the
        /// first that reaches the folder. A user may be written DOMAIN\user. Returns the context to
        /// dispose when done, or null with the reason in nameAndReason.
        /// </summary>
        public static WindowsImpersonationContext getNetworkImpersonationRights(string folder, string user, string password, string user2, string password2, out string nameAndReason)
        {
            nameAndReason = "";
            foreach (string[] credential in new[] { new[] { user, password }, new[] { user2, password2 } })
            {
                string[] domainUser = credential[0].Split('\\');
                string domain = domainUser.Length > 1 ? domainUser[0] : ".";
                string name = domainUser[domainUser.Length - 1];
                IntPtr token;
                if (!LogonUser(name, domain, credential[1], LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                {
                    nameAndReason = credential[0] + ": LogonUser fallito, errore " + Marshal.GetLastWin32Error();
                    continue;
                }
                WindowsImpersonationContext context = WindowsIdentity.Impersonate(token);
                CloseHandle(token);
                if (folder == "" || Directory.Exists(folder))
                {
                    nameAndReason = credential[0];
                    return context;
                }
                context.Undo();
                context.Dispose();
                nameAndReason = credential[0] + ": cartella non raggiungibile " + folder;
            }
            return null;
        }
    }
}
