// Stand-in for the BACnet library's serial support: the MS/TP transport over System.IO.Ports.
namespace System.IO.BACnet;

public static class SerialTransport
{
    // PLACEHOLDER until the MS/TP transport is written (issue 6).
    public static IBacnetTransport Mstp(string port, int baudRate, byte localMac, byte maxMaster, byte maxInfoFrames) =>
        throw new NotImplementedException();
}
