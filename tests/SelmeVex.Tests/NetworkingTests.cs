/*
 * Checks three helpers: which UDP port NetworkingExtensions.getAvailableUDPPort picks for each
 * tipo, how a literal address is parsed, and a round trip through CompressFile.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SelmeVex.Tests
{
    public class NetworkingTests
    {
        [Fact]
        public void SendTakesEvenPortsAndReceiveOddOnes()
        {
            // The test expects SEND to give an even port above the odd start 40001, and RECEIVE to
            // give an odd port above the even start 40000.
            int send = NetworkingExtensions.getAvailableUDPPort("SEND", 40001);
            int receive = NetworkingExtensions.getAvailableUDPPort("RECEIVE", 40000);

            Assert.True(send >= 40002 && send % 2 == 0);
            Assert.True(receive >= 40001 && receive % 2 == 1);
        }

        [Fact]
        public void OtherTipoSkipsAPortWithAListener()
        {
            // Port 0 lets the OS pick a free port, which the listener then holds open, so the test
            // knows that port is taken.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int taken = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                Assert.NotEqual(taken, NetworkingExtensions.getAvailableUDPPort("", taken));
            }
        }

        [Fact]
        public void ToIPAddressGivesALiteralAddressBack()
        {
            Assert.Equal(IPAddress.Loopback, "127.0.0.1".ToIPAddress());
        }

        [Fact]
        public void CompressRoundTrip()
        {
            // The 5000 repeated characters give input that the test expects to shrink when packed.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(new string('x', 5000) + "fine");
            byte[] packed = CompressFile.Compress(data);

            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, CompressFile.DeCompress(packed));
        }
    }
}
