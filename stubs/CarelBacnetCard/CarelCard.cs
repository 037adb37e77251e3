// Stand-in for a CAREL BACnet card: a BACnet device that answers Who-Is, ReadProperty, WriteProperty and
// ReinitializeDevice over any IBacnetTransport (BACnet/IP or MS/TP).
using System.IO.BACnet;
using Tags = System.IO.BACnet.BacnetApplicationTags;

namespace CarelBacnetCard;

/// <summary>
/// The card's device object holds the MS/TP settings (proprietary 1001 station, 1002 baud, Max_Master,
/// Max_Info_Frames) and the mapped variable counts (1009 analog, 1010 integer, 1011 digital). The counts decide
/// which points exist: analog n is analog-value n, integer n is analog-value and multi-state-value 1000 + n,
/// digital n is binary-value n. Names and texts are kept in ASCII, as the card stores them. A warm restart on MS/TP
/// moves the card to the station and baud rate held in 1001 and 1002.
/// </summary>
public sealed class CarelCard : IDisposable
{
    private const BacnetPropertyIds Station = (BacnetPropertyIds)1001, Baud = (BacnetPropertyIds)1002,
        AnalogCount = (BacnetPropertyIds)1009, IntegerCount = (BacnetPropertyIds)1010, DigitalCount = (BacnetPropertyIds)1011;
    private const byte ReadProperty = 12, WriteProperty = 15, ReinitializeDevice = 20;
    private readonly IBacnetTransport transport;
    private readonly string password;
    private readonly object sync = new();
    private readonly Dictionary<BacnetPropertyIds, BacnetValue> device;
    private readonly Dictionary<(BacnetObjectTypes, uint), Dictionary<BacnetPropertyIds, BacnetValue>> points = [];
    private uint instance;
    private uint? pendingInstance;
    private DateTime pendingSince;

    public CarelCard(IBacnetTransport transport, uint instance, byte station, int baudRate, string password,
        ushort analog = 10, ushort integer = 10, ushort digital = 10)
    {
        this.transport = transport;
        this.instance = instance;
        this.password = password;
        device = new()
        {
            [BacnetPropertyIds.PROP_OBJECT_NAME] = new($"CAREL card {instance}"),
            [BacnetPropertyIds.PROP_VENDOR_IDENTIFIER] = new(77u),
            [BacnetPropertyIds.PROP_MAX_MASTER] = new(127u),
            [BacnetPropertyIds.PROP_MAX_INFO_FRAMES] = new(1u),
            [Station] = new((uint)station),
            [Baud] = new((uint)baudRate),
            [AnalogCount] = new((uint)analog),
            [IntegerCount] = new((uint)integer),
            [DigitalCount] = new((uint)digital)
        };
    }

    /// <summary>How long the card takes to answer to a new Device Instance after it is written; until then
    /// the new identifier is an unknown object and the old one still answers.</summary>
    public TimeSpan InstanceChangeDelay { get; init; }

    public void Start()
    {
        transport.MessageReceived += OnMessage;
        transport.Start();
    }

    private sealed class BacnetError(BacnetErrorClasses errorClass, BacnetErrorCodes code) : Exception
    {
        public byte[] Encode(byte invokeId, byte service)
        {
            var apdu = new List<byte> { 0x50, invokeId, service };
            BacnetCodec.Application(apdu, new(Tags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)errorClass));
            BacnetCodec.Application(apdu, new(Tags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)code));
            return [.. apdu];
        }
    }

    private static BacnetError PropertyError(BacnetErrorCodes code) => new(BacnetErrorClasses.ERROR_CLASS_PROPERTY, code);

    private uint Count(BacnetPropertyIds property) => Convert.ToUInt32(device[property].Value);

    private void ApplyPendingInstance()
    {
        if (pendingInstance is { } next && DateTime.UtcNow - pendingSince >= InstanceChangeDelay)
        {
            instance = next;
            pendingInstance = null;
        }
    }

    private Dictionary<BacnetPropertyIds, BacnetValue> Properties(BacnetObjectId id)
    {
        ApplyPendingInstance();
        if (id.type == BacnetObjectTypes.OBJECT_DEVICE && id.instance == instance)
            return device;
        uint n = id.instance;
        bool exists = id.type switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_VALUE => n >= 1 && n <= Count(AnalogCount) || n > 1000 && n - 1000 <= Count(IntegerCount),
            BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE => n > 1000 && n - 1000 <= Count(IntegerCount),
            BacnetObjectTypes.OBJECT_BINARY_VALUE => n >= 1 && n <= Count(DigitalCount),
            _ => false
        };
        if (!exists)
            throw new BacnetError(BacnetErrorClasses.ERROR_CLASS_OBJECT, BacnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT);
        if (points.TryGetValue((id.type, n), out var found))
            return found;
        // A point's first use gives it the card's default name and description.
        var (kind, index) = id.type == BacnetObjectTypes.OBJECT_BINARY_VALUE ? ("Digital", n) : n > 1000 ? ("Integer", n - 1000) : ("Analog", n);
        var properties = new Dictionary<BacnetPropertyIds, BacnetValue>
        {
            [BacnetPropertyIds.PROP_OBJECT_NAME] = new($"{(id.type == BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE ? "MultiState" : kind)}_{index}"),
            [BacnetPropertyIds.PROP_DESCRIPTION] = new($"{kind} Variable {index}")
        };
        if (id.type == BacnetObjectTypes.OBJECT_ANALOG_VALUE)
        {
            properties[BacnetPropertyIds.PROP_PRESENT_VALUE] = new(0f);
            properties[BacnetPropertyIds.PROP_UNITS] = new(Tags.BACNET_APPLICATION_TAG_ENUMERATED, 95u);
        }
        else if (id.type == BacnetObjectTypes.OBJECT_BINARY_VALUE)
        {
            properties[BacnetPropertyIds.PROP_PRESENT_VALUE] = new(Tags.BACNET_APPLICATION_TAG_ENUMERATED, 0u);
            properties[BacnetPropertyIds.PROP_INACTIVE_TEXT] = new("Off");
            properties[BacnetPropertyIds.PROP_ACTIVE_TEXT] = new("On");
        }
        else
        {
            properties[BacnetPropertyIds.PROP_PRESENT_VALUE] = new(1u);
            properties[BacnetPropertyIds.PROP_NUMBER_OF_STATES] = new(2u);
        }
        points[(id.type, n)] = properties;
        return properties;
    }

    private List<BacnetValue> ObjectList()
    {
        var list = new List<BacnetValue> { new(new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, instance)) };
        void Add(BacnetObjectTypes type, uint first, uint count)
        {
            for (uint i = 0; i < count; i++)
                list.Add(new(new BacnetObjectId(type, first + i)));
        }
        Add(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, Count(AnalogCount));
        Add(BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1001, Count(IntegerCount));
        Add(BacnetObjectTypes.OBJECT_BINARY_VALUE, 1, Count(DigitalCount));
        Add(BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE, 1001, Count(IntegerCount));
        return list;
    }

    private List<BacnetValue> Read(BacnetObjectId id, BacnetPropertyIds property, uint index)
    {
        var properties = Properties(id);
        bool isList = property == BacnetPropertyIds.PROP_OBJECT_LIST && properties == device;
        List<BacnetValue> values = property switch
        {
            BacnetPropertyIds.PROP_OBJECT_IDENTIFIER => [new(id)],
            BacnetPropertyIds.PROP_OBJECT_TYPE => [new(Tags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)id.type)],
            _ when isList => ObjectList(),
            _ => properties.TryGetValue(property, out var value) ? [value] : throw PropertyError(BacnetErrorCodes.ERROR_CODE_UNKNOWN_PROPERTY)
        };
        if (index == uint.MaxValue)
            return values;
        if (!isList)
            throw PropertyError(BacnetErrorCodes.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY);
        if (index == 0)
            return [new((uint)values.Count)];
        return index <= values.Count ? [values[(int)index - 1]] : throw PropertyError(BacnetErrorCodes.ERROR_CODE_INVALID_ARRAY_INDEX);
    }

    private void Write(BacnetObjectId id, BacnetPropertyIds property, uint index, List<BacnetValue> values)
    {
        var properties = Properties(id);
        if (index != uint.MaxValue)
            throw PropertyError(BacnetErrorCodes.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY);
        if (values.Count != 1)
            throw PropertyError(BacnetErrorCodes.ERROR_CODE_INVALID_DATA_TYPE);
        var value = values[0];
        if (property == BacnetPropertyIds.PROP_OBJECT_IDENTIFIER && properties == device)
        {
            // A new Device Instance renames the device object, once InstanceChangeDelay has passed.
            if (value.Value is not BacnetObjectId { type: BacnetObjectTypes.OBJECT_DEVICE } renamed || renamed.instance >= 4194303)
                throw PropertyError(BacnetErrorCodes.ERROR_CODE_VALUE_OUT_OF_RANGE);
            pendingInstance = renamed.instance;
            pendingSince = DateTime.UtcNow;
            return;
        }
        if (!properties.TryGetValue(property, out var stored))
            throw PropertyError(property is BacnetPropertyIds.PROP_OBJECT_IDENTIFIER or BacnetPropertyIds.PROP_OBJECT_TYPE
                or BacnetPropertyIds.PROP_OBJECT_LIST ? BacnetErrorCodes.ERROR_CODE_WRITE_ACCESS_DENIED : BacnetErrorCodes.ERROR_CODE_UNKNOWN_PROPERTY);
        // Unsigned and Enumerated are taken for each other; any other type must match the property's.
        static bool Whole(Tags tag) => tag is Tags.BACNET_APPLICATION_TAG_UNSIGNED_INT or Tags.BACNET_APPLICATION_TAG_ENUMERATED;
        if (value.Tag != stored.Tag && !(Whole(value.Tag) && Whole(stored.Tag)))
            throw PropertyError(BacnetErrorCodes.ERROR_CODE_INVALID_DATA_TYPE);
        bool inRange = !Whole(value.Tag) || property switch
        {
            Station or BacnetPropertyIds.PROP_MAX_MASTER => Convert.ToUInt32(value.Value) <= 127,
            Baud => Convert.ToUInt32(value.Value) is 9600 or 19200 or 38400 or 76800 or 115200,
            BacnetPropertyIds.PROP_PRESENT_VALUE when id.type == BacnetObjectTypes.OBJECT_BINARY_VALUE => Convert.ToUInt32(value.Value) <= 1,
            _ => true
        };
        if (!inRange)
            throw PropertyError(BacnetErrorCodes.ERROR_CODE_VALUE_OUT_OF_RANGE);
        properties[property] = value.Value is string text
            ? new(new string(text.Select(c => c < 128 ? c : '?').ToArray()))
            : new(stored.Tag, value.Value);
    }

    private void OnMessage(IBacnetTransport sender, byte[] npdu, BacnetAddress link)
    {
        if (!BacnetCodec.DecodeNpdu(npdu, link, out var source, out int p))
            return;
        byte[] a = npdu[p..];
        lock (sync)
        {
            try
            {
                if (a[0] == 0x10 && a.Length >= 2 && a[1] == 8)
                    WhoIs(a, source);
                else if (a[0] >> 4 == 0 && a.Length >= 4)
                    Reply(source, Confirmed(a));
            }
            catch (Exception)
            {
                // A malformed Who-Is is dropped.
            }
        }
    }

    private void Reply(BacnetAddress destination, byte[] apdu) =>
        transport.Send([.. BacnetCodec.Npdu(destination, false), .. apdu], destination);

    /// <summary>Answers Who-Is (with or without an instance range) with I-Am to the asker.</summary>
    private void WhoIs(byte[] a, BacnetAddress source)
    {
        uint low = 0, high = 4194303;
        if (a.Length > 2)
        {
            int q = 2;
            low = BacnetCodec.ReadUnsigned(a, ref q, BacnetCodec.ReadTag(a, ref q).Length);
            high = BacnetCodec.ReadUnsigned(a, ref q, BacnetCodec.ReadTag(a, ref q).Length);
        }
        ApplyPendingInstance();
        if (instance < low || instance > high)
            return;
        uint maxApdu = transport is BacnetIpUdpProtocolTransport ? 1476u : 480u;
        var apdu = new List<byte> { 0x10, 0 };
        BacnetCodec.Application(apdu, new(new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, instance)));
        BacnetCodec.Application(apdu, new(maxApdu));
        BacnetCodec.Application(apdu, new(Tags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)BacnetSegmentations.SEGMENTATION_NONE));
        BacnetCodec.Application(apdu, new(Convert.ToUInt32(device[BacnetPropertyIds.PROP_VENDOR_IDENTIFIER].Value)));
        Reply(source, [.. apdu]);
    }

    /// <summary>Serves one confirmed request and returns the reply APDU: an acknowledgement, Error, Reject
    /// (unknown service or bad encoding) or Abort (segmented request, or a reply larger than the asker takes).</summary>
    private byte[] Confirmed(byte[] a)
    {
        byte invokeId = a[2], service = a[3];
        byte[] abort = [0x71, invokeId, 4];
        if ((a[0] & 0x08) != 0)
            return abort;
        int maxApdu = new[] { 50, 128, 206, 480, 1024, 1476 }[Math.Min(a[1] & 0x0F, 5)];
        int q = 4;
        try
        {
            switch (service)
            {
                case ReadProperty:
                {
                    var (id, property, index) = ObjectProperty(a, ref q);
                    var values = Read(id, property, index);
                    var ack = new List<byte> { 0x30, invokeId, service };
                    ack.AddRange(a[4..q]);
                    BacnetCodec.Opening(ack, 3);
                    values.ForEach(v => BacnetCodec.Application(ack, v));
                    BacnetCodec.Closing(ack, 3);
                    return ack.Count > maxApdu ? abort : [.. ack];
                }
                case WriteProperty:
                {
                    var (id, property, index) = ObjectProperty(a, ref q);
                    if (!BacnetCodec.ReadTag(a, ref q).Opening)
                        throw new FormatException();
                    Write(id, property, index, BacnetCodec.ReadValues(a, ref q));
                    return [0x20, invokeId, service];
                }
                case ReinitializeDevice:
                {
                    uint state = BacnetCodec.ReadUnsigned(a, ref q, BacnetCodec.ReadTag(a, ref q).Length);
                    string given = "";
                    if (q < a.Length)
                    {
                        int length = (int)BacnetCodec.ReadTag(a, ref q).Length;
                        given = BacnetCodec.ReadString(a, q, length);
                    }
                    if (state > (uint)BacnetReinitializedStates.BACNET_REINIT_WARMSTART)
                        throw new BacnetError(BacnetErrorClasses.ERROR_CLASS_SERVICES, BacnetErrorCodes.ERROR_CODE_SERVICE_REQUEST_DENIED);
                    if (given != password)
                        throw new BacnetError(BacnetErrorClasses.ERROR_CLASS_SECURITY, BacnetErrorCodes.ERROR_CODE_PASSWORD_FAILURE);
                    // Once restarted, a card on MS/TP answers from the station and at the baud rate it now holds.
                    if (transport is MstpTransport mstp)
                        mstp.Readdress(Convert.ToByte(device[Station].Value), Convert.ToInt32(device[Baud].Value));
                    return [0x20, invokeId, service];
                }
                default:
                    return [0x60, invokeId, 9];
            }
        }
        catch (BacnetError error)
        {
            return error.Encode(invokeId, service);
        }
        catch (Exception)
        {
            return [0x60, invokeId, 4];
        }
    }

    /// <summary>Reads [0] object identifier, [1] property and the optional [2] array index.</summary>
    private static (BacnetObjectId Id, BacnetPropertyIds Property, uint Index) ObjectProperty(byte[] a, ref int q)
    {
        BacnetCodec.ReadTag(a, ref q);
        var id = BacnetCodec.ReadObjectId(a, ref q);
        var property = (BacnetPropertyIds)BacnetCodec.ReadUnsigned(a, ref q, BacnetCodec.ReadTag(a, ref q).Length);
        uint index = uint.MaxValue;
        if (q < a.Length && (a[q] & 0xF8) == 0x28)
            index = BacnetCodec.ReadUnsigned(a, ref q, BacnetCodec.ReadTag(a, ref q).Length);
        return (id, property, index);
    }

    public void Dispose() => transport.Dispose();
}
