/*
 * Static helpers shared by the program: replacing and deleting files, reading a pipe-separated
 * list of source and destination paths into per-file records, MD5 hex hashing, appending to an
 * optional log file, padding message fields to fixed widths, and small string and byte helpers.
 * The list readers report progress and missing files through GlobalVariables.Fmain. The log method
 * reads CommandLine.Parameters on every call, so both must be set up before these methods run. The
 * file replace, file delete and log methods catch failures instead of throwing them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.IO;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace SelmeVex
{
    class UtilityVarie
    {
        internal static bool replacefile(string oldfilename, string newfilename)
        {
            bool result = false;
            // The old file is deleted before the move, so if Delete succeeds and Move fails,
            // oldfilename no longer exists and the method returns false.
            try
            {
                File.Delete(oldfilename);
                File.Move(newfilename, oldfilename);
                result = true;
            }
            catch (Exception error)
            {
                UtilityVarie.log("Errore sostituzione file " + oldfilename + ": " + error.Message);
            }

            return result;
        }
        internal static bool deleteFile(string filename)
        {
            // Returns true only when File.Delete completes. Any exception is logged with the file
            // name and turned into false.
            bool result = false;
            try
            {
                File.Delete(filename);
                result = true;
            }
            catch (Exception error)
            {
                UtilityVarie.log("Errore eliminazione file parziale "+filename+": " + error.Message);
            }

            return result;
        }

        internal static string TrimUDPMsg(string UDPMsg)
        {
            // Only NUL characters at the two ends are removed. NULs inside the text and ordinary
            // spaces are kept.
            return UDPMsg.Trim('\0');
        }

        internal static string ReplaceIniSpecialChars(string sString)
        {
            string result = sString;
            result = result.Replace("]", "&#93");
            result = result.Replace("[", "&#91");
            result = result.Replace("=", "&#61");
            // Expects a non-empty string, since Substring(0, 1) throws on an empty one. Quotes are
            // encoded only when the value both starts and ends with one, and then every quote is
            // replaced: "a=b" in quotes becomes &#34a&#61b&#34.
            if ((result.Substring(0, 1) == "\"") && (result.Substring(result.Length - 1, 1) == "\""))
            {
                result = result.Replace("\"", "&#34");
            }
            return result;
        }


        internal static List<FInfo> readFileList(string Filename)
        {
            // Counts the listed files that do not exist on disk, and numbers the found files from
            // 0 in the order they are read.
            int numerrorifile = 0;
            int _progrfile = 0;
            UtilityVarie.log("Inizio Caricamento lista file", "log");
            GlobalVariables.Fmain.UpdateLabelStatus("Lettura informazioni file..");
            List<FInfo> _Flist = new List<FInfo>();
            using (StreamReader SrFileList = new StreamReader(Filename))
            {
                string sString;
                do
                {
                    // Sends READLFILES on every pass of the loop while the peer bus is connected,
                    // including the last pass that reaches the end of the file.
                    if ((GlobalVariables.Fmain._connector != null) && (GlobalVariables.Fmain._connector._peerBus != null) && (GlobalVariables.Fmain._connector._peerBus._connected))
                    {
                        GlobalVariables.Fmain._connector._peerBus.SendSync("READLFILES", true, false);
                    }
                    
                    sString = SrFileList.ReadLine();
                    // Reading stops at the first empty line as well as at the end of the file, so
                    // any lines after a blank one are ignored.
                    if ((sString != "") && (sString != null))
                    {
                        FInfo singoloFile = new FInfo();
                        string[] SplitString = sString.Split('|');

                        // Each line is expected as source|destination. A line without a '|' makes
                        // SplitString[1] throw when the source file exists.
                        if (File.Exists(SplitString[0]))
                        {
                            singoloFile._NameFileOrig = SplitString[0];
                            singoloFile._NameFileDest = SplitString[1];
                            // The MD5 hash reads the whole source file, so loading the list costs
                            // time in proportion to the total file size.
                            singoloFile._ChecksumFile = ChecksumFile(SplitString[0]);
                            singoloFile._Prog = _progrfile;
                            singoloFile._Info = new FileInfo(SplitString[0]);
                            singoloFile._size = singoloFile._Info.Length;
                            // Ceiling division. With a chunk length of 1000 and a file of 2500
                            // bytes, 2500 / 1000 gives 2 and the remainder 500 adds one, so 3
                            // chunks. An empty file gets 0 chunks.
                            int _numchunk = Convert.ToInt32(singoloFile._Info.Length / GlobalVariables._chunk_lenght);
                            if ((singoloFile._Info.Length % GlobalVariables._chunk_lenght) > 0) _numchunk++;
                            singoloFile._NumChunk = _numchunk;
                            _Flist.Add(singoloFile);
                            _progrfile++;
                        }
                        else
                        {
                            numerrorifile++;
                            // The missing path is escaped with ReplaceIniSpecialChars because it
                            // is written as a status key.
                            GlobalVariables.Fmain.writestat(UtilityVarie.ReplaceIniSpecialChars(SplitString[0]), "KO|File inesistente");
                        }
                    }

                } while ((sString != null) && (sString != ""));
            }
            UtilityVarie.log("Fine Caricamento lista file", "log");
            // The missing-file count is written even when it is 0.
            GlobalVariables.Fmain.writestat("filesnotfounded", numerrorifile.ToString());


            return _Flist;
        }

        /// <summary>
        /// Parses the list the same way as readFileList, with the same stop at the first blank
        /// line, but keeps only the two names. It computes no checksum, size or chunk count and
        /// sends no bus message.
        /// </summary>
        internal static List<InfoFileName> readFileListFF(string Filename)
        {
            int numerrorifile = 0;
            UtilityVarie.log("Inizio Caricamento lista", "log");
            List<InfoFileName> _Flist = new List<InfoFileName>();
            using (StreamReader SrFileList = new StreamReader(Filename))
            {
                string sString;
                do
                {
                    
                    sString = SrFileList.ReadLine();
                    if ((sString != "") && (sString != null))
                    {
                        InfoFileName singoloFile = new InfoFileName();
                        string[] SplitString = sString.Split('|');

                        if (File.Exists(SplitString[0]))
                        {
                            singoloFile._original_name = SplitString[0];
                            singoloFile._destination_name = SplitString[1];
                            _Flist.Add(singoloFile);
                        }
                        else
                        {
                            numerrorifile++;
                            GlobalVariables.Fmain.writestat(UtilityVarie.ReplaceIniSpecialChars(SplitString[0]), "KO|File inesistente");
                        }
                    }

                } while ((sString != null) && (sString != ""));
            }
            UtilityVarie.log("Fine Caricamento lista", "log");
            GlobalVariables.Fmain.writestat("filesnotfounded", numerrorifile.ToString());


            return _Flist;
        }


        /// <summary>
        /// Returns the machine-wide application data folder, shared by all users.
        /// </summary>
        internal static string getProgramDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Returns the MD5 checksum of a file as a hexadecimal string
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        internal static string ChecksumFile(string filename)
        {
            // Streams the file through MD5 and returns 32 uppercase hex characters, two for each
            // of the 16 hash bytes.
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(filename))
                {
                    byte[] checksum = md5.ComputeHash(stream);
                    StringBuilder result = new StringBuilder();
                    for (int i = 0; i < checksum.Length; i++)
                    {
                        result.Append(checksum[i].ToString("X2"));
                    }
                    return result.ToString();
                }
            }
        }

        internal static string HashMD5(byte[] buffer)
        {
            // Same 32-character uppercase hex format as ChecksumFile, computed over an in-memory
            // buffer.
            byte[] checksum = MD5.Create().ComputeHash(buffer);
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < checksum.Length; i++)
            {
                result.Append(checksum[i].ToString("X2"));
            }
            return result.ToString();
        }

        internal static string HashMD5(string input)
        {
            // Create a new instance of the MD5 object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(input);

            // The string is hashed as its UTF-8 bytes, so the same text always gives the same hex
            // digest as HashMD5 called on those bytes.
            byte[] checksum = md5Hasher.ComputeHash(data);
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < checksum.Length; i++)
            {
                result.Append(checksum[i].ToString("X2"));
            }
            return result.ToString();
        }

        internal static void log(string msg, string tipolog = "log")
        {
            // Does nothing unless logging is enabled on the command line.
            if (CommandLine.Parameters.Logging == true)
            {
                string _fullname = "";
                // The folder and the file name are joined by plain concatenation, so the folder
                // value must already end with a path separator.
                if (CommandLine.Parameters.Logfolder != "")
                {
                    _fullname = CommandLine.Parameters.Logfolder;
                }
                else
                {
                    _fullname = GlobalVariables._default_log_path;
                }
                if (CommandLine.Parameters.Logfilename != "")
                {
                    _fullname += CommandLine.Parameters.Logfilename;
                }
                else
                {
                    // Without an explicit file name, the name is built from the GID parameter: a
                    // GID of 7 gives 7_log.txt inside the folder.
                    _fullname = _fullname + CommandLine.Parameters.GID + "_log.txt";
                }

                DateTime aDate = DateTime.Now;
                string log = aDate.ToString("dd-MM-yyyy H:mm:ss") + " " + msg;
                try
                {
                    // The file is opened in append mode on every call and closed right after. Any
                    // failure to write is swallowed so that logging never stops the caller.
                    StreamWriter srLogFile = new StreamWriter(_fullname, true);
                    srLogFile.WriteLine(log);
                    srLogFile.Flush();
                    srLogFile.Close();
                }
                catch { }
            }
        }

        internal static string format_send(string stringa, string tipo)
        {
            // Right-pads the value with spaces to the fixed width of its field type, e.g. PORT
            // "80" becomes "80" followed by three spaces. Longer values are returned untruncated,
            // and an unknown tipo returns the value unchanged.
            string msg = stringa;
            switch (tipo)
            {
                case "IP":
                    for (int x = msg.Length; x < 15; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "ID":
                    for (int x = msg.Length; x < 60; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "PORT":
                    for (int x = msg.Length; x < 5; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "MSG":
                    for (int x = msg.Length; x < 150; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "NUMCHUNK":
                    for (int x = msg.Length; x < 10; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "PROGRFILES":
                    for (int x = msg.Length; x < 6; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "FILESIZE":
                    for (int x = msg.Length; x < 10; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "PATH":
                    // The PATH width is not a constant here: it comes from
                    // GlobalVariables._MaxPathLength.
                    for (int x = msg.Length; x < GlobalVariables._MaxPathLength; x++)
                    {
                        msg += " ";
                    }
                    break;
                case "HASH":
                    // 32 matches the length of the hex strings produced by the MD5 helpers above.
                    for (int x = msg.Length; x < 32; x++)
                    {
                        msg += " ";
                    }
                    break;
            }
            return msg;
        }



        internal static string get_cmd(string msg)
        {
            // The command is the first 10 characters of a message. Messages shorter than 10
            // characters make Substring throw.
            return msg.Substring(0, 10);
        }

        internal static byte[] control_packed_size(byte[] pk)
        {
            byte[] retPk;
            if (pk.Length < GlobalVariables._minimumPackedSize)
            {
                retPk = new byte[GlobalVariables._minimumPackedSize];
                // The padding byte is the ASCII digit '0' (48), not a zero byte. A 3-byte packet
                // with a minimum of 8 gives its 3 bytes followed by five 48s.
                byte zero = Convert.ToByte('0');
                for (int i = 0; i < GlobalVariables._minimumPackedSize; i++)
                {
                    if (i<pk.Length)
                    {
                        retPk[i] = pk[i];
                    }
                    else
                    {
                        retPk[i] = zero;
                    }
                }
            }
            else
            {
                // Packets that already reach the minimum size are returned as the same array
                // instance, not as a copy.
                retPk = pk;
            }
            return retPk;
        }
        internal static bool IsUNCPath(string pathToCheck)
        {
            // A path counts as UNC when it starts with two backslashes.
            return pathToCheck.StartsWith(@"\\");
        }
        internal static string getUNCPath(string path)
        {
            return path.Substring(0, path.LastIndexOf('\\') + 1);
        }
    }
}
