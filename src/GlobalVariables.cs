using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace SelmeVex
{
    /// <summary>
    /// State shared by the window, the server bus and the peer bus. Fields, not properties, since
    /// the ports are filled through TryParse's out parameter.
    /// </summary>
    static class GlobalVariables
    {
        public static MainWindow Fmain;
        public static string _Program_Version = "";
        public static string _GUID = "";
        public static string _program_data_path = "";
        public static string _default_log_path = "";

        // Coordination server: no built-in address, /Server gives it.
        public static string _ServerIP = "";
        public static int _ServerNatPortTCP = 27500;
        public static int _ServerNatPortUDP = 27501;

        public static int _MaxPathLength = 260;
        public static int _minimumPackedSize = 100;
        public static int _chunk_lenght;

        public static List<FInfo> _FileList = new List<FInfo>();
        public static long _size_transfer_total;
        public static long _byte_send_prog;
        public static DateTime _ultimoContatto;

        public static WindowsImpersonationContext _objImp;
    }
}
