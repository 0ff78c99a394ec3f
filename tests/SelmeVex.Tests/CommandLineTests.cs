/*
 * Checks CommandLine.CheckParameters on a full SEND line and on lines it must refuse, and checks
 * checkCMD on the two accepted commands and one other. Each CheckParameters call replaces the
 * shared CommandLine.Parameters, so every assertion reads the fields right after the call that set
 * them.
 */
using System;
using Xunit;

// CommandLine.Parameters is shared by every class that logs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelmeVex.Tests
{
    public class CommandLineTests
    {
        const string Gid = "0f8fad5b-d9cb-469f-a165-70867728950e";

        [Fact]
        public void SendLineIsParsed()
        {
            // The /Filelist and /Logfolder values hold a ':' after the drive letter. The name is
            // split only at the first ':', so "/Filelist:C:\\temp\\list.txt" keeps
            // "C:\\temp\\list.txt" whole as its value.
            Assert.True(CommandLine.CheckParameters(new[] {
                "/Command:SEND", "/GID:" + Gid, "/Remote:7c9e6679-7425-40de-944b-e07fc1f90ae7",
                "/Server:127.0.0.1", "/ServerNatPortTCP:27500", "/Port:27101", "/Filelist:C:\\temp\\list.txt",
                "/Logfolder:C:\\log\\", "/s", "/Caller", "/Logging" }));
            var p = CommandLine.Parameters;
            Assert.Equal("SEND", p.Command);
            Assert.Equal(Gid, p.GID);
            Assert.Equal("127.0.0.1", p.Server);
            Assert.Equal(27101, p.Port);
            Assert.Equal("C:\\temp\\list.txt", p.Filelist);
            Assert.True(p.Show && p.Caller && p.Logging && !p.ShowMessages);
            // No /Statfilename was given, so the field keeps the "" default of the fresh
            // CommandLineParameters.
            Assert.Equal("", p.Statfilename);
        }

        /// <summary>
        /// Each case misses one condition. The first has no GID, the second has GID "123", which is
        /// not a GUID, and the third has no Command. In the last, Port "abc" fails int.TryParse,
        /// which makes portOK false.
        /// </summary>
        [Theory]
        [InlineData("/Command:SEND")]
        [InlineData("/Command:SEND", "/GID:123")]
        [InlineData("/GID:" + Gid)]
        [InlineData("/Command:SEND", "/GID:" + Gid, "/Port:abc")]
        public void BadLineIsRefused(params string[] args)
        {
            Assert.False(CommandLine.CheckParameters(args));
        }

        [Fact]
        public void OnlySendAndReceiveAreCommands()
        {
            Assert.True(CommandLine.checkCMD("SEND"));
            Assert.True(CommandLine.checkCMD("RECEIVE"));
            Assert.False(CommandLine.checkCMD("COPY"));
        }
    }
}
