/*
 * Round-trips values through IniFile on a file in the temp folder and compares the exact lines
 * written. It does this both for a file that IniFile creates and for one that already holds the
 * caller's lines.
 */
using System.IO;
using Xunit;

namespace SelmeVex.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void StatSectionsRoundTrip()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var ini = new IniFile(path);
            // The file does not exist yet, so the read gives "".
            Assert.Equal("", ini.IniReadValue("a", "status"));

            ini.IniWriteValue("a", "status", "CONN");
            ini.IniWriteValue("b", "status", "PROG");
            ini.IniWriteValue("a", "result", "ER");
            // Section and key names match without regard to case. This call therefore replaces the
            // existing status line in [a], spelled "STATUS=DONE", instead of adding a section [A].
            ini.IniWriteValue("A", "STATUS", "DONE");

            Assert.Equal("DONE", ini.IniReadValue("a", "status"));
            Assert.Equal("ER", ini.IniReadValue("a", "result"));
            Assert.Equal("PROG", ini.IniReadValue("b", "status"));
            Assert.Equal("", ini.IniReadValue("b", "result"));
            // result=ER lands between STATUS and [b]. It was inserted after the last non-blank
            // line of [a], which was then status=CONN.
            Assert.Equal(new[] { "[a]", "STATUS=DONE", "result=ER", "[b]", "status=PROG" }, File.ReadAllLines(path));
            File.Delete(path);
        }

        [Fact]
        public void CallerLinesAreKept()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllLines(path, new[] { "; stat", "[s]", "action = AB", "", "[t]", "x=1" });
            var ini = new IniFile(path);
            // The key and the value are trimmed, so "action = AB" reads as AB.
            Assert.Equal("AB", ini.IniReadValue("s", "action"));

            ini.IniWriteValue("s", "status", "DONE");

            // The end of [s] is first found at [t], and the insert point then backs up over the
            // blank line. As a result the new key goes right after "action = AB", and the blank
            // line stays above [t].
            Assert.Equal(new[] { "; stat", "[s]", "action = AB", "status=DONE", "", "[t]", "x=1" }, File.ReadAllLines(path));
            File.Delete(path);
        }
    }
}
