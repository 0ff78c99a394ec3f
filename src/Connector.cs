using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace SelmeVex
{
    /// <summary>
    /// Joins the parts of a transfer: server login and peer lookup (TCPServerBus), the link to the
    /// peer, directly or through the server's relay (UDPPeerBus), and the start of the file list.
    /// </summary>
    public class Connector
    {
        public Guid _id;
        public IPAddress _ip_private;
        public IPAddress _ip_public;
        public TCPServerBus _serverBusTCP;
        public UDPPeerBus _peerBus;

        public Connector(Guid id)
        {
            _id = id;
            _ip_private = NetworkingExtensions.getLocalIP();
        }

        /// <summary>
        /// Connects and logs in to the server, then asks it for the remote peer on GPB's thread,
        /// which goes on from there.
        /// </summary>
        public void GetAndConnectPeer(string remote)
        {
            _serverBusTCP = new TCPServerBus(_id, GlobalVariables._ServerIP, GlobalVariables._ServerNatPortTCP, GlobalVariables._ServerNatPortUDP);
            string msg = "Connessione al server non riuscita";
            if (_serverBusTCP.ConnectServer())
            {
                _ip_public = _serverBusTCP.LoginServer();
                if (_serverBusTCP.logined)
                {
                    _serverBusTCP.GetPeerBus(new Guid(remote));
                    return;
                }
                msg = "Login al server non riuscito";
            }
            if (!GlobalVariables.Fmain._abort)
                GlobalVariables.Fmain.Interrompi("ER", msg);
            else
                GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
        }

        public Boolean ConnectWithPeer(string tipo)
        {
            UtilityVarie.log("Connessione diretta al peer (" + tipo + ")", "log");
            return Saluta();
        }

        /// <summary>
        /// The relay's peer bus has already logged in to the relay in its constructor.
        /// </summary>
        public Boolean OnAir()
        {
            UtilityVarie.log("Connessione al peer tramite relay del server", "log");
            return Saluta();
        }

        /// <summary>
        /// Sends HELLOFRIEN until the peer answers (or says hello itself), the user aborts or about
        /// 20 s pass; once connected the anti-freeze timer runs.
        /// </summary>
        private Boolean Saluta()
        {
            GlobalVariables.Fmain.UpdateLabelStatus("Collegamento al client..");
            _peerBus.StartReceive();
            for (int i = 0; i < 100 && !_peerBus._connected && !GlobalVariables.Fmain._abort; i++)
            {
                _peerBus.SendSync("HELLOFRIEN", false);
                Thread.Sleep(200);
                GlobalVariables.Fmain.Cotroll_abort_transfer();
            }
            if (_peerBus._connected)
            {
                _peerBus.EnableAntiFreezing();
            }
            return _peerBus._connected;
        }

        /// <summary>
        /// Sender: reads the file list, tests the line and offers the list to the receiver.
        /// </summary>
        public void PrepareReceiveFile()
        {
            GlobalVariables._FileList = UtilityVarie.readFileList(CommandLine.Parameters.Filelist);
            GlobalVariables._size_transfer_total = GlobalVariables._FileList.Sum(f => f._size);
            if (_peerBus.Speedtest())
            {
                SendListFiles();
            }
        }

        /// <summary>
        /// STREQULIST + number of files (PROGRFILES) + total bytes (FILESIZE).
        /// </summary>
        public void SendListFiles()
        {
            _peerBus._Inizio_Invio_lista = DateTime.Now;
            _peerBus._list_sended = true;
            UtilityVarie.log("Invio lista files (" + GlobalVariables._FileList.Count + ")", "log");
            _peerBus.SendSync("STREQULIST" + UtilityVarie.format_send(GlobalVariables._FileList.Count.ToString(), "PROGRFILES") + UtilityVarie.format_send(GlobalVariables._size_transfer_total.ToString(), "FILESIZE"));
        }
    }
}
