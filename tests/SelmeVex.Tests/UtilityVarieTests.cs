/*
 * Pins the fixed-width message layouts built with UtilityVarie.format_send to the offsets that the
 * reading side uses. It also checks the short-packet filler, the file checksum, the replacement of
 * a partial file, logging and INI escaping. The log test changes the shared CommandLine.Parameters
 * through CheckParameters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SelmeVex.Tests
{
    public class UtilityVarieTests
    {
        [Fact]
        public void StrequfileFieldsSitAtTheOffsetsTheReceiverReads()
        {
            // The offsets imply these widths: the command takes 10, PROGRFILES 6, NUMCHUNK and
            // each FILESIZE 10, HASH 32, and each PATH GlobalVariables._MaxPathLength. So the
            // second FILESIZE starts at 10+6+10+10+32 = 68, and the first path starts at 78.
            string msg = "STREQUFILE" + UtilityVarie.format_send("3", "PROGRFILES") + UtilityVarie.format_send("12", "NUMCHUNK")
                + UtilityVarie.format_send("393216", "FILESIZE") + UtilityVarie.format_send(new string('A', 32), "HASH")
                + UtilityVarie.format_send("32768", "FILESIZE") + UtilityVarie.format_send("C:\\a.txt", "PATH")
                + UtilityVarie.format_send("D:\\b.txt", "PATH");

            Assert.Equal("STREQUFILE", UtilityVarie.get_cmd(msg));
            Assert.Equal("3", msg.Substring(10, 6).Trim());
            Assert.Equal("12", msg.Substring(16, 10).Trim());
            Assert.Equal("393216", msg.Substring(26, 10).Trim());
            Assert.Equal(new string('A', 32), msg.Substring(36, 32).Trim());
            Assert.Equal("32768", msg.Substring(68, 10).Trim());
            Assert.Equal("C:\\a.txt", msg.Substring(78, GlobalVariables._MaxPathLength).Trim());
            Assert.Equal("D:\\b.txt", msg.Substring(78 + GlobalVariables._MaxPathLength, GlobalVariables._MaxPathLength).Trim());
        }

        [Fact]
        public void DoopepeerFieldsSitAtTheOffsetsTheClientReads()
        {
            string id = Guid.NewGuid().ToString();
            // IP is 15 wide and PORT 5, while the 36-character GUID and the one-letter field are
            // appended as they are. The local IP therefore starts at 10+15+5+36 = 66, and the
            // letter sits at 81.
            string msg = "DOOPEPEER2" + UtilityVarie.format_send("10.1.2.3", "IP") + UtilityVarie.format_send("27101", "PORT")
                + id + UtilityVarie.format_send("192.168.1.20", "IP") + "R";

            Assert.Equal("10.1.2.3", msg.Substring(10, 15).Trim());
            Assert.Equal("27101", msg.Substring(25, 5).Trim());
            Assert.Equal(id, msg.Substring(30, 36).Trim());
            Assert.Equal("192.168.1.20", msg.Substring(66, 15).Trim());
            Assert.Equal("R", msg.Substring(81, 1));
        }

        [Fact]
        public void ShortPacketFillerSurvivesTrim()
        {
            // The 17-byte message is shorter than _minimumPackedSize (100), so it is padded. The
            // assertions expect 83 '0' characters of padding, kept by TrimUDPMsg, and the 8 NUL
            // bytes after it dropped.
            byte[] packet = UtilityVarie.control_packed_size(Encoding.UTF8.GetBytes("0000000001*CHKOK*"));
            Assert.Equal(GlobalVariables._minimumPackedSize, packet.Length);
            // What the receiver reads from a datagram buffer with NULs after it.
            string msg = UtilityVarie.TrimUDPMsg(Encoding.UTF8.GetString(packet.Concat(new byte[8]).ToArray()));
            Assert.Equal("0000000001*CHKOK*" + new string('0', 83), msg);
            Assert.Equal("*CHKOK*", msg.Substring(10, 7));

            // A 200-byte chunk is already long enough, and Assert.Same expects the very same array
            // back.
            byte[] chunk = new byte[200];
            Assert.Same(chunk, UtilityVarie.control_packed_size(chunk));
        }

        [Fact]
        public void ChecksumFileMatchesHashOfTheBytes()
        {
            string path = Path.GetTempFileName();
            byte[] data = Encoding.UTF8.GetBytes("chunk di prova");
            File.WriteAllBytes(path, data);

            // The test expects 32 characters, and the same value whether the file, its bytes or
            // the string is hashed.
            string hash = UtilityVarie.ChecksumFile(path);

            Assert.Equal(32, hash.Length);
            Assert.Equal(UtilityVarie.HashMD5(data), hash);
            Assert.Equal(UtilityVarie.HashMD5("chunk di prova"), hash);
            File.Delete(path);
        }

        [Fact]
        public void ReplacefileMovesThePartialOverTheTarget()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string target = Path.Combine(dir, "b.txt"), partial = target + ".partial";

            File.WriteAllText(partial, "nuovo");
            // The test expects true both when no target exists yet and when one does. After the
            // second call the target must hold the last partial's text, and once no partial file
            // is left the call must return false.
            Assert.True(UtilityVarie.replacefile(target, partial));
            File.WriteAllText(partial, "ancora");
            Assert.True(UtilityVarie.replacefile(target, partial));

            Assert.Equal("ancora", File.ReadAllText(target));
            Assert.False(File.Exists(partial));
            Assert.False(UtilityVarie.replacefile(target, partial));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LogGoesIntoLogfolderAndLogfilename()
        {
            string dir = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            // /Logging is set, so "primo" and "secondo" are written to the file read as dir +
            // "t.log". The second CheckParameters drops /Logging, and the test expects "terzo" to
            // leave the file at 2 lines.
            CommandLine.CheckParameters(new[] { "/Command:SEND", "/GID:" + Guid.NewGuid(), "/Logfolder:" + dir, "/Logfilename:t.log", "/Logging" });
            UtilityVarie.log("primo");
            UtilityVarie.log("secondo");
            CommandLine.CheckParameters(new[] { "/Command:SEND", "/GID:" + Guid.NewGuid(), "/Logfolder:" + dir, "/Logfilename:t.log" });
            UtilityVarie.log("terzo");

            string[] lines = File.ReadAllLines(dir + "t.log");
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" primo", lines[0]);
            Assert.EndsWith(" secondo", lines[1]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BracketsInAFileNameAreEncodedAsThemselves()
        {
            // Each of [, ] and = is replaced by &# followed by its character code (91, 93, 61),
            // with no closing ';'.
            Assert.Equal("a&#91x&#93&#61", UtilityVarie.ReplaceIniSpecialChars("a[x]="));
        }
    }
}
