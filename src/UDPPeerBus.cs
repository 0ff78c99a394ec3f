/*
 * Transfers files between two peers over one UDP socket, using request and reply messages that
 * start with a 10-character command and carry fixed-width fields. The constructor binds the socket
 * and picks the peer endpoint, and for TURN peers it first logs in to a relay. StartReceive arms
 * an asynchronous receive whose callback handles one datagram and then re-arms itself until
 * StopReceive is called. The sending side answers SENDMEFILE and SENDMECHUN requests. The
 * receiving side, on STREQULIST, pulls every file chunk by chunk with blocking ReceiveSync calls
 * inside that same callback and checks each file's checksum. A speed test and a one-second
 * inactivity timer shrink the shared chunk length or abort the session.
 */
using SelmeVex_Lib = SelmeVex;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;

namespace SelmeVex
{
	/// <summary>
	/// One instance serves one peer. Transfer progress and the open file handles live in
	/// GlobalVariables and GlobalVariables.Fmain._FInfo, which the receive callback and the
	/// speed-test thread both read and write.
	/// </summary>
	public class UDPPeerBus
	{
		// GLOBALS
		private UdpClient _UdpChannel;
		/// <summary>
		/// Target of every send. Receive and EndReceive take it by ref, so after each datagram it
		/// holds the address of whoever sent it, and replies go back there.
		/// </summary>
		public IPEndPoint _endpoint_peer;
		/// <summary>
		/// This host's private address with the requested port. A port of 0 lets the system choose
		/// one when the socket is bound.
		/// </summary>
		private IPEndPoint _endpoint_local;
		/// <summary>
		/// When true, MyReceiveCallback arms no further receive and the chunk loop ends.
		/// StartReceive clears it.
		/// </summary>
		private Boolean _stop;
		/// <summary>
		/// Receive attempts for the chunk being requested. It is reset on STREQULIST and after
		/// every reply that arrives.
		/// </summary>
		public int _errReceiveSync;
		/// <summary>
		/// Count of sync and async receive calls, used only to number log lines.
		/// </summary>
		private int messaggi_ricevuti;
		/// <summary>
		/// Inactivity timer. It ticks once a second while enabled, and every Contatto call restarts
		/// it.
		/// </summary>
		private System.Timers.Timer ControlFreeze;

        // PROPERTY

        public Guid _id { get; set; }
		/// <summary>
		/// Peer id, sent with this side's _id in the relay login and in the relay prefix.
		/// </summary>
		public Guid _id_peer { get; set; }
		public int _port_bus { get; set; }
		public int _port_local { get; }
		public Boolean _connected { get; set; }
		public Boolean _Symmetric { get; set; }
		/// <summary>
		/// Next chunk number the receive loop will request, updated after each accepted reply.
		/// </summary>
		public int _num_prog_chunk { get; set; }
		public Boolean _resuming { get; set; }
		/// <summary>
		/// Set by the callback when OKSPEEDTES or SPEEDTEST1 arrives, and polled by Speedtest on
		/// its own thread. It also serves as Speedtest's result.
		/// </summary>
		public Boolean _speedTest { get; set; }
		/// <summary>
		/// True when the peer shares this host's public address and is reached on its private
		/// address. It picks the config keys the speed test writes.
		/// </summary>
		public Boolean _LAN { get; }
		public Boolean _Turn { get; }
		public IPAddress _IP_Peer { get; }
		public IPAddress _IP_Local_Peer { get; }
		public string _tipo { get; }
		/// <summary>
		/// True from STREQULIST until the first data chunk is written. While true, a lost chunk
		/// restarts the speed test at once instead of retrying.
		/// </summary>
		public Boolean _firstPacket { get; set; }
		/// <summary>
		/// Payload bytes of the current file counted toward the overall progress bar.
		/// </summary>
		public long _byte_send_file { get; set; }
		/// <summary>
		/// Start of the whole list, the time base for the overall progress bar.
		/// </summary>
		public DateTime _Inizio_Invio_lista { get; set; }
		private DateTime _Inizio_Invio_file { get; set; }
		/// <summary>
		/// Set when the peer's first SENDMEFILE arrives. The inactivity timer re-sends the file
		/// list while this is still false.
		/// </summary>
		private Boolean _list_received { get; set; }
		public Boolean _list_sended { get; set; }
		/// <summary>
		/// Empty unless the peer is a TURN relay. In that case both SendSync overloads put it in
		/// front of every outgoing message.
		/// </summary>
		private string _prefix_turn { get;  }

		//FUNCTIONS
		private void Contatto()
		{
			// Disabling and re-enabling around the update restarts the timer's interval, so the
			// idle check counts from this contact. Setting Enabled also switches the timer on if
			// it was off.
			this.ControlFreeze.Enabled = false;
			GlobalVariables._ultimoContatto = DateTime.Now;
			this.ControlFreeze.Enabled = true;
			SelmeVex_Lib.UtilityVarie.log("Contatto " + GlobalVariables._ultimoContatto.ToString(), "log");
		}

		/// <summary>
		/// The handler switches the timer off while it runs and turns it back on only when the
		/// session is not being abandoned, so ticks never overlap and they stop after an abort.
		/// diff.Seconds is the seconds component of the idle time. At 4, 8, 12, 16 and 20 idle
		/// seconds the handler nudges the peer, and above 20 it aborts.
		/// </summary>
		private void OnTimedEvent(Object source, ElapsedEventArgs e)
		{
			this.ControlFreeze.Enabled = false;
			TimeSpan diff = DateTime.Now-GlobalVariables._ultimoContatto;
			SelmeVex_Lib.UtilityVarie.log("*Diff*" + DateTime.Now.ToString() + "-" + GlobalVariables._ultimoContatto.ToString() +"=" + diff.Seconds, "log");
			// Example: a last contact 8.3 s ago gives diff.Seconds 8, which passes all three
			// tests. A value of 9 fails the modulo test and does nothing.
			if ((diff.Seconds >= 4) && ((diff.Seconds % 4) == 0) && (diff.Seconds <= 21))
			{
				SelmeVex_Lib.UtilityVarie.log("Diff " + diff.Seconds, "log");
				// If the file list went out but the peer never asked for a file, the list is sent
				// again. Otherwise a filler message is sent that does not itself reset the contact
				// time.
				if ((this._list_sended) && (this._list_received == false))
				{
					GlobalVariables.Fmain._connector.SendListFiles();
				}
				else
				{
					this.Resuming_connection();
				}
			}
			// Abort path: receiving stops, DONE/ABORT and a message are written to the status
			// store, and the form closes. The timer stays off because the else branch is skipped.
			if (diff.Seconds > 20)
			{
				SelmeVex_Lib.UtilityVarie.log("Ricezione interrotta per inattività!! ", "log");
				StopReceive();
				GlobalVariables.Fmain.writestat("status", "DONE");
				GlobalVariables.Fmain.writestat("result", "ABORT");
				GlobalVariables.Fmain.writestat("message", "Ricezione interrotta per inattività");
				GlobalVariables.Fmain.Chiudi("Ricezione interrotta");

			}
			else
			{
				this.ControlFreeze.Enabled = true;
			}
		}

		/// <summary>
		/// Sets both socket buffers to the same byte count. The constructor passes
		/// ChunkSpeed.VeryFast, and Speedtest passes the current chunk length.
		/// </summary>
		public void SetChanelBufferSize(int BufferSize)
		{
			SelmeVex_Lib.UtilityVarie.log("SetChanelBufferSize " + BufferSize, "log");
			this._UdpChannel.Client.ReceiveBufferSize = BufferSize;
			this._UdpChannel.Client.SendBufferSize = BufferSize;
		}

		/// <summary>
		/// Builds and binds the socket and chooses the peer endpoint. It reads this host's private
		/// and public addresses from GlobalVariables.Fmain._connector, so that connector must
		/// already exist. For TURN peers it blocks during the relay login, which makes up to three
		/// tries with a 4-second receive each.
		/// </summary>
		public UDPPeerBus(Guid id_peer, string ip_peer, string ip_local_peer, string tipo_peer, int port_peer, int port_local = 0, string id = "")
		{
			this._Turn = false;
			this._num_prog_chunk = 0;
			this._byte_send_file = 0;
			this._speedTest = false;
			this._resuming = false;
			this._stop = false;
			this._connected = false;
			this._id_peer = id_peer;
			this._tipo = tipo_peer;
			this._list_received = false;
			this._list_sended = false;

			//Imposto id handling
			if (id != "")
			{
				// _id is only set from a non-empty string. A string that is not a valid GUID makes
				// the Guid constructor throw.
				this._id = new Guid(id);
			}

			//Imposto Anti-freeze
			this.ControlFreeze = new System.Timers.Timer();
			// The timer is created disabled, but any Contatto call switches it on. The first send
			// or receive therefore starts the checks, as EnableAntiFreezing does.
			this.ControlFreeze.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
			this.ControlFreeze.Interval = 1000;
			this.ControlFreeze.Enabled = false;
			// Resets the shared last-contact time so the first tick measures from construction.
			GlobalVariables._ultimoContatto = System.DateTime.Now;
			//Inizializzo endpoint

			
			this._endpoint_local = new IPEndPoint(GlobalVariables.Fmain._connector._ip_private, port_local);

			this._IP_Peer = IPAddress.Parse(ip_peer);
			if (ip_local_peer != "")
			{
				this._IP_Local_Peer = IPAddress.Parse(ip_local_peer);
			}

			this._port_bus = port_peer;

			this._Symmetric = false;
			// The 4000 ms timeouts bound every blocking send and receive. A receive that times out
			// throws a SocketException, which ReceiveSync turns into null.
			this._UdpChannel = new UdpClient() { ExclusiveAddressUse = false };
			_UdpChannel.Client.SendTimeout = 4000;
			_UdpChannel.Client.ReceiveTimeout = 4000;
			

			//imposto chunk
			this._UdpChannel.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			// The buffers start at the largest chunk size. Speedtest later sets them to the chunk
			// length under test.
			SetChanelBufferSize(ChunkSpeed.VeryFast);

			#region Binding Socket
			// ReuseAddress is set before Bind because it only affects later binds. With port_local
			// 0 the system picks the port, so _port_local is read back from the bound socket.
			this._UdpChannel.Client.Bind(this._endpoint_local);
			this._port_local = ((IPEndPoint)this._UdpChannel.Client.LocalEndPoint).Port;
			this._prefix_turn = "";

			//Check if peer is on same LAN
			if ((this._tipo != "TURN") && (GlobalVariables.Fmain._connector._ip_public.ToString() == this._IP_Peer.ToString()))
			{
				// A peer with the same public address sits behind the same NAT, so it is reached
				// directly on its private address and port_peer. TURN peers never take this path.
				SelmeVex_Lib.UtilityVarie.log("USE LAN CONNECTION", "log");

				// Imposto endpoint remoto su rete locale
				this._endpoint_peer = new IPEndPoint(this._IP_Local_Peer, this._port_bus);
				this._LAN = true;
			}
			else
			{
				// Otherwise the peer, or the relay for TURN, is reached on its public address.
				SelmeVex_Lib.UtilityVarie.log("USE WAN CONNECTION: " + this._tipo, "log");

				// Imposto endpoint remoto su rete internet
				this._endpoint_peer = new IPEndPoint(this._IP_Peer, this._port_bus);
				this._LAN = false;

				//Log to Turn Server if required
				if (this._tipo == "TURN")
				{
					this._Turn = true;
					SelmeVex_Lib.UtilityVarie.log("PB SEND REQ LOGIN TURN", "log");

					//Max attemp
					int i = 0;
					// Up to three attempts, each a send that skips the prefix followed by one
					// blocking receive of up to 4 s. Any reply at all ends the loop, while a null
					// reply or an exception counts as a failed attempt.
					do
					{
						try
						{
							//Send login packet
							this.SendSync("REQLOGTURN" + this._id.ToString() + id_peer.ToString(), true, true);

							//Try to Recive response response
							Byte[] recive_bytes = this.ReceiveSync();
							if (recive_bytes != null)
							{
								string receive_str = Encoding.UTF8.GetString(recive_bytes);
								// A reply shorter than 10 bytes makes Substring throw, and the
								// catch counts that as a failed attempt.
								SelmeVex_Lib.UtilityVarie.log("Recived: " + receive_str.Substring(0, 10), "log");
								break;
							}
							i++;
						}
						catch (Exception ex)
						{
							SelmeVex_Lib.UtilityVarie.log("Error REQLOGTURN : " + ex.Message, "log");
							i++;
						}
					} while (i < 3);
					SelmeVex_Lib.UtilityVarie.log("SET PREFIX", "log");
					// The prefix is set whether or not the login got a reply.
					this._prefix_turn = "SENDTOPEER" + this._id.ToString() + id_peer.ToString();
				}
			}
			#endregion

			SelmeVex_Lib.UtilityVarie.log("PB UDPPeerBus : " + this._UdpChannel.Client.LocalEndPoint + " <-> " + this._endpoint_peer, "log");
		}

		public void EnableAntiFreezing()
		{
			SelmeVex_Lib.UtilityVarie.log("Attivo antifreezing", "log");
			this.ControlFreeze.Enabled = true;
		}

		//Destructor
		~UDPPeerBus()
		{
			// The finalizer stops the timer and marks the bus stopped, so no further receive is
			// armed.
			this.ControlFreeze.Enabled = false;
			this.ControlFreeze = null;

			this._stop = true;

			this._UdpChannel = null;
		}

		public void SendCloseMSG()
		{
			// The peer handles ABORTTRANS by ending the transfer, whether it arrives as a
			// top-level command or inside the chunk loop.
			SendSync("ABORTTRANS",true);
		}

		/// <summary>
		/// Text overload. The message, with the relay prefix unless exclude_prefix is set, goes
		/// through format_send as MSG, is UTF-8 encoded and passed through control_packed_size,
		/// then sent as one datagram. It returns false instead of throwing on failure. With
		/// conta_contatto false the send does not count as contact, which the filler messages rely
		/// on.
		/// </summary>
		public Boolean SendSync(string str_msg, Boolean conta_contatto = true, Boolean exclude_prefix = false)
		{
			try
			{

				if (exclude_prefix == false)
				{

					SelmeVex_Lib.UtilityVarie.log("Add prefix to msg: " + this._prefix_turn, "log");
					str_msg = SelmeVex_Lib.UtilityVarie.format_send(this._prefix_turn + str_msg, "MSG");

				}
				else
				{
					str_msg = SelmeVex_Lib.UtilityVarie.format_send(str_msg, "MSG");
				}


				Byte[] data_msg = Encoding.UTF8.GetBytes(str_msg);
				data_msg = SelmeVex_Lib.UtilityVarie.control_packed_size(data_msg); 

				this._UdpChannel.Send(data_msg, data_msg.Length, this._endpoint_peer);

				if (conta_contatto)
				{
					this.Contatto();
				}


				SelmeVex_Lib.UtilityVarie.log("PB sendMSG [" + data_msg.Length + "] -> " + _endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")","log");

				return true;
			}
			catch (SocketException ex)
			{
				SelmeVex_Lib.UtilityVarie.log("PB sendSync socket Error: " + ex.ToString(),"log");
				return false;
			}
			catch (Exception ex)
			{
				SelmeVex_Lib.UtilityVarie.log("PB sendSync Error: " + ex.ToString(),"log");
				return false;
			}
		}

		/// <summary>
		/// Binary overload for file details and chunk replies. The relay prefix is prepended as raw
		/// UTF-8 bytes without format_send, so the payload keeps its own field offsets.
		/// </summary>
		public Boolean SendSync(Byte[] data_msg, Boolean conta_contatto = true)
		{
			try
			{
				// Aggiungo prefisso per server TURN
				if (this._prefix_turn != "")
				{
					SelmeVex_Lib.UtilityVarie.log("Prefix turn " + this._prefix_turn, "log");
					Byte[] former_msg = data_msg;
					Byte[] prefix = Encoding.UTF8.GetBytes(this._prefix_turn);
					// Example: a 30-byte prefix and a 1010-byte message give a 1040-byte buffer,
					// with the prefix at bytes 0 to 29 and the message from byte 30.
					data_msg = new Byte[former_msg.Length + prefix.Length];
					System.Buffer.BlockCopy(prefix, 0, data_msg, 0, prefix.Length);
					System.Buffer.BlockCopy(former_msg, 0, data_msg, prefix.Length, former_msg.Length);
				}

				data_msg = SelmeVex_Lib.UtilityVarie.control_packed_size(data_msg);
				this._UdpChannel.Send(data_msg, data_msg.Length, this._endpoint_peer);
				if (conta_contatto)
				{
					this.Contatto();
				}
				SelmeVex_Lib.UtilityVarie.log("PB sendMSG  [" + data_msg.Length + "] -> " + _endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")","log");

				return true;
			}
			catch (SocketException err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB sendSync socket Error: " + err.ToString(),"log");
				return false;
			}
			catch (Exception err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB sendSync Error: " + err.ToString(),"log");
				return false;
			}
		}

		/// <summary>
		/// Steps the shared chunk length one level down, VeryFast to Fast to Medium to Slow to
		/// VerySlow, and returns true. At VerySlow, or for any length not on that ladder, it leaves
		/// the value unchanged and returns false. It changes only the global value, not the socket
		/// buffers.
		/// </summary>
		public Boolean DecreaseSpeed()
		{
			if (GlobalVariables._chunk_lenght == ChunkSpeed.VeryFast)
			{
				GlobalVariables._chunk_lenght = ChunkSpeed.Fast;
				SelmeVex_Lib.UtilityVarie.log("decreaseSpeed: Diminuzione velocità riuscita","log");
				return true;
			}
			if (GlobalVariables._chunk_lenght == ChunkSpeed.Fast)
			{
				GlobalVariables._chunk_lenght = ChunkSpeed.Medium;
				SelmeVex_Lib.UtilityVarie.log("decreaseSpeed: Diminuzione velocità riuscita", "log");
				return true;
			}
			if (GlobalVariables._chunk_lenght == ChunkSpeed.Medium)
			{
				GlobalVariables._chunk_lenght = ChunkSpeed.Slow;
				SelmeVex_Lib.UtilityVarie.log("decreaseSpeed: Diminuzione velocità riuscita", "log");
				return true;
			}
			if (GlobalVariables._chunk_lenght == ChunkSpeed.Slow)
			{
				GlobalVariables._chunk_lenght = ChunkSpeed.VerySlow;
				SelmeVex_Lib.UtilityVarie.log("decreaseSpeed: Diminuzione velocità riuscita", "log");
				return true;
			}
			
			SelmeVex_Lib.UtilityVarie.log("decreaseSpeed: Velocità già minima!","log");
			return false;
		}

		/// <summary>
		/// Blocking receive of one datagram, limited by the 4-second socket timeout. It returns
		/// null on timeout or on any error, so callers loop on null to retry. It records contact
		/// and updates _endpoint_peer to the sender. It is called from the constructor before
		/// receiving starts and from MyReceiveCallback before that callback re-arms, when no
		/// asynchronous receive is outstanding.
		/// </summary>
		public Byte[] ReceiveSync()
		{
			this.messaggi_ricevuti = this.messaggi_ricevuti + 1;
			Byte[] message;
			try
			{
				message = this._UdpChannel.Receive(ref this._endpoint_peer);

				this.Contatto();
				SelmeVex_Lib.UtilityVarie.log("PB ReceiveSync Sync [" + this.messaggi_ricevuti + "] <- " + this._endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")","log");
			}
			catch (SocketException err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB ReceiveSync socket Error: " + err.ToString(),"log");

				message = null;
			}
			catch (Exception err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB receiveSync Error: " + err.ToString(),"log");
				message = null;
			}
			return message;
		}
		
		/// <summary>
		/// Clears _stop and arms the first asynchronous receive. It returns false if BeginReceive
		/// throws a SocketException.
		/// </summary>
		public Boolean StartReceive()
		{
			this._stop = false;
			return Receive();
		}
		public void StopReceive()
		{
			this._stop = true;
		}

		/// <summary>
		/// Arms one BeginReceive. MyReceiveCallback calls this again after each datagram, which is
		/// what keeps the bus listening.
		/// </summary>
		private Boolean Receive()
		{
			try 
			{
				this._UdpChannel.BeginReceive(new AsyncCallback(this.MyReceiveCallback), null);
				SelmeVex_Lib.UtilityVarie.log("PB on air: " + this._port_local.ToString() + "->" + this._port_bus.ToString(),"log");
				return true;
			}
			catch (SocketException err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB error :" + err.ToString(),"log");
				return false;
			}
		}

		/// <summary>
		/// Sends a SENFAKEMSG filler that does not count as contact here. The peer hears from this
		/// side, but the idle clock here keeps running until the peer actually replies. The peer
		/// only logs this message.
		/// </summary>
		private void Resuming_connection()
		{
			
			this.SendSync("SENFAKEMSG|Try Resuming conncettion", false);
			SelmeVex_Lib.UtilityVarie.log("Try Resuming conncettion ","log");


		}

		/// <summary>
		/// Runs on its own thread, started by the STSPEEDTES handler, and blocks. Each round sends
		/// a test packet and waits up to 3 s for OKSPEEDTES to set _speedTest. On silence it steps
		/// the chunk length down, tells the peer with LOWERSPEED and tries again at the new size.
		/// At the lowest step it sends LINETOSLOW and aborts instead. On success it stores the
		/// chunk length and a date-and-hour stamp under the TURN, LAN or WAN keys.
		/// </summary>
		public Boolean Speedtest()
		{

			// The buffers are set once, to the starting chunk length. They are not changed again
			// as the loop steps down.
			this.SetChanelBufferSize(GlobalVariables._chunk_lenght);

			Boolean err_speed = true;
			SelmeVex_Lib.UtilityVarie.log("SPEEDTEST: Inizio", "log");
			DateTime inizio = DateTime.Now;

			do
			{
				SelmeVex_Lib.UtilityVarie.log("SPEEDTEST: Tentativo a " + GlobalVariables._chunk_lenght, "log");
				// The packet is the 10-byte SPEEDTEST1 command followed by ASCII '0' bytes up to
				// chunk length + 10, the size of a full chunk reply with its 10-byte number
				// header. Example: a chunk length of 1000 gives a 1010-byte packet whose bytes 10
				// to 1009 are all '0'.
				int index_chk = GlobalVariables._chunk_lenght + 10;
				Byte[] pktest = new Byte[GlobalVariables._chunk_lenght + 10];

				//Preparo pacchetto inviato
				Byte[] init_chunk = Encoding.UTF8.GetBytes("SPEEDTEST1");
				SelmeVex_Lib.UtilityVarie.log("pktest[" + pktest.Length + "]", "log");
				for (int i = 0; i < index_chk; i++)
				{
					if (i < init_chunk.Length)
					{
						pktest[i] = init_chunk[i];
					}
					else
					{
						pktest[i] = Convert.ToByte('0');
					}
				}

				//invio pacchetto di test per verifica velocità
				this.SendSync(pktest);

				int attemp = 0;
				//sleep - attesa risposta
				do
				{
					// Polls every 100 ms, at most 30 times, for about 3 s in all. The receive
					// callback sets _speedTest when OKSPEEDTES arrives.
					Thread.Sleep(100);
					attemp++;
				} while ((this._speedTest == false) && (attemp < 30));

				if (this._speedTest == false)
				{
					//Attendo risposta fallita
					if (this.DecreaseSpeed())
					{
						this.SendSync("LOWERSPEED");
						
					}
					else
					{
						this.SendSync("LINETOSLOW");
						err_speed = false;
						GlobalVariables.Fmain.Interrompi("ER", "Velocità linea non idonea");
					}
				}
				else
				{
					this._speedTest = true;
					SelmeVex_Lib.UtilityVarie.log ("OKSPEEDTES CHECK", "log");
					this.Contatto();
				}

			} while ((err_speed) && ((GlobalVariables.Fmain._abort == false) && (this._speedTest == false)));

			TimeSpan diff = DateTime.Now - inizio;
			SelmeVex_Lib.UtilityVarie.log("SPEEDTEST: Fine [" + diff.TotalSeconds + " s.]", "log");

			if (this._speedTest)
			{
				if (this._Turn)
				{
					GlobalVariables.Fmain.writeconfig("SPEED TURN", GlobalVariables._chunk_lenght.ToString());
					// The stamp uses the yyyyMMddH pattern, so it records the hour of the
					// successful test.
					GlobalVariables.Fmain.writeconfig("SPEED TURN LAST TEST",DateTime.Now.ToString("yyyyMMddH"));
				}
				else
				{
					if (this._LAN)
					{
						GlobalVariables.Fmain.writeconfig("SPEED LAN", GlobalVariables._chunk_lenght.ToString());
						GlobalVariables.Fmain.writeconfig("SPEED LAN LAST TEST", DateTime.Now.ToString("yyyyMMddH"));
					}
					else
					{
						GlobalVariables.Fmain.writeconfig("SPEED", GlobalVariables._chunk_lenght.ToString());
						GlobalVariables.Fmain.writeconfig("SPEED LAST TEST", DateTime.Now.ToString("yyyyMMddH"));
					}
				}
			}

			return this._speedTest;
		}
		

		/// <summary>
		/// Completes the pending receive, dispatches on the 10-character command, and at the end
		/// re-arms the receive unless _stop is set. Exceptions are logged and still lead to
		/// re-arming. Long handlers, above all STREQULIST, block here, so no asynchronous receive
		/// is outstanding while they use ReceiveSync.
		/// </summary>
		private void MyReceiveCallback(IAsyncResult result)
		{
			string msg = null;
			string hash_client = null;
			string hash_server = null;
			string message_err = null;
			int progr = 0;
			int progr_chunk = 0;
			int numfiles = 0;
			long size = 0;
			Byte[] message_init = null;
			Byte[] message = null;
			Byte[] chunck = null;
			Boolean file_exist = false;
			int speed_attempt = 0;

			try
			{
				SelmeVex_Lib.UtilityVarie.log("PB receive async", "log");

				this.Contatto();
				this.messaggi_ricevuti = this.messaggi_ricevuti + 1;

				// EndReceive also overwrites _endpoint_peer with the sender's address, so every
				// reply goes back to that sender.
				message_init = this._UdpChannel.EndReceive(result, ref this._endpoint_peer);
				msg = Encoding.UTF8.GetString(message_init);

				SelmeVex_Lib.UtilityVarie.log("PB receive async [" + this.messaggi_ricevuti +"] <- " + this._endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")", "log");
				
				// get_cmd yields the command, or null for a message it does not accept. A null is
				// only logged.
				string command = SelmeVex_Lib.UtilityVarie.get_cmd(msg);
				if (command != null)
				{
					switch (command)
					{
						case "ERRACCFILE":
							// Sender side: the receiver could not write the named destination. The
							// path field, MaxPathLength characters from offset 10, is stripped of
							// NULs and spaces before it becomes the status key.
							string remote_err_file = msg.Substring(10, GlobalVariables._MaxPathLength).Trim('\0').Trim();
							GlobalVariables.Fmain.writestat(SelmeVex_Lib.UtilityVarie.ReplaceIniSpecialChars(remote_err_file), "KO|Errore accesso file di destinazione");
							break;
						case "READLFILES":
							GlobalVariables.Fmain.UpdateLabelStatus("Lettura informazioni file..");
							break;
						// Reply to this side's SPEEDTEST1 packet. Speedtest, on its own thread, is
						// polling this flag.
						case "OKSPEEDTES":
							SelmeVex_Lib.UtilityVarie.log("SPEEDTEST PASSED", "log");
							this._speedTest = true;
							break;
						// The receiving side sends this when it cannot get the first chunk or
						// keeps failing. If the test passes, the file list is sent again and the
						// transfer restarts.
						case "STSPEEDTES":
							// Il test gira fuori dalla callback, che deve restare in ricezione per OKSPEEDTES
							this._speedTest = false;
							new Thread(() =>
							{
								if (this.Speedtest())
								{
									GlobalVariables.Fmain._connector.SendListFiles();
								}
							}).Start();
							break;

						// The peer's test packet got through at the current chunk length, so it is
						// confirmed with OKSPEEDTES. The '0' filler is not checked.
						case "SPEEDTEST1":
							GlobalVariables.Fmain.UpdateLabelStatus("Test della linea in corso..");
							SelmeVex_Lib.UtilityVarie.log("SPEEDTEST CHECK", "log");
							this._speedTest = true;
							this.SendSync("OKSPEEDTES");
							break;

						// Handshake: the side that gets HELLOFRIEN answers HOWAREYOUF and counts
						// itself connected only if that send succeeded. The other side counts
						// itself connected when HOWAREYOUF arrives.
						case "HELLOFRIEN":
							if (this.SendSync("HOWAREYOUF"))
							{
								this._connected = true;
								SelmeVex_Lib.UtilityVarie.log("Send HOWAREYOUF: CONNECTED!!", "log");
							}
							else
							{
								SelmeVex_Lib.UtilityVarie.log("Not send HOWAREYOUF", "log");
							}
							break;
						case "HOWAREYOUF":
							this._connected = true;
							SelmeVex_Lib.UtilityVarie.log("Recive HOWAREYOUF!!:CONNECTED!!", "log");
							break;
						case "SENFAKEMSG":
							SelmeVex_Lib.UtilityVarie.log("SENFAKEMSG RECEIVED", "log");
							break;

						// Keeps this side's chunk length in step with a peer whose test packet
						// went unanswered.
						case "LOWERSPEED":
							this.DecreaseSpeed();
							break;

						// Sender side: the receiver's verdict for one file. A 6-character file
						// index sits at offset 10 and OK or KO at offset 16. The verdict is stored
						// under the file's original name.
						case "CHECKSUMFI":
							progr = Convert.ToInt32(msg.Substring(10, 6).Trim());
							string result_cs = msg.Substring(16, 2).Trim();
							SelmeVex_Lib.UtilityVarie.log("CHECKSUMFI" + progr + result_cs, "log");
							GlobalVariables.Fmain.writestat(SelmeVex_Lib.UtilityVarie.ReplaceIniSpecialChars(GlobalVariables._FileList[progr]._NameFileOrig), result_cs);
							break;

						// Sender side: the receiver asks for file number progr, 6 characters at
						// offset 10. The cumulative byte count resets on file 0; otherwise it
						// grows by the size of the file served last, which is still in
						// _FInfo._size. Example: files of 500 and 800 bytes give 0 on request 0
						// and 500 on request 1.
						case "SENDMEFILE":
							SelmeVex_Lib.UtilityVarie.log("Ricevuto : SENDMEFILE", "log");
							try
							{

								// A file request shows the list arrived, which stops the
								// inactivity timer from re-sending it.
								this._list_received = true;
								this._Inizio_Invio_file = DateTime.Now;
								progr = System.Convert.ToInt32(msg.Substring(10, 6).Trim());
								
								if (progr == 0)
								{
									GlobalVariables._byte_send_prog = 0;
								}
								else
								{
									GlobalVariables._byte_send_prog = GlobalVariables._byte_send_prog + GlobalVariables.Fmain._FInfo._size;
								}

								this._byte_send_file = 0;


								GlobalVariables.Fmain.UpdateTotalProgressBar(this._Inizio_Invio_lista, GlobalVariables._byte_send_prog, GlobalVariables._size_transfer_total);
								GlobalVariables.Fmain.writestat("filenumber", (progr + 1).ToString());

								Boolean invio_ok = false;
								// Copies the list entry into the shared _FInfo, which the later
								// SENDMECHUN requests read from.
								GlobalVariables.Fmain._FInfo._ChecksumFile = GlobalVariables._FileList[progr]._ChecksumFile;
								GlobalVariables.Fmain._FInfo._NameFileOrig = GlobalVariables._FileList[progr]._NameFileOrig;
								GlobalVariables.Fmain._FInfo._NameFileDest = GlobalVariables._FileList[progr]._NameFileDest;
								GlobalVariables.Fmain._FInfo._Prog = progr;
								GlobalVariables.Fmain._FInfo._Info = GlobalVariables._FileList[progr]._Info;
								GlobalVariables.Fmain.UpdateLabelFilename(System.IO.Path.GetFileName(GlobalVariables._FileList[progr]._NameFileOrig));
								SelmeVex_Lib.UtilityVarie.log("Inizio invio " + GlobalVariables._FileList[progr]._NameFileOrig +"  [CL:" + GlobalVariables._chunk_lenght + "]", "log");

								//Invio informazioni file richiesto
								int attempsInvioInfo = 1;
								try
								{
									SelmeVex_Lib.UtilityVarie.log("Inzio lettura buffer del file [" + (progr + 1) + "]", "log");
									// Closes the previous file's reader before opening the next.
									// The file is opened for reading with ReadWrite sharing.
									if (GlobalVariables.Fmain._FInfo._File_reader != null) { GlobalVariables.Fmain._FInfo._File_reader.Close(); }
									GlobalVariables.Fmain._FInfo._File_reader = new System.IO.BinaryReader(File.Open(GlobalVariables._FileList[progr]._NameFileOrig, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite));

									GlobalVariables.Fmain._FInfo._size = GlobalVariables.Fmain._FInfo._Info.Length;
									GlobalVariables.Fmain.writestat("filesize", GlobalVariables.Fmain._FInfo._size.ToString());
									// Integer division happens before the conversion to double, so
									// it truncates. Example: 1,536 bytes shows as 1 KB, and
									// 3,000,000 bytes as 2929 KB, shown as 2.86 MB.
									double kb_file = GlobalVariables.Fmain._FInfo._size / 1024;
									double mb_file = kb_file / 1024;
									if (mb_file > 1)
									{
										GlobalVariables.Fmain.UpdateLabelSize(mb_file.ToString("0.00") + " MB");

									}
									else
									{
										GlobalVariables.Fmain.UpdateLabelSize(kb_file.ToString("0 KB"));
									}

									// The chunk count rounds up. Example: 25,001 bytes at a chunk
									// length of 1000 gives 25 full chunks plus 1 for the
									// remainder, 26 in all.
									int num_chunk = System.Convert.ToInt32(GlobalVariables.Fmain._FInfo._size / GlobalVariables._chunk_lenght);
									if ((GlobalVariables.Fmain._FInfo._size % GlobalVariables._chunk_lenght) > 0) { num_chunk++; }

									GlobalVariables.Fmain._FInfo._NumChunk = num_chunk;

									//Create packed with info file
									Byte[] message_file_info = Encoding.UTF8.GetBytes("STREQUFILE" + SelmeVex_Lib.UtilityVarie.format_send(progr.ToString(), "PROGRFILES") + SelmeVex_Lib.UtilityVarie.format_send(num_chunk.ToString(), "NUMCHUNK") + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._size.ToString(), "FILESIZE") + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._ChecksumFile, "HASH") + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables._chunk_lenght.ToString(), "FILESIZE") + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._NameFileOrig, "PATH") + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._NameFileDest, "PATH"));
									// The receiver parses the info packet by offset. The command
									// is at 0 to 9, the file index 6 characters from 10, the chunk
									// count 10 from 16, the size 10 from 26, the hash 32 from 36
									// and the chunk length 10 from 68. Source and destination
									// paths follow from 78, MaxPathLength characters each. The
									// packet is sent up to 10 times until SendSync reports
									// success.
									do
									{
										SelmeVex_Lib.UtilityVarie.log("Invio informazioni file [" + (progr + 1) + "]", "log");
										if (!this.SendSync(message_file_info))
										{
											SelmeVex_Lib.UtilityVarie.log("SENDMEFILE  Errore attempt " + attempsInvioInfo, "log");
											attempsInvioInfo = attempsInvioInfo + 1;
										}
										else
										{
											invio_ok = true;
											GlobalVariables.Fmain.writestat("status", "PROG");
										}
									} while ((invio_ok == false) && (attempsInvioInfo <= 10));
								}
								catch (Exception err)
								{
									SelmeVex_Lib.UtilityVarie.log("SENDMEFILE Error :" + err.ToString(),"log");
								}
							}
							catch
							{
							}
							break;

						// Receiving side: the peer announces numfiles (6 characters at offset 10)
						// and the total bytes (10 characters at 16). This callback then drives the
						// whole transfer before it returns. For each index it sends SENDMEFILE,
						// reads STREQUFILE, opens the files, pulls chunks, checks the checksum,
						// and at the end exchanges ENDTRANSMI for OKIMCLOSIN.
						case "STREQULIST":
							int start_file_num = 0;
							this._firstPacket = true;
							this._errReceiveSync = 0;
							double sz_k = 0;
							double sz_m = 0;
							string nomefile = "";
							string nomefile_patial = "";
							Boolean accesso_ok = false;

							try
							{
								numfiles = System.Convert.ToInt32(msg.Substring(10, 6).Trim());
								long totalsize = System.Convert.ToInt64(msg.Substring(16, 10).Trim());
								GlobalVariables._size_transfer_total = totalsize;
								GlobalVariables._byte_send_prog = 0;

								this._Inizio_Invio_lista = DateTime.Now;
								GlobalVariables.Fmain.writestat("numfiles", numfiles.ToString());
								GlobalVariables.Fmain.writestat("sizesession", totalsize.ToString());

								// Counts checksum attempts for the current file and is set back to
								// 1 after each success.
								start_file_num = 1;

								
								for (int i = 0; i < numfiles; i++)
								{
									this._Inizio_Invio_file = DateTime.Now;
									
									SelmeVex_Lib.UtilityVarie.log("Richiesta info file  (" + i + " / " + numfiles + ")[ CL: " + GlobalVariables._chunk_lenght + " ]", "log");
									msg = "SENDMEFILE" + SelmeVex_Lib.UtilityVarie.format_send(i.ToString(), "PROGRFILES");
									GlobalVariables.Fmain.writestat("filenumber", (i + 1).ToString());
									this.SendSync(msg);

									#region Ottengo informazioni file richiesto


									//Ricezione informazioni file 
									int attemps = 1;
									// Waits for the file details with two blocking receives of up
									// to 4 s each. If both fail, the session is abandoned further
									// down.
									do
									{
										message_init = this.ReceiveSync();
										attemps = attemps + 1;
									} while ((message_init == null) && (attemps < 3));

									if (message_init != null)
									{
										msg = Encoding.UTF8.GetString(message_init);
										// Only a STREQUFILE reply is processed. Anything else
										// leaves this index without a transfer.
										if (msg.Substring(0, 10).Trim() == "STREQUFILE")
										{
											this._byte_send_file = 0;

											GlobalVariables.Fmain._FInfo._Prog = System.Convert.ToInt32(msg.Substring(10, 6).Trim());
											GlobalVariables.Fmain._FInfo._NumChunk = System.Convert.ToInt32(msg.Substring(16, 10).Trim());
											GlobalVariables.Fmain._FInfo._size = System.Convert.ToInt64(msg.Substring(26, 10).Trim());
											GlobalVariables.Fmain._FInfo._ChecksumFile = msg.Substring(36, 32).Trim();
											// The chunk length chosen by the sender overrides this
											// side's value, so both sides compute the same
											// offsets.
											GlobalVariables._chunk_lenght = System.Convert.ToInt32(msg.Substring(68, 10).Trim());

											GlobalVariables.Fmain._FInfo._NameFileOrig = msg.Substring(78, GlobalVariables._MaxPathLength).Trim();
											GlobalVariables.Fmain._FInfo._NameFileDest = msg.Substring(78 + GlobalVariables._MaxPathLength, GlobalVariables._MaxPathLength).Trim();

											GlobalVariables.Fmain.writestat("filesize", GlobalVariables.Fmain._FInfo._size.ToString());
											nomefile = GlobalVariables.Fmain._FInfo._NameFileDest;
											// Incoming data is written to .partial, which is
											// handed to replacefile together with the destination
											// after the last chunk.
											nomefile_patial = GlobalVariables.Fmain._FInfo._NameFileDest + ".partial";
											GlobalVariables.Fmain.UpdateLabelFilename(System.IO.Path.GetFileName(nomefile));

											
											sz_k = GlobalVariables.Fmain._FInfo._size / 1024;
											sz_m = sz_k / 1024;
											if (sz_m > 1)
											{
												GlobalVariables.Fmain.UpdateLabelSize(sz_m.ToString("0.00") + " MB");
				
											}
											else
											{
												GlobalVariables.Fmain.UpdateLabelSize(sz_k.ToString("0 KB"));
											}
											
											// Files with no chunks or zero size skip the open and
											// the transfer below.
											SelmeVex_Lib.UtilityVarie.log(" INIZIO RICHIESTA FILE (" + i + "/" + numfiles + ") [ " + GlobalVariables.Fmain._FInfo._NameFileDest + " (" + GlobalVariables.Fmain._FInfo._size.ToString() + "/" + GlobalVariables.Fmain._FInfo._NumChunk + ") ]", "log");
											//apro file e verifico se completato
											if ((GlobalVariables.Fmain._FInfo._NumChunk > 0) && (GlobalVariables.Fmain._FInfo._size > 0))
											{
												int progr_chunk_loop = 1;
												int errLoop = 0;
												int errAttempt = 0;
												try
												{
													// A single-pass block that sets accesso_ok and
													// file_exist. accesso_ok decides whether chunks are
													// requested at all, and file_exist decides whether
													// blocks of an existing file are offered for
													// comparison.
													do
													{
														// The destination already exists: it is read as the
														// comparison source, and data is written into a
														// fresh or truncated .partial.
														if (File.Exists(nomefile))
														{
															GlobalVariables.Fmain._FInfo._File_reader = new System.IO.BinaryReader(File.Open(nomefile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite));
															if (File.Exists(nomefile_patial) == false)
															{
																GlobalVariables.Fmain._FInfo._File_writer = new System.IO.BinaryWriter(File.Open(nomefile_patial, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite));
															}
															else
															{
																GlobalVariables.Fmain._FInfo._File_writer = new System.IO.BinaryWriter(File.Open(nomefile_patial, System.IO.FileMode.Truncate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite));
															}
															SelmeVex_Lib.UtilityVarie.log(nomefile + " exist", "log");
															file_exist = true;
															accesso_ok = true;
														}
														else
														{
															//Verifico accesso a directory di destinazione
															string dir_name = "";
															// New destination: GetAccessControl on the target
															// directory throws if the directory cannot be
															// accessed, which marks the file as inaccessible. A
															// leftover .partial is moved into place and used as
															// the comparison source, then a new .partial is
															// created for writing.
															try
															{
																if (SelmeVex_Lib.UtilityVarie.IsUNCPath(nomefile))
																{
																	dir_name = SelmeVex_Lib.UtilityVarie.getUNCPath(nomefile);
																}
																else
																{
																	dir_name =  System.IO.Path.GetDirectoryName(nomefile);
																}

																SelmeVex_Lib.UtilityVarie.log("Verifica accesso directory di destinazione: " + dir_name, "log");
																System.IO.Directory.GetAccessControl(dir_name);

																if (File.Exists(nomefile_patial))
																{
																	SelmeVex_Lib.UtilityVarie.log(nomefile_patial + " exist", "log");
																	File.Move(nomefile_patial, nomefile);
																	GlobalVariables.Fmain._FInfo._File_reader = new System.IO.BinaryReader(File.Open(nomefile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite));
																	file_exist = true;
																}
																else
																{
																	GlobalVariables.Fmain._FInfo._File_reader = null;
																	file_exist = false;
																}

																GlobalVariables.Fmain._FInfo._File_writer = new System.IO.BinaryWriter(File.Open(nomefile_patial, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite));
																SelmeVex_Lib.UtilityVarie.log(nomefile + " non esistente", "log");
																accesso_ok = true;
															}
															catch (UnauthorizedAccessException err)
															{
																SelmeVex_Lib.UtilityVarie.log("Errore accesso directory di destinazione : " + dir_name + " - " + err.Message, "log");
																message_err = "Errore accesso directory di destinazione!";
																accesso_ok = false;
															}
															catch (Exception err)
															{
																SelmeVex_Lib.UtilityVarie.log("Errore accesso directory di destinazione : " + dir_name + " - " + err.Message, "log");
																accesso_ok = false;
															}
														}

													} while (false);
												}
												catch (Exception err)
												{
													SelmeVex_Lib.UtilityVarie.log("Errore accesso file: " + err.ToString(), "log");
													message_err = err.Message;
												}

												if (accesso_ok)
												{

													#region Ciclo ricezione pacchetti

													// Runs while the next chunk number is within the
													// count and neither this bus nor the main form has
													// been told to stop. progr_chunk_loop advances by 1
													// for a received chunk and by 10 for a matched
													// block. It stays put on a lost or mismatched reply.
													while ((progr_chunk_loop <= GlobalVariables.Fmain._FInfo._NumChunk) && (this._stop != true) && (GlobalVariables.Fmain._abort == false))
													{
														try
														{
															// Chunk n starts at (n − 1) × chunk length, and the
															// writer is positioned there so each write lands at
															// its own offset. Example: chunk 3 at a chunk length
															// of 1000 starts at byte 2000.
															size = (long)(progr_chunk_loop - 1) * GlobalVariables._chunk_lenght;
															GlobalVariables.Fmain._FInfo._File_writer.BaseStream.Seek(size, System.IO.SeekOrigin.Begin);
															chunck = null;
															//Controllo se devo fare il controllo del pacchetto
															if (file_exist)
															{
																// With an existing file, positions 1, 11, 21 and so
																// on offer a block of up to ten chunks for
																// comparison, sending its MD5 after the chunk number
																// and ending it with '|'. Example: at chunk length
																// 1000 and 25,000 bytes, position 21 starts at
																// 20,000, so only 5,000 bytes are hashed. Other
																// positions, and new files, request one plain chunk.
																if ((progr_chunk_loop == 1) || ((progr_chunk_loop - 1) % 10  == 0))
																{
																	GlobalVariables.Fmain._FInfo._File_reader.BaseStream.Seek(size, System.IO.SeekOrigin.Begin);
																	if (GlobalVariables.Fmain._FInfo._size >= size + GlobalVariables._chunk_lenght * 10)
																	{
																		chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(GlobalVariables._chunk_lenght * 10);
																	}
																	else
																	{
																		chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(System.Convert.ToInt32(GlobalVariables.Fmain._FInfo._size - size));
																	}
																	//Compongo pacchetto con hash controllo
																	hash_client = SelmeVex_Lib.UtilityVarie.HashMD5(chunck);
																	msg = "SENDMECHUN" + SelmeVex_Lib.UtilityVarie.format_send(progr_chunk_loop.ToString(),"NUMCHUNK") + hash_client + "|";
																	SelmeVex_Lib.UtilityVarie.log(msg,"log");
																}
																else
																{
																	msg = "SENDMECHUN" + SelmeVex_Lib.UtilityVarie.format_send(progr_chunk_loop.ToString(), "NUMCHUNK");
																}
															}
															else
															{
																msg = "SENDMECHUN" + SelmeVex_Lib.UtilityVarie.format_send(progr_chunk_loop.ToString(), "NUMCHUNK");
															}
															
															this.SendSync(msg);

															// Two blocking receives of up to 4 s each are tried,
															// the counter going 1, 2, 3, before the chunk counts
															// as lost.
															this._errReceiveSync = 1;
															do
															{
																SelmeVex_Lib.UtilityVarie.log("Tentativo " + this._errReceiveSync + " ricezione chunk " + progr_chunk_loop, "log");
																message = this.ReceiveSync();
																this._errReceiveSync = this._errReceiveSync + 1;
															} while ((this._errReceiveSync != 3) && (message == null));

															// Lost chunk: it counts toward both the
															// consecutive-error and total-lost tallies. If no
															// data chunk has been written since STREQULIST,
															// STSPEEDTES goes to the sender and the break leaves
															// the chunk loop.
															if (message == null)
															{
																SelmeVex_Lib.UtilityVarie.log("Errore ricezione pacchetto", "log");
																this.Contatto();

																errAttempt = errAttempt + 1;
																errLoop = errLoop + 1;
																if (this._firstPacket)
																{
																	speed_attempt = speed_attempt + 1;
																	SelmeVex_Lib.UtilityVarie.log("Primo pacchetto: ripetere SPEED TEST!","log");
																	this._errReceiveSync = 0;
																	errAttempt = 0;
																	msg = "STSPEEDTES";
																	this.SendSync(msg);
																	break;
																}
															}
															else
															{
																// Pacchetto ricevuto
																this._errReceiveSync = 0;
																errAttempt = 0;
																// A reply carries its chunk number in the first 10
																// characters. ABORTTRANS and SENFAKEMSG can arrive
																// there instead and leave the counter unchanged. Any
																// other non-numeric text makes ToInt32 throw, and
																// the general catch counts that as an error.
																msg = SelmeVex_Lib.UtilityVarie.TrimUDPMsg(Encoding.UTF8.GetString(message));

																switch (msg.Substring(0, 10).Trim())
																{
																	case "ABORTTRANS":
																		GlobalVariables.Fmain.Interrompi("AB", "Trasmissione interrotta");
																		break;
																	case "SENFAKEMSG":
																		SelmeVex_Lib.UtilityVarie.log("FAKE MESSAGE RECEIVED!", "log");
																		break;
																	default:
																		progr = System.Convert.ToInt32(msg.Substring(0, 10).Trim());

																		// Only the reply for the chunk just requested is
																		// used. A reply with another number counts as lost,
																		// and the same chunk is requested again.
																		if (progr == progr_chunk_loop)
																		{
																			GlobalVariables.Fmain.UpdateProgressBar(progr, GlobalVariables.Fmain._FInfo._NumChunk, numfiles);
																			GlobalVariables.Fmain.UpdateLabelVelocity(this._Inizio_Invio_file, progr);

																			// Progress counts payload bytes: the datagram length
																			// minus the 10-byte number header.
																			this._byte_send_file = this._byte_send_file + message.Length - 10;
																			GlobalVariables.Fmain.UpdateTotalProgressBar(this._Inizio_Invio_lista, GlobalVariables._byte_send_prog + this._byte_send_file, GlobalVariables._size_transfer_total);
																			// '*CHKOK*' is 7 characters, so the reply must be at
																			// least 17 characters long to hold it after the
																			// number.
																			if (msg.Length >= 17)
																			{
																				hash_server = msg.Substring(10, 7);
																			}
																			else
																			{
																				hash_server = "";
																			}

																			// Block matched: the bytes already read from the
																			// existing file are written to .partial, and the
																			// counter jumps 10 chunks. Past the end, the counter
																			// moves beyond the last chunk and progr takes the
																			// last number so the completion step runs. Example:
																			// 25 chunks with a block at 21 gives 31 > 25, so the
																			// counter becomes 26 and progr 25.
																			if (hash_server == "*CHKOK*")
																			{
																				GlobalVariables.Fmain._FInfo._File_writer.Write(chunck);
																				if ((progr_chunk_loop + 10)  > GlobalVariables.Fmain._FInfo._NumChunk)
																				{
																					progr_chunk_loop = GlobalVariables.Fmain._FInfo._NumChunk + 1;
																					progr = GlobalVariables.Fmain._FInfo._NumChunk;
																				}
																				else
																				{
																					progr_chunk_loop = progr_chunk_loop + 10;
																				}
																			}
																			else
																			{
																				// Single chunk: the last one is cut to the file's
																				// remaining length, so nothing beyond the file size
																				// is written. Example: 25,001 bytes at chunk length
																				// 1000 keeps 25,001 − 25,000 = 1 byte of chunk 26.
																				if (progr_chunk_loop == GlobalVariables.Fmain._FInfo._NumChunk)
																				{
																					int ultimo_chunk_size = (int)(GlobalVariables.Fmain._FInfo._size - ((long)(progr_chunk_loop - 1) * GlobalVariables._chunk_lenght));
																					GlobalVariables.Fmain._FInfo._File_writer.Write(message.Skip(10).Take(ultimo_chunk_size).ToArray());
																				}
																				else
																				{
																					GlobalVariables.Fmain._FInfo._File_writer.Write(message.Skip(10).Take(message.Length - 10).ToArray());
																				}
																				this._firstPacket = false;
																				progr_chunk_loop = progr_chunk_loop + 1;
																			}
																			// Published so other code can see how far the
																			// current file has come.
																			this._num_prog_chunk = progr_chunk_loop;

																			SelmeVex_Lib.UtilityVarie.log("PB CHUNK " + progr + " / " + GlobalVariables.Fmain._FInfo._NumChunk, "log");
																			
																			//Ho ricevuto l'ultimo pacchetto
																			if (progr == GlobalVariables.Fmain._FInfo._NumChunk)
																			{
																				// Last chunk handled: the reader and writer are
																				// closed, .partial goes to replacefile with the
																				// destination, and the destination's checksum is
																				// compared with the hash from STREQUFILE.
																				try
																				{
																					SelmeVex_Lib.UtilityVarie.log("Save " + nomefile,"log");
																					DateTime tempoTransferimento = DateTime.Now;
																					if (GlobalVariables.Fmain._FInfo._File_reader != null) { GlobalVariables.Fmain._FInfo._File_reader.Close(); };
																					if (GlobalVariables.Fmain._FInfo._File_writer != null)
																					{
																						GlobalVariables.Fmain._FInfo._File_writer.Flush();
																						GlobalVariables.Fmain._FInfo._File_writer.Close();
																						SelmeVex_Lib.UtilityVarie.replacefile(nomefile, nomefile_patial);
																					}

																					string result_hash = SelmeVex_Lib.UtilityVarie.ChecksumFile(nomefile);

																					if (result_hash == GlobalVariables.Fmain._FInfo._ChecksumFile)
																					{
																						DateTime fineSalvataggio = DateTime.Now;
																						TimeSpan diffdownload = tempoTransferimento - this._Inizio_Invio_file;
																						TimeSpan diffsave = fineSalvataggio - tempoTransferimento;

																						double ms_d = diffdownload.TotalMilliseconds;
																						// Convert.ToInt32 rounds to the nearest value.
																						// Example: 125,400 ms gives 125 s and 400 ms, logged
																						// as 2:5,400. The average speed is the size in KB
																						// divided by those whole seconds.
																						int sec_d = Convert.ToInt32(ms_d / 1000);
																						int sec_d_ms = Convert.ToInt32(ms_d % 1000);
																						int sec_d_min = sec_d / 60;
																						int sec_d_sec = sec_d % 60;
																						double file_vel = sz_k / sec_d;

																						int sec_s = Convert.ToInt32(diffsave.TotalMilliseconds / 1000);
																						int sec_s_ms = Convert.ToInt32(diffsave.TotalMilliseconds % 1000);
																						int sec_s_min = sec_s / 60;
																						int sec_s_sec = sec_s % 60;

																						// Example: 3 lost replies over 150 chunks gives 2.00
																						// %.
																						double percent_lost_chunk = errLoop * 100.0 / GlobalVariables.Fmain._FInfo._NumChunk;

																						//Invio esito positivo
																						start_file_num = 1;
																						// The sender records this OK through its CHECKSUMFI
																						// handler.
																						msg = "CHECKSUMFI" + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._Prog.ToString(), "PROGRFILES") + "OK";
																						this.SendSync(msg);
																						GlobalVariables.Fmain.writestat(SelmeVex_Lib.UtilityVarie.ReplaceIniSpecialChars(GlobalVariables.Fmain._FInfo._NameFileDest), "OK");
																						SelmeVex_Lib.UtilityVarie.log("[ Statistiche ]", "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Nome file : " + GlobalVariables.Fmain._FInfo._NameFileDest, "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Peso file : " + sz_m.ToString("0.00") + " M ( " + sz_k + " Kb )", "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Tempo trasferimento :" + sec_d_min + ":" + sec_d_sec + "," + sec_d_ms , "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Velocita media :" + file_vel.ToString("0.00") + " KB/s", "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Tempo salvataggio :" + sec_s_min + ":" + sec_s_sec + "," + sec_s_ms, "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Chunk lenght : " + GlobalVariables._chunk_lenght, "stat");
																						SelmeVex_Lib.UtilityVarie.log(" - Pacchetti persi :" + errLoop + "/" + GlobalVariables.Fmain._FInfo._NumChunk + " ( " + percent_lost_chunk.ToString("0.00") + " %)", "stat");
																					}
																					else
																					{
																						// Mismatch: the file is requested again until
																						// start_file_num exceeds 3, giving three attempts in
																						// all, after which the sender is told KO. Either
																						// continue re-tests the chunk loop, which ends
																						// because the counter is already past the last
																						// chunk. The decremented i then makes the for loop
																						// request the same index again.
																						SelmeVex_Lib.UtilityVarie.deleteFile(nomefile_patial);
																						start_file_num = start_file_num + 1;

																						SelmeVex_Lib.UtilityVarie.log("Error Chechksum :" + result_hash + "<>" + GlobalVariables.Fmain._FInfo._ChecksumFile, "log");
																						if (start_file_num > 3)
																						{
																							msg = "CHECKSUMFI" + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._Prog.ToString(), "PROGRFILES") + "KO";
																							this.SendSync(msg);
																							GlobalVariables.Fmain.writestat(SelmeVex_Lib.UtilityVarie.ReplaceIniSpecialChars(GlobalVariables.Fmain._FInfo._NameFileDest), "KO|Chechksum Failed");
																							continue;
																						}
																						else
																						{
																							//Retry
																							i--;
																							continue;

																						}
																					}
																				}
																				catch (Exception err)
																				{
																					// MSGFROMPER0 makes the peer abort with this error
																					// text, then this side aborts as well.
																					this.SendSync("MSGFROMPER0" + err.Message);
																					SelmeVex_Lib.UtilityVarie.deleteFile(nomefile_patial);
																					SelmeVex_Lib.UtilityVarie.log("Error saving file :  " + err.ToString(),"log");
																					GlobalVariables.Fmain.Interrompi("ER", "Errore salvataggio file");
																				}
																			}
																		}
																		else
																		{
																			// The same chunk is requested again on the next pass
																			// without a pause, because errAttempt was reset when
																			// the reply arrived.
																			errLoop = errLoop + 1;
																			SelmeVex_Lib.UtilityVarie.log("NUMERO CHUNK ERRATO  ->" + progr + " <> " + progr_chunk_loop + "<-","log");
																		}
																		break;
																}
															}

														}
														catch (SocketException err)
														{
															errAttempt = errAttempt + 1;
															errLoop = errLoop + 1;
															SelmeVex_Lib.UtilityVarie.log("PB SOCKET ERROR RECEIVE FILE " + err.ToString() + " -> " + this._endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")", "log");
														}

														catch (Exception err)
														{																
															errAttempt = errAttempt + 1;
															errLoop = errLoop + 1;
															SelmeVex_Lib.UtilityVarie.log("PB ERROR RECEIVE FILE " + err.ToString() + " -> " + this._endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")", "log");

														}

														// After every pass, pending abort requests are
														// checked, then consecutive errors decide. Under 5
														// errors, it pauses 100 ms and sends a filler before
														// retrying the same chunk. At 5 it restarts the
														// speed test, as long as fewer than two restarts
														// have happened for this list. Beyond that it closes
														// the files, deletes .partial, stops receiving and
														// reports the failure.
														GlobalVariables.Fmain.Cotroll_abort_transfer();
														if (errAttempt > 0)
														{
															if (errAttempt < 5)
															{
																Thread.Sleep(100);
																this.Resuming_connection();
																SelmeVex_Lib.UtilityVarie.log("Errore ricezione chunk [" + progr_chunk_loop + "] tentativo " + errAttempt, "log");
															}
															else
															{
																if (speed_attempt < 2)
																{
																	speed_attempt = speed_attempt + 1;
																	SelmeVex_Lib.UtilityVarie.log("Ripetere Speed Test!", "log");
																	this._errReceiveSync = 0;
																	errAttempt = 0;
																	msg = "STSPEEDTES";
																	this.SendSync(msg);
																	break;
																}
																else
																{
																	GlobalVariables.Fmain._FInfo._File_writer.Close();
																	if (GlobalVariables.Fmain._FInfo._File_reader != null) { GlobalVariables.Fmain._FInfo._File_reader.Close(); }
																	SelmeVex_Lib.UtilityVarie.deleteFile(nomefile_patial);

																	// StopReceive also ends this chunk loop, whose
																	// condition checks _stop, and keeps the callback
																	// from re-arming.
																	this.StopReceive();
																	GlobalVariables.Fmain.writestat(SelmeVex_Lib.UtilityVarie.ReplaceIniSpecialChars(GlobalVariables.Fmain._FInfo._NameFileDest), "KO|" + message_err);
																	SelmeVex_Lib.UtilityVarie.log("Errore ricezione chiusura applicazione", "log");
																	message_err = "Connessione interrotta!";
																	this.SendSync("MSGFROMPER0" + message_err);
																	GlobalVariables.Fmain.Interrompi("ER", "Errore ricezione file");
																}
															}
														}
													}

													#endregion
													// STSPEEDTES here means the chunk loop was left to
													// restart the speed test, so the for loop is left as
													// well.
													if (msg == "STSPEEDTES")
													{
														// La lista riparte da capo quando il mittente la rimanda dopo il test
														GlobalVariables.Fmain._FInfo._File_writer.Close();
														if (GlobalVariables.Fmain._FInfo._File_reader != null) { GlobalVariables.Fmain._FInfo._File_reader.Close(); }
														break;
													}
												}
												else
												{
													// Destination not accessible: the sender is told
													// with ERRACCFILE and the path, and the file is
													// marked KO locally with the stored error text.
													this.SendSync("ERRACCFILE" + SelmeVex_Lib.UtilityVarie.format_send(GlobalVariables.Fmain._FInfo._NameFileDest,"PATH"));
													SelmeVex_Lib.UtilityVarie.log(message_err + ":" + nomefile, "log");
													GlobalVariables.Fmain.writestat(SelmeVex_Lib.UtilityVarie.ReplaceIniSpecialChars(GlobalVariables.Fmain._FInfo._NameFileDest), "KO|" + message_err);										
												}
											}
											else
											{
												SelmeVex_Lib.UtilityVarie.log(message_err + ":" + nomefile, "log");
											}
										}
									}
									else
									{
										// No file details after two receives: the session is ended
										// and the for loop is left. The closing exchange below
										// still runs.
										GlobalVariables.Fmain.Interrompi("ER", "Errore ricezione info file");
										break;
									}

									#endregion Ottengo informazioni file richiesto
									// Aggiorno progress bar totale
									GlobalVariables._byte_send_prog = GlobalVariables._byte_send_prog + GlobalVariables.Fmain._FInfo._size;
									// Each index adds its file size to the running total once it
									// is done, so the overall bar advances whatever the outcome.
									GlobalVariables.Fmain.UpdateTotalProgressBar(this._Inizio_Invio_lista,GlobalVariables._byte_send_prog, GlobalVariables._size_transfer_total);
							
								}

								// Leaves the case without the closing exchange, so the callback
								// re-arms and the re-sent list can arrive.
								if (msg == "STSPEEDTES")
								{
									break;
								}
								// ENDTRANSMI is sent up to three times, each followed by one
								// blocking receive and a 200 ms pause when the reply is not
								// OKIMCLOSIN. The session then ends as OK in every case.
								int attempt_close = 0;
								do
								{
									this.SendSync("ENDTRANSMI");
									
									message_init = this.ReceiveSync();
									// Nessuna risposta entro il timeout: si riprova come per una risposta diversa
									msg = Encoding.UTF8.GetString(message_init ?? new Byte[10]);
									msg = msg.Substring(0, 10).Trim();
									if ((msg != "OKIMCLOSIN"))
									{
										Thread.Sleep(200);
										attempt_close = attempt_close + 1;
									}
								} while ((msg != "OKIMCLOSIN") && (attempt_close < 3));
								GlobalVariables.Fmain.Interrompi("OK", "");
							}
							catch (Exception err)
							{
								SelmeVex_Lib.UtilityVarie.log("Generico " + err.Message, "log");
							}
							break;

						//Invio pacchetto dati
						case "SENDMECHUN":
							// Sender side: the chunk number is 10 characters at offset 10, and an
							// optional MD5 of a ten-chunk block runs from offset 20 up to '|'. The
							// reply starts with the chunk number in the same 10-character field,
							// which the receiver strips.
							progr_chunk = System.Convert.ToInt32(msg.Substring(10, 10).Trim());
							if (msg.IndexOf('|') != -1)
							{
								hash_server = msg.Substring(20,msg.IndexOf('|') - 20).Trim();
							}
							else
							{
								hash_server = null;
							}
							msg = SelmeVex_Lib.UtilityVarie.format_send(progr_chunk.ToString(), "NUMCHUNK");
							message = Encoding.UTF8.GetBytes(msg);
							size = (long)(progr_chunk - 1) * GlobalVariables._chunk_lenght;
							GlobalVariables.Fmain._FInfo._File_reader.BaseStream.Seek(size, System.IO.SeekOrigin.Begin);
							if (hash_server != null)
							{
								// The compared block matches the receiver's: ten chunks, or what
								// remains of the file. A match sends only '*CHKOK*'. Otherwise the
								// reader is rewound and only this one chunk is sent, so the
								// receiver goes on one chunk at a time.
								if (size + (GlobalVariables._chunk_lenght * 10) <= GlobalVariables.Fmain._FInfo._size)
								{
									chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(GlobalVariables._chunk_lenght * 10);
								}
								else
								{
									chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(System.Convert.ToInt32(GlobalVariables.Fmain._FInfo._size - size));
								}
								string hash_file_client = SelmeVex_Lib.UtilityVarie.HashMD5(chunck);
								SelmeVex_Lib.UtilityVarie.log("CONFRONTO " + hash_server + "<->" + hash_file_client ,"log");
								if (hash_file_client == hash_server)
								{
									message = message.Concat(Encoding.UTF8.GetBytes("*CHKOK*")).ToArray();
									SelmeVex_Lib.UtilityVarie.log(" CHKOK ", "log");
								}
								else
								{
									GlobalVariables.Fmain._FInfo._File_reader.BaseStream.Seek(size, System.IO.SeekOrigin.Begin);
									chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(GlobalVariables._chunk_lenght);
									message = message.Concat(chunck).ToArray();
								}
							}
							else
							{
								// Plain request: full chunks except the last, which holds what is
								// left after NumChunk − 1 full ones. Example: a 25,001-byte stream
								// in 26 chunks of 1000 leaves 1 byte for the last.
								if (progr_chunk < GlobalVariables.Fmain._FInfo._NumChunk)
								{
									chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(GlobalVariables._chunk_lenght);
								}
								else
								{
									Int64 streamsize = GlobalVariables.Fmain._FInfo._File_reader.BaseStream.Length - (GlobalVariables._chunk_lenght * (long)(GlobalVariables.Fmain._FInfo._NumChunk - 1));
									chunck = GlobalVariables.Fmain._FInfo._File_reader.ReadBytes(System.Convert.ToInt32(streamsize));
								}
								message = message.Concat(chunck).ToArray();
							}

							SelmeVex_Lib.UtilityVarie.log(" SENDING " + progr_chunk.ToString() + " / " + GlobalVariables.Fmain._FInfo._NumChunk.ToString() + "(" + message.Length + ")" , "log");
							this.SendSync(message);
							GlobalVariables.Fmain.UpdateProgressBar(progr_chunk, GlobalVariables.Fmain._FInfo._NumChunk, GlobalVariables._FileList.Count);
							GlobalVariables.Fmain.UpdateLabelVelocity(this._Inizio_Invio_file, progr_chunk);

							// Progress counts the bytes before this chunk. Example: chunk 26 at a
							// chunk length of 1000 reports 25,000.
							this._byte_send_file = (long)(progr_chunk - 1) * GlobalVariables._chunk_lenght;
							GlobalVariables.Fmain.UpdateTotalProgressBar(this._Inizio_Invio_lista, GlobalVariables._byte_send_prog + this._byte_send_file, GlobalVariables._size_transfer_total);
							break;

						// The receiver has finished the list, so the overall bar is completed,
						// OKIMCLOSIN confirms, and the session ends.
						case "ENDTRANSMI":
							GlobalVariables.Fmain.UpdateTotalProgressBar(this._Inizio_Invio_lista,GlobalVariables._size_transfer_total,GlobalVariables._size_transfer_total);
							this.SendSync("OKIMCLOSIN");
							GlobalVariables.Fmain.Interrompi("OK", "");
							break;

						// One character at offset 10 selects the kind. '0' aborts with the text
						// from offset 11. Any other kind shows that text in a warning box, but
						// only when this side is the caller and
						// CommandLine.Parameters.ShowMessages is set.
						case "MSGFROMPER":
							string type_message = msg.Substring(10, 1);
							string message_show = msg.Substring(11).Trim();
							if (type_message == "0")
							{
								GlobalVariables.Fmain.Interrompi("ER", message_show);
							}
							else
							{
                                if (GlobalVariables.Fmain._caller)
                                {
                                    if (CommandLine.Parameters.ShowMessages)
                                    {
                                        MessageBox.Show(message_show, "Ixlebex CliShare : " + GlobalVariables.Fmain._FInfo._NameFileDest, MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                }
							}
							break;

						case "ABORTTRANS":
							GlobalVariables.Fmain.Interrompi("AB", "Trasmissione interrotta");
							break;

						case "LINETOSLOW":
							GlobalVariables.Fmain.Interrompi("ER", "Velocità linea non idonea");
							break;
					}
				}
				else
				{
					SelmeVex_Lib.UtilityVarie.log("PB RICEVUTO MESSAGGIO NON CONFORME : " + msg, "log");
				}
			}
			catch (SocketException err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB receive socket error :" + this._endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")", "log");
				SelmeVex_Lib.UtilityVarie.log(err.ToString(),"log");
			}
			catch (Exception err)
			{
				SelmeVex_Lib.UtilityVarie.log("PB receive error :" + this._endpoint_peer + "(" + this._UdpChannel.Client.LocalEndPoint + ")", "log");
				SelmeVex_Lib.UtilityVarie.log(err.ToString(),"log");
			}
			// Runs after every datagram, including ones that raised an exception above. The
			// receive is then re-armed unless StopReceive has run; without this re-arm the bus
			// stops listening.
			GlobalVariables.Fmain.Cotroll_abort_transfer();
			if (!this._stop)
			{
				this.Receive();
				return;
			}
			SelmeVex_Lib.UtilityVarie.log("PB Stop Receive","log");
		}
	}
}
