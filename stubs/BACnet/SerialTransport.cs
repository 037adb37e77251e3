// Stand-in for the BACnet library's serial support: the MS/TP transport over System.IO.Ports.
namespace System.IO.BACnet;

public static class SerialTransport
{
    /// <summary>An MS/TP master node on a serial port (8 data bits, no parity, one stop bit) at this station
    /// address, polling for masters up to maxMaster and sending up to maxInfoFrames frames per token.</summary>
    public static IBacnetTransport Mstp(string port, int baudRate, byte localMac, byte maxMaster, byte maxInfoFrames) =>
        new MstpTransport(port, baudRate, localMac, maxMaster, maxInfoFrames);
}
