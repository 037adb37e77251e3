// Stand-in for the BACnet library that the program names (NuGet serves none): the link-layer contract
// shared by BACnet/IP (BacnetIpUdpProtocolTransport) and MS/TP (SerialTransport.Mstp).
namespace System.IO.BACnet;

public interface IBacnetTransport : IDisposable
{
    /// <summary>Raised for each NPDU received (network header and APDU, no link header), with its link source.</summary>
    event Action<IBacnetTransport, byte[], BacnetAddress>? MessageReceived;

    void Start();

    /// <summary>Sends one NPDU to a link address, or broadcasts it on the link when destination is null.
    /// MS/TP reads the NPDU's expecting-reply bit to choose the frame type.</summary>
    void Send(byte[] npdu, BacnetAddress? destination);
}

/// <summary>A link address: six bytes (IPv4 address and port) on BACnet/IP, one byte (station) on MS/TP; for a
/// device behind a router, the router's link address plus the device's network number and address there.</summary>
public sealed class BacnetAddress
{
    public BacnetAddress(byte[] mac) => Mac = mac;

    public byte[] Mac { get; }

    /// <summary>Remote network number (0: this link; 0xFFFF: all networks).</summary>
    public ushort Network { get; init; }

    public byte[] RoutedMac { get; init; } = [];

    public override string ToString() => (Mac.Length == 6
        ? $"{Mac[0]}.{Mac[1]}.{Mac[2]}.{Mac[3]}:{(Mac[4] << 8) | Mac[5]}"
        : string.Join(":", Mac)) + (Network == 0 ? "" : $" net {Network}:{string.Join(":", RoutedMac)}");
}
