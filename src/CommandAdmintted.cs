namespace SelmeVex
{
    /// <summary>
    /// 10-character commands sent to the coordination server over TCP.
    /// </summary>
    static class CommandAdmintted
    {
        public const string LOGIN = "LOGINSERVE";
        public const string LOGOK = "LOGINOKSER";
        public const string LOGOUT = "LOGOUTSERV";
        public const string RECONNPEER = "RECONNPEER";
    }
}
