/*
 * Runs a small transfer window: once the command-line parameters pass their check, it resolves the
 * server, opens a Connector to the remote peer, and reports progress both on screen and into an
 * INI stat file keyed by the session GUID. Most public methods can be called from any thread,
 * because each one re-invokes itself synchronously on the UI dispatcher before it touches controls
 * or files. Interrompi is the common exit: it tells the peer to close, records status DONE with a
 * result code and message, and then Chiudi logs out of the server bus and closes the window. An
 * outside process can ask for that exit by writing action AB into the stat file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Principal;

namespace SelmeVex
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stat file handle. It is created in RunConnectProcedure only when both a log folder and a
        /// stat file name are given. While it is null, writestat does nothing and
        /// Cotroll_abort_transfer returns at once.
        /// </summary>
        private IniFile _FStat = null;

        /// <summary>
        /// Set from the GID parameter in RunConnectProcedure. Its string form is the group under
        /// which every stat value is written and the abort action is read.
        /// </summary>
        public Guid _ID { get; set; }          // ident univoco nella tabella _Sessions


        /// <summary>
        /// Interrompi sets it to true only when a connector exists, Cotroll_abort_transfer when the
        /// stat file holds action "AB"; nothing sets it back to false.
        /// </summary>
        public bool _abort { get; set; }                        // utilizzato per bloccare tutto e lasciare il frm aperto per la comunicazione del messaggio utente

        /// <summary>
        /// Per-file transfer data read here for the chunk count (_NumChunk), the byte size (_size)
        /// and the zero-based file index (_Prog).
        /// </summary>
        public FInfo _FInfo = new FInfo();
        /// <summary>
        /// Created only in RunConnectProcedure. While it is null, Interrompi and Chiudi skip the
        /// peer close and the server logout.
        /// </summary>
        public Connector _connector;

        private int _nProcessID;
        /// <summary>
        /// Copied from the Caller parameter. It decides the debug window height, whether the close
        /// button shows, whether PART_CLOSE_Click aborts, and whether Chiudi may show a message
        /// box.
        /// </summary>
        public bool _caller { get; set; }



        ///variabile di stato che mi dice  se va bene o no l'avvio dell'applicazione
        private bool _parametersOK
        {
            get;
        }
        public string _NomeFile { get; set; }


        public bool _void_list { get; set; }       // rott'è se all'inizio la lista è vuota perchè molti files verranno copiati nella directory di destinazione




        public MainWindow()
        {
            _void_list = true;

            // The version is read before the parameter check so that the Loaded title and the
            // VERSION stat entry can use it.
            GlobalVariables._Program_Version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;


            _parametersOK = CommandLine.CheckParameters();

            // The window starts hidden and out of the taskbar. Only the Show parameter makes it
            // visible.
            ShowInTaskbar = false;
            Visibility = Visibility.Hidden;

          

            GlobalVariables._chunk_lenght = ChunkSpeed.Fast;

            if (_parametersOK)
            {
                if (CommandLine.Parameters.ServerNatPortTCP != "")              // Porta TCP che devo utilizzare per il trasferimento dirtto  (anche nelle connessioni NAT punzonate con successo)
                {

                    // When the text is not a number, TryParse writes 0 into the global port,
                    // replacing any earlier value.
                    Int32.TryParse(CommandLine.Parameters.ServerNatPortTCP, out GlobalVariables._ServerNatPortTCP);
                }
                if (CommandLine.Parameters.ServerNatPortUDP != "")              // Porta UDP che serve per il NAT PUNCHING 
                {

                    Int32.TryParse(CommandLine.Parameters.ServerNatPortUDP, out GlobalVariables._ServerNatPortUDP);
                }


                UtilityVarie.log("Chk OK!", "log");
                // The global reference is published before InitializeComponent so that other code
                // can reach this window through GlobalVariables.Fmain.
                GlobalVariables.Fmain = this;
                _caller = CommandLine.Parameters.Caller;
                _nProcessID = Process.GetCurrentProcess().Id;
                _abort = false;
                InitializeComponent();

                    l_stato.Content = "";
                    l_velocita.Content = "";
                    l_size.Content = "";
                    l_filename.Content = "";
                l_time_remaning.Content = "";

                b_close.Visibility = Visibility.Hidden;           // di default la X è hidden

                // In visible mode the constructor does not start the connection. It starts from
                // Fmain_Loaded when that event is raised.
                if (CommandLine.Parameters.Show)          // modalità debug nascosta con parametro /s
                {
                    ShowInTaskbar = true;
                    Visibility = Visibility.Visible;

                    if (!_caller)                    // chiamantente non asso
                    {
                        

                        // Non-caller windows use the shorter height of 160 and never show the
                        // close button. Caller windows use 200 and show it.
                        Fmain.Height = 160;
                        b_close.Visibility = Visibility.Hidden;            // invisibile il pulsante di cancellazione della funzione
                    }
                    else
                    {
                        Fmain.Height = 200;
                        b_close.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // In hidden mode the connect procedure runs directly from the constructor,
                    // after the controls exist.
                    RunConnectProcedure();
                }
            }
            else
            {
                // When the parameter check fails, InitializeComponent is never called, so the
                // labels and progress bars stay uncreated.
                this.Close();
            }
        }

        ~MainWindow()
        {
            _connector = null;
        }

        /// <summary>
        /// Returns "" when no config file name was given or the file does not exist. Otherwise it
        /// returns whatever IniReadValue gives for the two arguments. Unlike the writers, it does
        /// not switch to the UI thread.
        /// </summary>
        public string readconfig(string key, string value)
        {
            string retval = "";

            if (CommandLine.Parameters.Configfilename != "" && File.Exists(CommandLine.Parameters.Configfilename))
            {
                
                    // presente chiave di stato
                    var _tFConfig = new IniFile(CommandLine.Parameters.Configfilename);
                    if (_tFConfig != null)
                    {
                        retval = _tFConfig.IniReadValue(key, value);
                    }
            }

            return retval;
        }


        /// <summary>
        /// Writes only to an existing config file, and always under the fixed group "P2P". If the
        /// file is missing, nothing is created.
        /// </summary>
        public void writeconfig(string key, string value)
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<string, string>(writeconfig), key, value);
                return;
            }

            if (CommandLine.Parameters.Configfilename != "" && File.Exists(CommandLine.Parameters.Configfilename))
            {
               
                    // presente chiave di stato
                    var _tFConfig = new IniFile(CommandLine.Parameters.Configfilename);
                    if (_tFConfig != null)
                    {
                        _tFConfig.IniWriteValue("P2P", key, value);
                     
                    }
             
            }
        }



        /// <summary>
        /// Each write first stamps "lastwrite" with the current time and then stores the key, both
        /// under the session GUID. A reader can therefore tell how fresh the values are. Without a
        /// stat file the call does nothing.
        /// </summary>
        public void writestat(string key, string value)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                this.Dispatcher.Invoke(new Action<string, string>(writestat), key, value);
                return;
            }

            if (_FStat != null)
            {
                string tKey = _ID.ToString();
                _FStat.IniWriteValue(tKey, "lastwrite", DateTime.Now.ToString("yyyyMMddHmmss"));
                _FStat.IniWriteValue(tKey, key, value);
            }
        }

        /// <summary>
        /// Polled from outside the UI thread. The read runs on the dispatcher, so it is serialized
        /// with writestat. Any action other than "AB" is ignored.
        /// </summary>
        public void Cotroll_abort_transfer()
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                this.Dispatcher.Invoke(new Action(Cotroll_abort_transfer));
                return;
            }

            if (_FStat == null)
            {
                return;
            }

            // va chiamato da un thread appena avviato per controllare lo stato dall'esterno e se il chiamante  scrive su file di stato l'abort  //lo prendo e me ne esco
            string Raction = _FStat.IniReadValue(_ID.ToString(), "action");
            if (Raction == "AB")
            {
                _abort = true;
                Interrompi ("AB", "Operazione interrotta");
            }
        }



        /// <summary>
        /// A non-empty msg shows a box only when this process is the caller and ShowMessages is
        /// set. Interrompi calls this with no message, so that path never shows a box.
        /// </summary>
        public void Chiudi(string msg = "")
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<string>(Chiudi), msg);
                return;
            }

            if (msg != "" && _caller && CommandLine.Parameters.ShowMessages)
            {
                MessageBox.Show(msg, "Ixlebex File Transfer", MessageBoxButton.OK, MessageBoxImage.Information);   // mostro messaggio di terminazione con Kind=success
            }


            if (_connector != null)
            {
                if (_connector._serverBusTCP != null)
                {
                    // The server bus is logged out before Close, so the server is told this
                    // session is over even when no peer bus was opened.
                    _connector._serverBusTCP.LogoutServer();
                }
                UtilityVarie.log("Chiusura applicazione", "log");
                
            }


            this.Close();
        }

     

        /// <summary>
        /// Safe to call before a connector exists. In that case it still writes the three stat
        /// values, logs and closes; it only skips the peer close message and the _abort flag.
        /// </summary>
        public void Interrompi(string result, string msg)                             // ER errore tecnico, AB abrtita dall'utente, BU errore di tupo controllabile per quello che vado a trasferire
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                this.Dispatcher.Invoke(new Action<string,string>(Interrompi), result,msg);
                return;
            }

            if (_connector != null) {
                if (_connector._peerBus != null)
                {
                    // The close message goes out before receiving stops, so the peer learns of the
                    // end even though no reply will be read.
                    _connector._peerBus.SendCloseMSG();
                    _connector._peerBus.StopReceive();

                }


                _abort = true;          // serve per fermare ai listener e al restante codice di trasferimento

                
            }
            // The stat values are written before Chiudi closes the window, so an outside reader of
            // the stat file sees the final status, result and message.
            writestat("status", "DONE");
            writestat("result", result);
            writestat("message", msg);

            UtilityVarie.log("Interrompi :" + result + "|" + msg, "log");
    
            Chiudi();
        }


        private void PART_TITLEBAR_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove moves the window while the left button is held, which lets the title bar
            // drag the window.
            DragMove();
        }

        private void PART_CLOSE_Click(object sender, RoutedEventArgs e)
        {
            // The close button aborts only for a caller process. For others the click does
            // nothing.
            if (_caller)
            {
                Interrompi("AB", "Operazione annullata");
            }
        }



        private void PART_MINIMIZE_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }


        #region Modifiche finestra

        /// <summary>
        /// This and the next two label setters can be called from transfer threads. They hop to the
        /// dispatcher and replace the label text.
        /// </summary>
        public void UpdateLabelFilename(string msg)
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<string>(UpdateLabelFilename), msg);
                return;
            }

            l_filename.Content = msg;
        }

        public void UpdateLabelSize(string msg)
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<string>(UpdateLabelSize), msg);
                return;
            }

            l_size.Content = msg;
        }

        public void UpdateLabelStatus(string msg)
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<string>(UpdateLabelStatus), msg);
                return;
            }

            l_stato.Content = msg;
        }

       



        /// <summary>
        /// Estimates speed and time left for the current file. Bytes done are the file size on the
        /// last chunk, and otherwise numero_cunk times the chunk length. Speed is bytes done
        /// divided by seconds since TStart, and time left is the bytes still to send divided by
        /// that speed.
        /// </summary>
        public void UpdateLabelVelocity(DateTime TStart, int numero_cunk)
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<DateTime, int>(UpdateLabelVelocity), TStart, numero_cunk);
                return;
            }

            try { 
                

            // TempRemaning
           TimeSpan TempFase = DateTime.Now - TStart;                     // tempo trascorso dallo start del trasferimento del file
            double SecGiaTrascorsi = TempFase.TotalSeconds;

            double c_pos;
            if(_FInfo._NumChunk == numero_cunk)       // se il chunk attuale è l'ultimo
            {
                c_pos = _FInfo._size;

            }
            else
            {
                c_pos = (double)numero_cunk * GlobalVariables._chunk_lenght;
            }

            double tKB = c_pos / 1024;
            double Byte_Sec_Att = c_pos / SecGiaTrascorsi;            // bytes al secondo 

            double KB_Sec_Att = tKB / SecGiaTrascorsi;                    // KB al secondo 

            // With zero elapsed time or zero bytes, the speed is 0, NaN or Infinity, so
            // Convert.ToInt32 throws OverflowException. The catch below then leaves both the stat
            // values and the label unchanged.
            int rimanente = Convert.ToInt32((_FInfo._size - c_pos) / Byte_Sec_Att);       // tempo rimanente in secondi

                writestat("speed", Byte_Sec_Att.ToString("0"));
                writestat("kbspeed", KB_Sec_Att.ToString("0.0"));
                writestat("eta",rimanente.ToString("0"));
                writestat("filetransfsize", c_pos.ToString());

                


                // Worked example: rimanente 3725 gives minuti 62, secondi 5 and ore 1, and the
                // label shows 01:02:05.
                int minuti = rimanente / 60;
            int secondi = rimanente % 60;
             int ore = minuti / 60;


            l_velocita.Content = KB_Sec_Att.ToString("0.0") + " Kb/s (" + ore.ToString("00") + ":" + (minuti % 60).ToString("00") + ":" + secondi.ToString("00") + ") ";

            }
            catch
            {
                ; // non faccio niente
            }


        }





        /// <summary>
        /// The percentage uses integer division before it becomes a double. For example, posizion
        /// 37 and max 120 give 3700/120 = 30. The file number is _Prog + 1, because _Prog counts
        /// from zero.
        /// </summary>
        public void UpdateProgressBar(int posizion, int max, int numeroFiles)
        {
            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<int, int, int>(UpdateProgressBar), posizion, max, numeroFiles);
                return;
            }

            double RP = (posizion * 100) / max;


            // Only SEND and RECEIVE change the status text. Any other command still updates the
            // bar and the stat value.
            if (CommandLine.Parameters.Command == "SEND")
            {
                l_stato.Content = "Inviato " + RP.ToString("0") + "% (File " + (GlobalVariables.Fmain._FInfo._Prog + 1) + "/" + numeroFiles + ")";
            }

            if (CommandLine.Parameters.Command == "RECEIVE")
            {
                l_stato.Content = "Ricevuto " + RP.ToString("0") + "% (File " + (GlobalVariables.Fmain._FInfo._Prog + 1) + "/" + numeroFiles + ")";
            }


            pb.Value = RP;
            writestat("fileprogress", RP.ToString("0"));
        }







        public void UpdateTotalProgressBar(DateTime TStart, Int64 byte_send, Int64 total_byte)
        {

            if (!Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<DateTime, Int64, Int64>(UpdateTotalProgressBar), TStart, byte_send, total_byte);
                return;
            }

            // Speed and time left are shown only after some bytes have been sent. The total bar
            // and the totalprogress stat are updated on every call.
            if (byte_send > 0)
            {
                writestat("totaltransfsize", byte_send.ToString());
                TimeSpan TempFase = DateTime.Now - TStart;                     // tempo trascorso dallo start del trasferimento del file
                double SecGiaTrascorsi = TempFase.TotalSeconds;
                double Byte_Sec_Att = byte_send / SecGiaTrascorsi;            // bytes al secondo 

                // byte_send / 1024 is integer division. For example, 5,000,000 bytes gives 4882 KB
                // before the division by seconds, unlike the double division in
                // UpdateLabelVelocity.
                double KB_Sec_Att = (byte_send / 1024) / SecGiaTrascorsi;                    // KB al secondo 

                int rimanente = Convert.ToInt32((total_byte - byte_send) / Byte_Sec_Att);       // tempo rimanente in secondi

                int minuti = rimanente / 60;
                int secondi = rimanente % 60;
                int ore = minuti / 60;
            

                l_time_remaning.Content = KB_Sec_Att.ToString("0.0") + " Kb/s ( " + ore.ToString("00") + ":" + (minuti % 60).ToString("00") + ":" + secondi.ToString("00") + " )";

            }

            // Integer percentage of the whole job. For example, 5,000,000 of 20,000,000 bytes
            // gives 25.
            double RP = (byte_send * 100) / total_byte;
               

            pb_total.Value = RP;
            writestat("totalprogress", RP.ToString("0"));
        }







        #endregion






        /// <summary>
        /// Sets up paths and the stat file, checks the command, the optional impersonation, the
        /// file list and the server address, and then asks the Connector to reach the remote peer.
        /// Each failure ends in Interrompi with result "ER", which closes the window.
        /// </summary>
        private void RunConnectProcedure()
        {
            if (_parametersOK)
            {
                GlobalVariables._GUID = CommandLine.Parameters.GID;

                // new Guid throws FormatException when GID is not valid GUID text.
                _ID = new Guid(GlobalVariables._GUID);


                GlobalVariables._program_data_path = UtilityVarie.getProgramDataPath() + "\\IxlebexRemote\\SelmeVex\\";
                GlobalVariables._default_log_path = GlobalVariables._program_data_path + "log\\";


                

                // The default data and log folders are created only when no log folder is given.
                // In that case no stat file is opened either.
                if (CommandLine.Parameters.Logfolder == "")    // se non specificato su cosa deve scrivere scrivo in default
                {
                    if (Directory.Exists(GlobalVariables._program_data_path) == false)
                    {
                        // Try to create the directory.
                        Directory.CreateDirectory(GlobalVariables._program_data_path);
                    }

                    if (Directory.Exists(GlobalVariables._default_log_path) == false)
                    {
                        // Try to create the directory.
                        Directory.CreateDirectory(GlobalVariables._default_log_path);
                    }
                }
                else if(CommandLine.Parameters.Statfilename != "")          // scrivo dentro allo stato del file di ini
                {
                    // The folder and file name are joined by plain concatenation, so Logfolder
                    // must already end with a path separator.
                    _FStat = new IniFile(CommandLine.Parameters.Logfolder +  CommandLine.Parameters.Statfilename);
                

                }

                // Stored only when a stat file was opened above. Otherwise writestat ignores it.
                GlobalVariables.Fmain.writestat("VERSION", GlobalVariables._Program_Version);

               
               
                

                if (CommandLine.checkCMD(CommandLine.Parameters.Command))
                {
                    Boolean tAVanti = true;
                    if (CommandLine.Parameters.IMPUsername != "")
                    {
                        string nameAndReason;

                        GlobalVariables._objImp = MyNetworkUtility.getNetworkImpersonationRights(CommandLine.Parameters.IMPFolder, CommandLine.Parameters.IMPUsername, CommandLine.Parameters.IMPPassword, CommandLine.Parameters.IMPUsername, CommandLine.Parameters.IMPPassword, out nameAndReason);


                        // A failed impersonation is only logged. tAVanti stays true and the
                        // transfer still goes ahead.
                        if (GlobalVariables._objImp == null)
                        {
                            UtilityVarie.log("Error:Impersonation of user faile", "log");
                        }
                    }


                    if (CommandLine.Parameters.Command == "SEND")                  // richiesta invio file: faccio controlli sul file di send 
                    {
                        // A send needs an existing file list. Without one, the procedure stops
                        // here with "ER".
                        if (File.Exists(CommandLine.Parameters.Filelist))
                        {
                            tAVanti = true;
                        }
                        else
                        {
                            Interrompi("ER", "Lista file non presente");
                            tAVanti = false;
                        }
                    }

                    if (tAVanti)
                    {
                        if (CommandLine.Parameters.Server != "")
                        {
                            try
                            {
                                // The server name is resolved to an IP address once, before
                                // connecting. A resolution error ends the session with its
                                // message.
                                GlobalVariables._ServerIP = NetworkingExtensions.ToIPAddress(CommandLine.Parameters.Server, false).ToString();
                            }
                            catch (Exception ex)
                            {
                                Interrompi("ER", ex.Message);
                                return;
                            }

                        }
                            try
                            {
                                // CONN is recorded before the Connector is built, so an outside
                                // reader can see that connecting has started.
                                writestat("Status", "CONN");
                                l_stato.Content = "Procedure preliminari";

                                _connector = new Connector(_ID);
                                _connector.GetAndConnectPeer(CommandLine.Parameters.Remote);
                            }
                            catch (Exception ex)
                            {
                                // The full exception text is shown on the label just before
                                // Interrompi closes the window.
                                l_stato.Content = "Errore : " + ex.ToString();
                                Interrompi("ER", ex.Message);
                            }
                    }
                }
                else
                {
                    Interrompi("ER", "Comando non riconosciuto");
                    return;
                }
            }
            else
            {

                Interrompi("ER", "Errore chk ko!");
            }
        }

        private void Fmain_Initialized(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sets the title with the version and starts the connect procedure, which in visible mode
        /// the constructor leaves to this event.
        /// </summary>
        private void Fmain_Loaded(object sender, RoutedEventArgs e)                // loroutedEvent sulla funzione con routed event
        {
            this.Title = "Ixlebex File Transfer ["+GlobalVariables._Program_Version+"] ";
            
           UtilityVarie.log("Show!", "log");

            RunConnectProcedure();
   
        }

        private void Fmain_Unloaded(object sender, RoutedEventArgs e)
        {
           
        }

      

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Unlike PART_CLOSE_Click, this aborts no matter whether the process is the caller.
            Interrompi("AB", "Operazione annullata");
        }

        private void Fmain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The impersonation handle is released when the window closes. Any error from
                // Dispose is swallowed, so closing is never blocked.
                if (GlobalVariables._objImp != null)
                {
                    GlobalVariables._objImp.Dispose();
                }
            }
            catch
            {
                ;
            }


        }
    }
}
