// Stand-in for the BACnet library's BACnet/IP link (ASHRAE 135 Annex J): NPDUs in BVLC frames over UDP,
// Original-Unicast and Original-Broadcast out, those and Forwarded-NPDU in.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.IO.BACnet;

public sealed class BacnetIpUdpProtocolTransport : IBacnetTransport
{
    private readonly int port;
    private readonly bool exclusive, dontFragment;
    private readonly IPAddress localAddress;
    private Socket? socket, broadcastSocket;
    private IPEndPoint broadcast = new(IPAddress.Broadcast, 0);

    /// <summary>Binds UDP port on localEndpointIp (every address when null). A port that is not exclusive may be
    /// shared with other BACnet programs on this computer.</summary>
    public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort = false, bool dontFragment = false,
        int maxPayload = 1472, string? localEndpointIp = null, BacnetMaxAdpu maxApdu = BacnetMaxAdpu.MAX_APDU1476)
    {
        this.port = port;
        exclusive = useExclusivePort;
        this.dontFragment = dontFragment;
        localAddress = localEndpointIp is null ? IPAddress.Any : IPAddress.Parse(localEndpointIp);
        MaxAdpu = maxApdu;
    }

    /// <summary>The largest APDU this link carries, announced in requests and I-Am.</summary>
    public BacnetMaxAdpu MaxAdpu { get; }

    public event Action<IBacnetTransport, byte[], BacnetAddress>? MessageReceived;

    public void Start()
    {
        socket = Bind(new IPEndPoint(localAddress, port), !exclusive);
        socket.EnableBroadcast = true;
        socket.DontFragment = dontFragment;
        broadcast = new IPEndPoint(SubnetBroadcast(localAddress), port);
        // Linux hands a broadcast only to sockets bound to the broadcast or the any address, not to one bound
        // to a unicast address, so a second socket listens on the subnet broadcast address (shared by every
        // BACnet/IP program on the subnet). Windows refuses that bind and delivers broadcasts to the first socket.
        if (!localAddress.Equals(IPAddress.Any))
        {
            try { broadcastSocket = Bind(broadcast, true); }
            catch (SocketException) { }
        }
        // Each socket has its own receiving thread, so replies arrive while callers block on them.
        foreach (var s in new[] { socket, broadcastSocket }.OfType<Socket>())
            new Thread(() => Receive(s)) { IsBackground = true, Name = "BACnet/IP receive" }.Start();
    }

    private static Socket Bind(IPEndPoint endPoint, bool shared)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            if (shared) s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(endPoint);
            return s;
        }
        catch
        {
            s.Dispose();
            throw;
        }
    }

    /// <summary>The directed broadcast address of the interface subnet that holds address (the limited
    /// broadcast when bound to every address or when no interface matches).</summary>
    private static IPAddress SubnetBroadcast(IPAddress address)
    {
        if (address.Equals(IPAddress.Any)) return IPAddress.Broadcast;
        byte[] local = address.GetAddressBytes();
        foreach (var unicast in NetworkInterface.GetAllNetworkInterfaces().SelectMany(x => x.GetIPProperties().UnicastAddresses))
        {
            if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
            byte[] own = unicast.Address.GetAddressBytes(), mask = unicast.IPv4Mask.GetAddressBytes();
            if (Enumerable.Range(0, 4).All(i => (own[i] & mask[i]) == (local[i] & mask[i])))
                return new IPAddress(Enumerable.Range(0, 4).Select(i => (byte)(own[i] | ~mask[i])).ToArray());
        }
        return IPAddress.Broadcast;
    }

    private void Receive(Socket s)
    {
        var buffer = new byte[65536];
        while (true)
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try
            {
                length = s.ReceiveFrom(buffer, ref remote);
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
            {
                // An ICMP port-unreachable for an earlier datagram; the socket keeps working.
                continue;
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
                return;
            }
            var from = (IPEndPoint)remote;
            // Own broadcasts come back through the broadcast socket.
            if (length < 4 || buffer[0] != 0x81 || from.Equals(socket?.LocalEndPoint))
                continue;
            // BVLC functions: 0x0A Original-Unicast-NPDU, 0x0B Original-Broadcast-NPDU, 0x04 Forwarded-NPDU (a
            // broadcast relayed by a BBMD, with the originator's address first).
            BacnetAddress source;
            int offset = 4;
            if (buffer[1] is 0x0A or 0x0B)
                source = Address(from);
            else if (buffer[1] == 0x04 && length >= 10)
            {
                source = new BacnetAddress(buffer[4..10]);
                offset = 10;
            }
            else
                continue;
            MessageReceived?.Invoke(this, buffer[offset..length], source);
        }
    }

    public void Send(byte[] npdu, BacnetAddress? destination)
    {
        var frame = new byte[npdu.Length + 4];
        frame[0] = 0x81;
        frame[1] = (byte)(destination is null ? 0x0B : 0x0A);
        frame[2] = (byte)(frame.Length >> 8);
        frame[3] = (byte)frame.Length;
        npdu.CopyTo(frame, 4);
        socket?.SendTo(frame, destination is null ? broadcast : EndPoint(destination));
    }

    /// <summary>The six-byte BACnet/IP link address: IPv4 address and UDP port.</summary>
    public static BacnetAddress Address(IPEndPoint endPoint) =>
        new([.. endPoint.Address.MapToIPv4().GetAddressBytes(), (byte)(endPoint.Port >> 8), (byte)endPoint.Port]);

    private static IPEndPoint EndPoint(BacnetAddress address) =>
        new(new IPAddress(address.Mac.AsSpan(0, 4)), (address.Mac[4] << 8) | address.Mac[5]);

    public void Dispose()
    {
        socket?.Dispose();
        broadcastSocket?.Dispose();
    }
}
