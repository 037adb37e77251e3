// Stand-in for the BACnet library's client (ASHRAE 135 clauses 15, 16 and 20): Who-Is/I-Am and the confirmed
// ReadProperty, WriteProperty and ReinitializeDevice services over any IBacnetTransport.
using System.Collections.Concurrent;
using System.Net;

namespace System.IO.BACnet;

public sealed class BacnetClient : IDisposable
{
    private const byte ReadProperty = 12, WriteProperty = 15, ReinitializeDevice = 20;
    private readonly IBacnetTransport transport;
    private readonly int timeout, retries;
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]>> pending = new();
    private int invokeId;

    public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxApdu,
        BacnetSegmentations segmentation, ushort vendorId);

    /// <summary>Each confirmed request is sent up to retries times, waiting timeout milliseconds for each.</summary>
    public BacnetClient(IBacnetTransport transport, int timeout = 1000, int retries = 3)
    {
        this.transport = transport;
        this.timeout = timeout;
        this.retries = Math.Max(1, retries);
    }

    public event IamHandler? OnIam;

    public void Start()
    {
        transport.MessageReceived += OnMessage;
        transport.Start();
    }

    /// <summary>Broadcasts Who-Is on the local link.</summary>
    public void WhoIs() => transport.Send([.. BacnetCodec.Npdu(null, false), 0x10, 8], null);

    /// <summary>Sends Who-Is to one BACnet/IP address (port 47808 unless given) as a global broadcast, so a
    /// router there passes it to the networks behind it.</summary>
    public void RemoteWhoIs(string ip)
    {
        var endPoint = IPEndPoint.Parse(ip);
        if (endPoint.Port == 0) endPoint.Port = 47808;
        var target = BacnetIpUdpProtocolTransport.Address(endPoint);
        transport.Send([.. BacnetCodec.Npdu(new BacnetAddress(target.Mac) { Network = 0xFFFF }, false), 0x10, 8], target);
    }

    public bool ReadPropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId,
        out IList<BacnetValue> valueList, uint arrayIndex = uint.MaxValue)
    {
        valueList = [];
        var body = ObjectProperty(objectId, propertyId, arrayIndex);
        if (Confirmed(adr, ReadProperty, body) is not { } ack)
            return false;
        // ComplexACK data: [0] object, [1] property, optional [2] index, then [3] { values }.
        int p = 3;
        for (var tag = BacnetCodec.ReadTag(ack, ref p); !tag.Opening; tag = BacnetCodec.ReadTag(ack, ref p))
            p += (int)tag.Length;
        valueList = BacnetCodec.ReadValues(ack, ref p);
        return true;
    }

    public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId,
        IEnumerable<BacnetValue> valueList)
    {
        var body = ObjectProperty(objectId, propertyId, uint.MaxValue);
        BacnetCodec.Opening(body, 3);
        foreach (var value in valueList)
            BacnetCodec.Application(body, value);
        BacnetCodec.Closing(body, 3);
        return Confirmed(adr, WriteProperty, body) is not null;
    }

    public bool ReinitializeRequest(BacnetAddress adr, BacnetReinitializedStates state, string password)
    {
        var body = new List<byte>();
        BacnetCodec.Context(body, 0, new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)state));
        if (!string.IsNullOrEmpty(password))
            BacnetCodec.Context(body, 1, new BacnetValue(password));
        return Confirmed(adr, ReinitializeDevice, body) is not null;
    }

    private static List<byte> ObjectProperty(BacnetObjectId objectId, BacnetPropertyIds propertyId, uint arrayIndex)
    {
        var body = new List<byte>();
        BacnetCodec.Context(body, 0, new BacnetValue(objectId));
        BacnetCodec.Context(body, 1, new BacnetValue((uint)propertyId));
        if (arrayIndex != uint.MaxValue)
            BacnetCodec.Context(body, 2, new BacnetValue(arrayIndex));
        return body;
    }

    /// <summary>Sends a confirmed request and returns the acknowledgement APDU, or null when none came or the
    /// device sent Reject or Abort. An Error reply throws, naming the error class and code.</summary>
    private byte[]? Confirmed(BacnetAddress adr, byte service, List<byte> body)
    {
        byte id = (byte)Interlocked.Increment(ref invokeId);
        var maxApdu = (transport as BacnetIpUdpProtocolTransport)?.MaxAdpu ?? BacnetMaxAdpu.MAX_APDU480;
        byte[] npdu = [.. BacnetCodec.Npdu(adr, true), 0x00, (byte)maxApdu, id, service, .. body];
        try
        {
            for (int attempt = 0; attempt < retries; attempt++)
            {
                var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                pending[id] = reply;
                transport.Send(npdu, adr);
                if (!reply.Task.Wait(timeout))
                    continue;
                byte[] apdu = reply.Task.Result;
                switch (apdu[0] >> 4)
                {
                    case 2 or 3:
                        return apdu;
                    case 5:
                        int p = 3;
                        var errorClass = (BacnetErrorClasses)Convert.ToUInt32(BacnetCodec.ReadApplication(apdu, ref p).Value);
                        var errorCode = (BacnetErrorCodes)Convert.ToUInt32(BacnetCodec.ReadApplication(apdu, ref p).Value);
                        throw new IOException($"Error from device: {errorClass} - {errorCode}");
                    default:
                        return null;
                }
            }
            return null;
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    private void OnMessage(IBacnetTransport sender, byte[] npdu, BacnetAddress link)
    {
        try
        {
            if (!BacnetCodec.DecodeNpdu(npdu, link, out var source, out int p))
                return;
            byte[] apdu = npdu[p..];
            int type = apdu[0] >> 4;
            // SimpleACK, ComplexACK (unsegmented), Error, Reject and Abort answer a pending request by invoke id.
            if (type is 2 or 3 or 5 or 6 or 7 && (apdu[0] & 0x08) == 0 && pending.TryGetValue(apdu[1], out var reply))
                reply.TrySetResult(apdu);
            else if (type == 1 && apdu[1] == 0)
            {
                // I-Am: device identifier, max APDU, segmentation, vendor identifier.
                int q = 2;
                var device = (BacnetObjectId)BacnetCodec.ReadApplication(apdu, ref q).Value!;
                uint maxApdu = Convert.ToUInt32(BacnetCodec.ReadApplication(apdu, ref q).Value);
                var segmentation = (BacnetSegmentations)Convert.ToUInt32(BacnetCodec.ReadApplication(apdu, ref q).Value);
                ushort vendor = (ushort)Convert.ToUInt32(BacnetCodec.ReadApplication(apdu, ref q).Value);
                OnIam?.Invoke(this, source, device.instance, maxApdu, segmentation, vendor);
            }
        }
        catch (Exception)
        {
            // A malformed message is dropped.
        }
    }

    public void Dispose() => transport.Dispose();
}
