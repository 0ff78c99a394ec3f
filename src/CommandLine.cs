using System;
using System.Linq;

namespace SelmeVex
{
    /// <summary>
    /// The program's own arguments: /s shows the window, bare /Name sets a flag and /Name:value
    /// gives a value (split at the first ':', so Windows paths keep theirs).
    /// </summary>
    static class CommandLine
    {
        public class CommandLineParameters
        {
            public string Command = "";
            public string GID = "";
            public string Remote = "";
            public string Server = "";
            public string ServerNatPortTCP = "";
            public string ServerNatPortUDP = "";
            public int Port;
            public string UserId = "";
            public string Filelist = "";
            public string Configfilename = "";
            public string Logfolder = "";
            public string Statfilename = "";
            public string Logfilename = "";
            public string IMPUsername = "";
            public string IMPPassword = "";
            public string IMPFolder = "";
            public bool Caller;
            public bool Show;
            public bool ShowMessages;
            public bool Logging;
        }

        public static CommandLineParameters Parameters = new CommandLineParameters();

        /// <summary>
        /// Without args it reads the program's command line. Returns false when Command or GID is
        /// missing, GID is not a GUID or Port is not a number.
        /// </summary>
        public static bool CheckParameters(string[] args = null)
        {
            var p = new CommandLineParameters();
            bool portOK = true;
            foreach (string arg in args ?? Environment.GetCommandLineArgs().Skip(1).ToArray())
            {
                if (!arg.StartsWith("/")) continue;
                int sep = arg.IndexOf(':');
                string name = (sep < 0 ? arg.Substring(1) : arg.Substring(1, sep - 1)).ToLowerInvariant();
                string value = sep < 0 ? "" : arg.Substring(sep + 1);
                switch (name)
                {
                    case "s": p.Show = true; break;
                    case "caller": p.Caller = true; break;
                    case "showmessages": p.ShowMessages = true; break;
                    case "logging": p.Logging = true; break;
                    case "command": p.Command = value; break;
                    case "gid": p.GID = value; break;
                    case "remote": p.Remote = value; break;
                    case "server": p.Server = value; break;
                    case "servernatporttcp": p.ServerNatPortTCP = value; break;
                    case "servernatportudp": p.ServerNatPortUDP = value; break;
                    case "port": portOK = int.TryParse(value, out p.Port); break;
                    case "userid": p.UserId = value; break;
                    case "filelist": p.Filelist = value; break;
                    case "configfilename": p.Configfilename = value; break;
                    case "logfolder": p.Logfolder = value; break;
                    case "statfilename": p.Statfilename = value; break;
                    case "logfilename": p.Logfilename = value; break;
                    case "impusername": p.IMPUsername = value; break;
                    case "imppassword": p.IMPPassword = value; break;
                    case "impfolder": p.IMPFolder = value; break;
                }
            }
            Parameters = p;
            Guid gid;
            return portOK && p.Command != "" && Guid.TryParse(p.GID, out gid);
        }

        /// <summary>
        /// Only SEND and RECEIVE are commands of this program.
        /// </summary>
        public static bool checkCMD(string cmd)
        {
            return cmd == "SEND" || cmd == "RECEIVE";
        }
    }
}
