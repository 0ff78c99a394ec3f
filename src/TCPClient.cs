/*
 * Connects to a rendezvous server over TCP and logs in, sending its local IP, id, a chosen UDP
 * port and a NAT flag. When that flag is 0 it probes the NAT type over UDP. On a worker thread it
 * then asks the server how to reach a remote peer and builds the UDP peer bus from the reply. The
 * expected call order is ConnectServer, LoginServer, GetPeerBus, then LogoutServer. The connected
 * and logined flags gate the later steps, and _UDP_Port, picked during login, is handed to the
 * peer bus. Replies are fixed-width text with a 10-character command prefix, read through sendSync
 * and receiveSync, which log errors and return false or null instead of throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelmeVex
{
	
    public class TCPServerBus
    {
    	// TCP channel
    	public TcpClient _TCPChannel;

        // Private endpoints
        private IPEndPoint _endpoint_server;
        /// <summary>
        /// Address 0 with port 0 means any local interface and a port chosen by the operating
        /// system.
        /// </summary>
        private IPEndPoint _endpoint_local;

        // Data message
        public byte[] data_msg;

        // Gettters e setters
        public Guid _id { get; }
        public Int32 _Port_Server { get; }
        /// <summary>
        /// Server UDP port used only by the NAT probe in LoginServer.
        /// </summary>
        public Int32 _Port_Server_UDP { get; }
        /// <summary>
        /// Set by LoginServer, either from the command line or by search, and passed by GPB to the
        /// UDPPeerBus it builds, so login must run before GetPeerBus.
        /// </summary>
        public Int32 _UDP_Port { get; set; }
        /// <summary>
        /// First character of CommandLine.Parameters.Command, for example "S" for "SEND"; it is
        /// appended to the LOGIN, RECONNPEER and LOGOUT messages.
        /// </summary>
        public String _Ope { get; }
        public IPAddress _IP_Server { get; }
        public IPAddress _IP_Local { get; }
        public Boolean connected { get; set; }
        public Boolean logined { get; set; }

        //Construttore
        public TCPServerBus(Guid id, String ip_server, Int32 port_server, Int32 port_server_UDP)
        {
        	// Substring(0, 1) throws on an empty command, so a non-empty command is a precondition
        	// of construction.
        	_Ope = CommandLine.Parameters.Command.Substring(0, 1);
            _id = id;
            _Port_Server = port_server;
            _Port_Server_UDP = port_server_UDP;
            // IPAddress.Parse throws FormatException if ip_server is not a literal address; no
            // host name lookup is done.
            _IP_Server = IPAddress.Parse(ip_server);
            _IP_Local = NetworkingExtensions.getLocalIP();
            _endpoint_server = new IPEndPoint(_IP_Server, _Port_Server);
            _endpoint_local = new IPEndPoint(0, 0);
            // Passing a local endpoint to TcpClient binds the socket immediately, before any
            // connect.
            _TCPChannel = new TcpClient(_endpoint_local);
            // The 5000 ms timeouts bound each blocking Send and Receive, so receiveSync gives up
            // after about 5 seconds and returns null.
            _TCPChannel.Client.SendTimeout = 5000;
            _TCPChannel.Client.ReceiveTimeout = 5000;
            _TCPChannel.ReceiveTimeout = 5000;
            _TCPChannel.SendTimeout = 5000;
            connected = false;
            logined = false;
        }

        // Metodo distruttore
        ~TCPServerBus()
        {
            _TCPChannel = null;
        }

        // GetPeer Thread 
        private void GPB(Guid id_RemotePeer)
        {
        	// Runs on the thread started by GetPeerBus. It keeps asking the server for the remote
        	// peer until it gets a reply it can act on, connects through the resulting peer bus,
        	// and reports the outcome to Fmain through Interrompi or a status label.
        	String ope = "";
            String str_IP_Local = "";
            String msg = "";
            String msg_recv= "";
            Byte[] tmp_msg_received= null;
            // Counting starts at 1 and the loop runs while count < 20, so there are at most 19
            // requests.
            Int32 count = 1;
            Boolean retry = false;
            Boolean noP2P = false;
            Boolean serv_turn = false;
            try
            {
	            do 
	            {
		            try
		            {
		                UtilityVarie.log("Tentativo connessione al peer n " + count, "log");
		                str_IP_Local = UtilityVarie.format_send(_IP_Local.ToString(), "IP");
		                // Request layout: RECONNPEER command, padded local IP, own id, remote peer
		                // id, then the one-character operation.
		                msg = CommandAdmintted.RECONNPEER + str_IP_Local + _id.ToString() + id_RemotePeer.ToString() + _Ope;
		                sendSync(msg);
		                // A 200 ms pause before the blocking receive, which can still wait up to
		                // the 5 s receive timeout.
		                System.Threading.Thread.Sleep(200);
		                UtilityVarie.log("SB Try Recive", "log");
		                // Ricevo dal server la porta dal peer
		                tmp_msg_received = receiveSync();
		                if (tmp_msg_received != null) 
		                {
		                	string msgtrim = UtilityVarie.TrimUDPMsg(Encoding.UTF8.GetString(tmp_msg_received));
		                	UtilityVarie.log("SB [" + msgtrim + "] <- " + _TCPChannel.Client.RemoteEndPoint +"("+ _TCPChannel.Client.LocalEndPoint +")","log");
		                    msg_recv = Encoding.UTF8.GetString(tmp_msg_received);
		                    String cmd =  UtilityVarie.get_cmd(msg_recv);
		                    switch (cmd) 
		                    {
		                        // The reply is sliced by fixed offsets: command at 0–9, peer IP at
		                        // 10–24, port at 25–29, peer Guid at 30–65 (36 characters, the
		                        // hyphenated form), a 15-character field at 66–80 and the
		                        // operation at 81. That totals 82 characters, which fits the
		                        // 100-byte receive buffer.
		                        case "DOOPEPEER2":
		                            String tmp_IP_Peer = msg_recv.Substring(10,15).Trim();
		                            String tmp_port = msg_recv.Substring(25,5).Trim();
		                            String tmp_id_RemotePeer = msg_recv.Substring(30, 36).Trim();
		                            String tmp_nl_RemotePeer = msg_recv.Substring(66, 15).Trim();
		                            ope = msg_recv.Substring(81, 1).Trim();
		                            UtilityVarie.log(tmp_IP_Peer + " " + tmp_port + " " + tmp_id_RemotePeer,"log");
		                            Guid tmp_id = new Guid(tmp_id_RemotePeer);
		                            // The peer bus is stored on the shared connector, and the code
		                            // after the loop reads it from there.
		                            GlobalVariables.Fmain._connector._peerBus = new UDPPeerBus(tmp_id, tmp_IP_Peer, tmp_nl_RemotePeer, ope, Convert.ToInt32(tmp_port), _UDP_Port,"");
		                            retry = false;
		                        	break;
		                        // The server refuses a P2P link; noP2P selects the matching error
		                        // message once the loop ends.
		                        case "NOP2PCONNE":
		                            UtilityVarie.log("NO P2P CONNECTION ","log");
		                            noP2P = true;
		                            retry = false;
		                        	break;
		                        // Unknown peer and unchecked-NAT replies are transient: wait 500
		                        // ms and ask again.
		                        case "UNKNOWPEER":
		                            retry = true;
		                            UtilityVarie.log("UNKNOW PEER : RETRY ","log");
		                            System.Threading.Thread.Sleep(500);
		                        	break;
		                        case "NCPORTPEER":
		                            retry = true;
		                            UtilityVarie.log("NO CHECK NAT PEER : RETRY ","log");
		                            System.Threading.Thread.Sleep(500);
		                        	break;
		                        // The error text is everything after the 10-character command; no
		                        // retry and no peer bus is built here.
		                        case "CARISERROR":
		                            string tmp_error = msg_recv.Substring(10).Trim();
		                            UtilityVarie.log("ERROR: "+tmp_error,"log");
		                        	retry = false;
		                        	break;
		                        // Fallback through the server itself. Guid at 10–45 and port at
		                        // 46–50; the bus targets the server IP with type "TURN", local
		                        // port 0 and this client's id. serv_turn later selects OnAir
		                        // instead of ConnectWithPeer.
		                        case "GOTURNSERV":
		                        	UtilityVarie.log("TURN CONNECTION " + _IP_Server.ToString(),"log");
		                            String tmp_id_turnserv = msg_recv.Substring(10,36).Trim();
		                            String tmp_nport_turnserv = msg_recv.Substring(46,5).Trim();
		                            GlobalVariables.Fmain._connector._peerBus = new UDPPeerBus(new Guid(tmp_id_turnserv), _IP_Server.ToString(), "", "TURN", Convert.ToInt32(tmp_nport_turnserv), 0, _id.ToString());
		                            retry = false;
		                            serv_turn = true;
		                            break;
		                        default:
		                        	UtilityVarie.log("BAD REQUEST","log");
		                        	retry = false;
		                            break;
		                    }
		                }else{
		                    // A null reply (timeout or socket error in receiveSync) counts as a
		                    // retry.
		                    retry = true;
		                }
		            }catch (SocketException ex){
		                retry = true;
		                UtilityVarie.log("GPB connessione: socket error "+ex.ToString(),"log");
		            }catch (Exception e){
		                retry = true;
		                UtilityVarie.log("GPB connessione: error "+e.ToString(),"log");
		            }
		            // Each retry first lets Fmain check for a user abort, which can set _abort and
		            // end the loop.
		            if (retry) {
		            	GlobalVariables.Fmain.Cotroll_abort_transfer();
		                count += 1;
		            }
	            }while (retry == true && (count < 20 && !GlobalVariables.Fmain._abort));
	            // Success is judged only by whether a peer bus is present on the connector.
	            if (GlobalVariables.Fmain._connector._peerBus != null) 
	            {
	            	String tipo = GlobalVariables.Fmain._connector._peerBus._tipo;
	            	Boolean ret = false;
	            	if(!serv_turn)
	            		ret = GlobalVariables.Fmain._connector.ConnectWithPeer(tipo);
	                else
	                	ret = GlobalVariables.Fmain._connector.OnAir();
		            if(ret)
		            {
		            	// After the link is up the full command decides the role: SEND starts the
		            	// file preparation, RECEIVE only waits.
		            	switch (CommandLine.Parameters.Command) {
							case "SEND":
								UtilityVarie.log("In invio", "log");
								GlobalVariables.Fmain.UpdateLabelStatus("Inizio invio files..");
								GlobalVariables.Fmain._connector.PrepareReceiveFile();
								break;
							case "RECEIVE":
								GlobalVariables.Fmain.UpdateLabelStatus("In attesa dei files..");
								UtilityVarie.log("In ricezione", "log");
								break;
							default:
								UtilityVarie.log("Comando Sconoscuto : " + CommandLine.Parameters.Command,"log");
								GlobalVariables.Fmain.Interrompi("ER", "Comando Sconoscuto : " + CommandLine.Parameters.Command);
								break;
						}
	            	}else{
	            		// On failure the status code is "AB" when the user aborted, otherwise
	            		// "ER".
	            		if(!GlobalVariables.Fmain._abort)
		            		GlobalVariables.Fmain.Interrompi("ER", "Errore connessione client");
		            	else
		            		GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
	            	}
	            }else {
	            	// Without braces, the first else pairs with the noP2P test and the second with
	            	// the abort test.
	            	if(!GlobalVariables.Fmain._abort)
	            		if(noP2P)
	            			GlobalVariables.Fmain.Interrompi("ER", "NOP2P-Connessione non consentita");
		            	else
	            			GlobalVariables.Fmain.Interrompi("ER", "Connnessione al client non riuscita");
	            	else
	            		GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
	            }
            }catch (SocketException ex){
            	// Errors outside the per-attempt catches, such as from ConnectWithPeer or OnAir,
            	// end the operation with the same ER/AB split.
            	UtilityVarie.log("GPB Socket Error: "+ex.ToString(),"log");
            	if(!GlobalVariables.Fmain._abort)
            		GlobalVariables.Fmain.Interrompi("ER", "Connnessione al client non riuscita");
            	else
            		GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
            }catch (Exception e){
            	UtilityVarie.log("GPB Errore " + e.ToString(), "log");
            	if(!GlobalVariables.Fmain._abort)
            		GlobalVariables.Fmain.Interrompi("ER", "Connnessione al client non riuscita");
            	else
            		GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
            }
        }

        // Inviare dati di stringa al server in modo sincrono (sincrono).
        public Boolean sendSync(String str_msg)
        {
            try
            {
                // This local shadows the data_msg field, so the field is not written here.
                Byte[] data_msg = Encoding.UTF8.GetBytes(str_msg);
                // The payload is passed through control_packed_size before sending, and the result
                // is what goes on the wire.
                data_msg = UtilityVarie.control_packed_size(data_msg);
                UtilityVarie.log("SB try sendSync -> "+_TCPChannel.Client.RemoteEndPoint +"("+ _TCPChannel.Client.LocalEndPoint +")","log");
                // A true return only means Socket.Send finished without throwing within the 5 s
                // send timeout; no reply is awaited. Callers in this class ignore the result.
                _TCPChannel.Client.Send(data_msg);
                return true;
            }catch (SocketException ex) {
                UtilityVarie.log("SB sendSync socket Error: " + ex.ToString(), "log");
                return false;
            }catch (Exception e) {
                UtilityVarie.log("SB sendSync Error: " + e.ToString(), "log");
                return false;
            }
        }

        // Ricevere dati in modo sincrono del processo server (risposta a un comportamento specificato).
        public Byte[] receiveSync() 
        {
            // A single Receive fills at most 100 bytes, and the byte count is not kept. Unfilled
            // bytes stay zero, so callers trim decoded strings, and longer replies are cut at 100
            // bytes.
            Byte[] data_msg = new Byte[100];
            try
            {
                _TCPChannel.Client.Receive(data_msg);
            	UtilityVarie.log("SB receiveSync <- "+_TCPChannel.Client.RemoteEndPoint +"("+ _TCPChannel.Client.LocalEndPoint +")","log");
            }catch (SocketException ex) {
                UtilityVarie.log("SB receiveSync socket Error: "+ex.ToString(),"log");
                // Any failure, including a receive timeout, is reported as null rather than
                // thrown.
                data_msg = null;
            }catch (Exception e) {
                UtilityVarie.log("SB receiveSync Error: "+e.ToString(),"log");
                data_msg = null;
            }
            return data_msg;
        }

        public void GetPeerBus(Guid id_RemotePeer)
        {
        	// Returns at once; GPB runs on a new thread and reports every outcome through Fmain.
        	GlobalVariables.Fmain.UpdateLabelStatus("Connessione al client in corso..");
        	UtilityVarie.log("Connessione al peer " + id_RemotePeer, "log");
		    // A new Thread is a foreground thread by default, so it can keep the process alive
		    // until GPB ends.
		    Thread GPB_thread = new Thread(() => GPB(id_RemotePeer));
		   	GPB_thread.Start();
        }

        // Metodo per connettersi al server
        public Boolean ConnectServer() 
        {
        	GlobalVariables.Fmain.UpdateLabelStatus("Connessione server in corso.. ");
            // When already connected this returns true without touching the socket.
            if (!connected) 
            {
                try 
                {
                    // With count starting at 1 and the loop running while count < 5, there are at
                    // most four attempts.
                    Int32 count = 1;
                    do 
                    {   
                    	object m_lock = new object();
                    	UtilityVarie.log("Connnect to server attempt "+count,"log");
                        // EndConnect runs in the callback, so connect errors there are only
                        // logged; success is judged afterwards from _TCPChannel.Connected.
                        IAsyncResult result = _TCPChannel.BeginConnect(
		                _endpoint_server.Address, _endpoint_server.Port,
		                (asyncResult) =>
		                {
		                    Console.WriteLine("connect completed");
		                    try
		                    {
		                        // EndConnect completes the pending connect; the three catches
		                        // cover a socket that failed or was closed first.
		                        _TCPChannel.EndConnect(asyncResult);
		                        UtilityVarie.log("Connected to server","log");
		                    }
		                    catch (SocketException e)
		                    {
		                    	UtilityVarie.log("Connect Server - Closed before connected Error : SocketException - "+e.Message,"log");
		                    }
		                    catch (NullReferenceException e)
		                    {
		                    	UtilityVarie.log("Connect Server - Closed before connected Error : NullReferenceException - "+e.Message,"log");
		                    }
                             catch (ObjectDisposedException e)
		                    {
		                    	UtilityVarie.log("Connect Server - Closed before connected Error : ObjectDisposedException - "+e.Message,"log");
		                    }
                            lock (m_lock)
                            {
                                Monitor.Pulse(m_lock);
                            }
		                }, null);
 						// connected is true only if the connect has completed with a link. One
 						// still pending after 2 seconds is waited for below; the callback ends it.
 						connected = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2.0)) && _TCPChannel.Connected;
 						count += 1;
		                if (!connected)
		                {
		                    connected = result.AsyncWaitHandle.WaitOne() && _TCPChannel.Connected;
		                    // After a failed attempt Fmain may register an abort, and a 1 s pause
		                    // separates attempts.
		                    GlobalVariables.Fmain.Cotroll_abort_transfer();
		                    Thread.Sleep(1000);
		                }
                    } while(!connected && (count < 5 && !GlobalVariables.Fmain._abort));
                }
                catch (SocketException ex){
                    UtilityVarie.log("Connect Server Socket Error:"+ex.ToString(),"log");
                }
                catch (Exception e){
                    UtilityVarie.log("Connect Server Error:"+e.ToString(),"log");
                }
            }
            return connected;
        }

        /*
         * Login server method
         * */
        public IPAddress LoginServer() 
        {
        	// Returns the public address the server reports on LOGOK, or null if not connected or
        	// the login never succeeded.
        	IPAddress ip_pubblico = null;
            if (connected) 
            {
            	byte[] rcv = null;
                String msg = "";
                String tmp_public_ip = "";
                String str_IP_Local = UtilityVarie.format_send(_IP_Local.ToString(), "IP");
                Int32 check_nat = 0;
                // TryParse leaves 0 when the NatType setting is missing or not a number, and 0
                // triggers the NAT probe below.
                Int32.TryParse(GlobalVariables.Fmain.readconfig("P2P","NatType"), out check_nat);
                
            	// A non-zero command-line port is used as is; otherwise a port is searched near a
            	// value derived from the local IP.
            	if(CommandLine.Parameters.Port != 0)
               		_UDP_Port = CommandLine.Parameters.Port;
            	else{
	                string[] tmp_ip_arr = _IP_Local.ToString().Split('.');
	                Int32 port_range = 27000 + Convert.ToInt32(tmp_ip_arr[3]);
	                Random r = new Random();
	                int rInt = r.Next(-101, 101);
	                port_range += rInt;
	                _UDP_Port = NetworkingExtensions.getAvailableUDPPort("",port_range);
                }
                // LOGIN layout: command, padded local IP, id, padded UDP port, padded user id,
                // operation character, then the NAT flag as decimal digits.
                msg = CommandAdmintted.LOGIN
                    + str_IP_Local
                    + _id
                    + UtilityVarie.format_send(_UDP_Port.ToString(), "PORT")
                    + UtilityVarie.format_send(CommandLine.Parameters.UserId, "ID") 
                    + _Ope
                    + check_nat;	//flag per check nat
               	// count rises once per reply or missing reply, and the loop runs while count < 5,
               	// giving up to five login tries.
               	Int32 count = 0;
                do {
                    try {
                        sendSync(msg);
                        UtilityVarie.log("SB ["+ msg +"] -> "+_endpoint_server +"("+ _TCPChannel.Client.LocalEndPoint +")","log");
                        rcv = receiveSync();
                        if (rcv != null) {
                        	UtilityVarie.log("SB [" + UtilityVarie.TrimUDPMsg(Encoding.UTF8.GetString(rcv)) + "] <- "+_endpoint_server.ToString(),"log");
                            // Reply layout: a 10-character command, then the public IP in the next
                            // 15 characters, padded and trimmed.
                            String cmd = Encoding.UTF8.GetString(rcv).Substring(0, 10);
                            tmp_public_ip = Encoding.UTF8.GetString(rcv).Substring(10, 15).Trim();
                            if (cmd == CommandAdmintted.LOGOK) {
                            	UtilityVarie.log("SB Logined <-> "+_endpoint_server +"("+ _TCPChannel.Client.LocalEndPoint +")","log");
                                logined = true;
                                ip_pubblico = IPAddress.Parse(tmp_public_ip);
                            }
                            count += 1;
                            // continue jumps to the while condition, so a failed login is retried
                            // after 500 ms.
                            if (!logined) {
                                Thread.Sleep(500);
                                continue;
                            }
                            // The NAT probe runs only once, right after a successful login, and
                            // only when the stored flag was 0.
                            if (check_nat == 0) {
                                UtilityVarie.log("SB checkport ", "log");
                                // The probe port is searched from _UDP_Port + 10 and bound on the
                                // connector's private IP, keeping it apart from the peer port.
                                Int32 _check_nat_port = NetworkingExtensions.getAvailableUDPPort(CommandLine.Parameters.Command, _UDP_Port + 10);
                                IPEndPoint _local_endpoint = new IPEndPoint(GlobalVariables.Fmain._connector._ip_private, _check_nat_port);
                                String msg_check_nat_port = "CHKUDPPORT" + _id + UtilityVarie.format_send(_check_nat_port.ToString(), "PORT");
                                using (UdpClient local_client = new UdpClient()) {
                                    local_client.ExclusiveAddressUse = false;
                                    local_client.Client.SendTimeout = 4000;
                                    local_client.Client.ReceiveTimeout = 4000;
                                    // The socket is bound before sending, so the server sees the
                                    // probe arrive from this exact port.
                                    local_client.Client.Bind(_local_endpoint);
                                    IPEndPoint _remote_endpoint = new IPEndPoint(_IP_Server, _Port_Server_UDP);
                                    byte[] send_msg = Encoding.UTF8.GetBytes(msg_check_nat_port);
                                    local_client.Send(send_msg, send_msg.Length, _remote_endpoint);
                                    try {
                                    	// check_nat is set to 2 before Receive, so a 4 s timeout
                                    	// or error leaves 2, which the catches log as restricted
                                    	// port cone NAT.
                                    	check_nat = 2;
                                        send_msg = local_client.Receive(ref _remote_endpoint);
                                        msg_check_nat_port = Encoding.UTF8.GetString(send_msg);
                                        // A reply with "NO" at offset 10 sets 1 (restricted cone)
                                        // and sends CHKCONENAT from the same socket; any other
                                        // reply sets 3 (symmetric).
                                        if (msg_check_nat_port.Substring(10, 2) == "NO") {
                                        	check_nat = 1;
                                            _remote_endpoint = new IPEndPoint(_IP_Server, _Port_Server_UDP);
                                            msg_check_nat_port = "CHKCONENAT" + _id;
                                            send_msg = Encoding.UTF8.GetBytes(msg_check_nat_port);
                                            try {
                                                local_client.Send(send_msg, send_msg.Length, _remote_endpoint);
                                            }catch (SocketException ex) {
                                                UtilityVarie.log("SB CHKCONENAT Socket error " + ex.Message, "log");
                                            }catch (Exception e) {
                                                UtilityVarie.log("SB CHKCONENAT error " + e.Message, "log");
                                            }
                                            UtilityVarie.log("SB checkport completed:RESTRICTED CONE NAT ", "log");
                                        }else{
                                        	UtilityVarie.log("SB checkport completed:SYMMETRIC", "log");
                                            check_nat = 3;
                                        }
                                    }catch (SocketException ex) {
                                        UtilityVarie.log("SB checkport completed(SOCKET): RESTRICTED PORT CONE NAT :" + ex.Message, "log");
                                    }catch (Exception e) {
                                        UtilityVarie.log("SB checkport completed: RESTRICTED PORT CONE NAT :" + e.Message, "log");
                                    }
                                    local_client.Close();
                                }
                            }
                        }else{
                            count += 1;
                        }
                    }catch (SocketException ex) {
                        UtilityVarie.log("SB Login server socket error : " + ex.ToString(), "log");
                    }catch (Exception e) {
                        UtilityVarie.log("SB Login server error : " + e.ToString(), "log");
                    }
                }while (!logined && (count < 5 && !GlobalVariables.Fmain._abort));
                // The flag is saved whether or not login succeeded, so a probed value other than 0
                // skips the probe on later runs.
                GlobalVariables.Fmain.writeconfig ("NatType",check_nat.ToString());
            }else{
            	UtilityVarie.log("SB not connected to server!", "log");
            }
            return ip_pubblico;
        }

        /*
         * Logout server method
         * */
        public void LogoutServer() 
        {
            // LOGOUT is sent only after a successful login; the socket is closed in any case.
            if (logined) {
                // LOGOUT carries the same IP, id and operation fields as LOGIN; no reply is read.
                String msg = CommandAdmintted.LOGOUT
                    + UtilityVarie.format_send(_IP_Local.ToString(), "IP")
                    + _id 
                    + _Ope;
                sendSync(msg);
                UtilityVarie.log("SB [" + msg +"] -> "+_TCPChannel.Client.RemoteEndPoint+"("+ _TCPChannel.Client.LocalEndPoint +")","log");
            }
            // Closing the TcpClient releases the socket, so this object cannot reconnect
            // afterwards.
            _TCPChannel.Close();
        }
    }

    /// <summary>
    /// Holds only an empty parameterless constructor, with no fields or methods.
    /// </summary>
    class Translate 
    {
        public Translate()
        {
        }	
    }
}
