// Stand-in for the coordination server that SelmeVex meets its peer through: TCP login and peer
// lookup, UDP NAT check and relay. Written from the messages the program sends and parses.
// Usage: dotnet run --project stubs/CoordinationServer -- [tcpPort] [udpPort]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Peer
{
    public string Address, LocalIp, Ope;
    public int UdpPort, Nat;
}

static class Program
{
    static readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
    static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    static readonly Dictionary<string, Dictionary<string, IPEndPoint>> relay = new Dictionary<string, Dictionary<string, IPEndPoint>>();
    static int udpPort;

    static void Main(string[] args)
    {
        int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 27500;
        udpPort = args.Length > 1 ? int.Parse(args[1]) : 27501;
        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
        new Thread(() => UdpLoop(udp)) { IsBackground = true }.Start();
        var listener = new TcpListener(IPAddress.Any, tcpPort);
        listener.Start();
        Console.WriteLine("Server di coordinamento: TCP " + tcpPort + ", UDP " + udpPort);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    // Requests have fixed lengths: LOGIN 128 bytes, the others padded with '0' to 100.
    static void Serve(TcpClient client)
    {
        string address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.MapToIPv4().ToString();
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                string cmd;
                while ((cmd = Read(stream, 10)) != null)
                {
                    string reply = Answer(cmd, Read(stream, cmd == "LOGINSERVE" ? 118 : 90) ?? "", address);
                    Console.WriteLine(address + " " + cmd + " -> " + reply);
                    if (reply == null) continue;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    stream.Write(bytes, 0, Math.Min(bytes.Length, 100));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(address + " " + e.Message);
            }
        }
    }

    static string Read(NetworkStream stream, int length)
    {
        byte[] buffer = new byte[length];
        for (int read = 0, n; read < length; read += n)
        {
            if ((n = stream.Read(buffer, read, length - read)) == 0) return null;
        }
        return Encoding.UTF8.GetString(buffer);
    }

    static string Answer(string cmd, string body, string address)
    {
        lock (peers)
        {
            switch (cmd)
            {
                case "LOGINSERVE":
                    // IP(15) id(36) PORT(5) user id(60) ope(1) NAT flag(1)
                    peers[body.Substring(15, 36)] = new Peer
                    {
                        Address = address,
                        LocalIp = body.Substring(0, 15).Trim(),
                        UdpPort = int.Parse(body.Substring(51, 5).Trim()),
                        Ope = body.Substring(116, 1),
                        Nat = body[117] - '0'
                    };
                    return "LOGINOKSER" + address.PadRight(15);
                case "RECONNPEER":
                    // IP(15) id(36) remote id(36) ope(1)
                    Peer me, other;
                    string id = body.Substring(15, 36), remote = body.Substring(51, 36);
                    if (!peers.TryGetValue(id, out me)) return "CARISERROR" + "Login mancante";
                    if (!peers.TryGetValue(remote, out other)) return "UNKNOWPEER";
                    if (me.Nat == 0 || other.Nat == 0) return "NCPORTPEER";
                    if (me.Ope == other.Ope) return "NOP2PCONNE";
                    if (me.Nat == 3 || other.Nat == 3)
                    {
                        string key = string.CompareOrdinal(id, remote) < 0 ? id + remote : remote + id;
                        if (!sessions.ContainsKey(key)) sessions[key] = Guid.NewGuid().ToString();
                        return "GOTURNSERV" + sessions[key] + udpPort.ToString().PadRight(5);
                    }
                    return "DOOPEPEER2" + other.Address.PadRight(15) + other.UdpPort.ToString().PadRight(5) + remote + other.LocalIp.PadRight(15) + other.Ope;
                case "LOGOUTSERV":
                    peers.Remove(body.Substring(15, 36));
                    return null;
                default:
                    return "CARISERROR" + "Comando non riconosciuto: " + cmd;
            }
        }
    }

    static void UdpLoop(UdpClient udp)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (SocketException) { continue; }
            string msg = Encoding.UTF8.GetString(data);
            if (msg.Length < 46) continue;
            string cmd = msg.Substring(0, 10), id = msg.Substring(10, 36);
            lock (peers)
            {
                Peer peer;
                peers.TryGetValue(id, out peer);
                switch (cmd)
                {
                    case "CHKUDPPORT":
                        // "NO" when the datagram kept the port it names: no port translation.
                        bool samePort = msg.Substring(46, Math.Min(5, msg.Length - 46)).Trim() == from.Port.ToString();
                        if (peer != null) peer.Nat = samePort ? 1 : 3;
                        Send(udp, "CHKUDPPORT" + (samePort ? "NO" : "SI"), from);
                        break;
                    case "CHKCONENAT":
                        if (peer != null) peer.Nat = 1;
                        break;
                    case "REQLOGTURN":
                    case "SENDTOPEER":
                        if (msg.Length < 82) break;
                        string session = msg.Substring(46, 36);
                        if (!relay.ContainsKey(session)) relay[session] = new Dictionary<string, IPEndPoint>();
                        relay[session][id] = from;
                        if (cmd == "REQLOGTURN")
                        {
                            Send(udp, "TURNLOGGED", from);
                            break;
                        }
                        foreach (var member in relay[session])
                        {
                            if (member.Key != id) udp.Send(data.AsSpan(82), member.Value);
                        }
                        break;
                }
            }
        }
    }

    static void Send(UdpClient udp, string msg, IPEndPoint to)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(msg);
        udp.Send(bytes, bytes.Length, to);
    }
}
