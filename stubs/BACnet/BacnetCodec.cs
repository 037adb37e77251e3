// Stand-in for the BACnet library's encoder (ASHRAE 135 clauses 6 and 20): the network header (NPDU) and the
// tagged encoding of application values, shared by BacnetClient and the card stand-in.
using System.Buffers.Binary;
using System.Text;

namespace System.IO.BACnet;

/// <summary>
/// Builds and reads BACnet network headers and tagged application values for the client and the IP
/// link, covering fewer types than the BACnet library: encoding bit strings, dates and times throws
/// NotSupportedException, although the library encodes them, and reading returns those types as raw
/// content bytes, where the library returns decoded values.
/// </summary>
public static class BacnetCodec
{
    /// <summary>The network header for a message to destination (null: this link); a routed destination
    /// adds DNET/DADR and a hop count. The expecting-reply bit marks confirmed requests.</summary>
    public static List<byte> Npdu(BacnetAddress? destination, bool expectingReply)
    {
        var b = new List<byte> { 1, (byte)(expectingReply ? 0x04 : 0) };
        if (destination is { Network: not 0 })
        {
            b[1] |= 0x20;
            b.AddRange([(byte)(destination.Network >> 8), (byte)destination.Network, (byte)destination.RoutedMac.Length]);
            b.AddRange(destination.RoutedMac);
            b.Add(255);
        }
        return b;
    }

    /// <summary>Reads the network header: the source is the link address, with SNET/SADR when a router forwarded
    /// the message. False for network-layer messages and for messages addressed to another network.</summary>
    public static bool DecodeNpdu(byte[] npdu, BacnetAddress link, out BacnetAddress source, out int apduOffset)
    {
        source = link;
        apduOffset = 2;
        if (npdu.Length < 2 || npdu[0] != 1 || (npdu[1] & 0x80) != 0)
            return false;
        ushort destinationNetwork = 0;
        if ((npdu[1] & 0x20) != 0)
        {
            destinationNetwork = BinaryPrimitives.ReadUInt16BigEndian(npdu.AsSpan(2));
            apduOffset = 5 + npdu[4];
        }
        if ((npdu[1] & 0x08) != 0)
        {
            int length = npdu[apduOffset + 2];
            source = new BacnetAddress(link.Mac)
            {
                Network = BinaryPrimitives.ReadUInt16BigEndian(npdu.AsSpan(apduOffset)),
                RoutedMac = npdu.AsSpan(apduOffset + 3, length).ToArray()
            };
            apduOffset += 3 + length;
        }
        if ((npdu[1] & 0x20) != 0)
            apduOffset++;
        return destinationNetwork is 0 or 0xFFFF && apduOffset < npdu.Length;
    }

    /// <summary>A tag header: number, class (context or application) and content length.</summary>
    public static void Tag(List<byte> b, byte number, bool context, int length)
    {
        // Tag numbers above 14 are not written in the extended form here: the number is shifted
        // straight into the first byte. The library's encoder writes 0xF there and puts the number
        // in the next byte.
        b.Add((byte)((number << 4) | (context ? 0x08 : 0) | Math.Min(length, 5)));
        if (length < 5) return;
        if (length < 254) b.Add((byte)length);
        else if (length < 65536) b.AddRange([254, (byte)(length >> 8), (byte)length]);
        else b.AddRange([255, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length]);
    }

    public static void Opening(List<byte> b, byte number) => b.Add((byte)((number << 4) | 0x0E));

    public static void Closing(List<byte> b, byte number) => b.Add((byte)((number << 4) | 0x0F));

    /// <summary>A context-tagged primitive: content as the application encoding of value (no boolean).</summary>
    public static void Context(List<byte> b, byte number, BacnetValue value)
    {
        byte[] content = Content(value);
        Tag(b, number, true, content.Length);
        b.AddRange(content);
    }

    /// <summary>An application-tagged value.</summary>
    public static void Application(List<byte> b, BacnetValue value)
    {
        if (value.Tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN)
        {
            b.Add((byte)(0x10 | ((bool)value.Value! ? 1 : 0)));
            return;
        }
        byte[] content = Content(value);
        Tag(b, (byte)value.Tag, false, content.Length);
        b.AddRange(content);
    }

    private static byte[] Content(BacnetValue value)
    {
        switch (value.Tag)
        {
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL:
                return [];
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN:
                return [(byte)((bool)value.Value! ? 1 : 0)];
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT:
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED:
                uint unsigned = Convert.ToUInt32(value.Value);
                int length = unsigned < 0x100 ? 1 : unsigned < 0x10000 ? 2 : unsigned < 0x1000000 ? 3 : 4;
                return BigEndian(unsigned, length);
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT:
                int signed = Convert.ToInt32(value.Value);
                return BigEndian((uint)signed, signed is >= -0x80 and < 0x80 ? 1 : signed is >= -0x8000 and < 0x8000 ? 2
                    : signed is >= -0x800000 and < 0x800000 ? 3 : 4);
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL:
                return BigEndian(BitConverter.SingleToUInt32Bits(Convert.ToSingle(value.Value)), 4);
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE:
                var bytes = new byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(bytes, Convert.ToDouble(value.Value));
                return bytes;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_OCTET_STRING:
                return (byte[])value.Value!;
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING:
                // Character set 0: ISO 10646 UTF-8.
                return [0, .. Encoding.UTF8.GetBytes((string)value.Value!)];
            case BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID:
                var id = (BacnetObjectId)value.Value!;
                return BigEndian(((uint)id.type << 22) | (id.instance & 0x3FFFFF), 4);
            default:
                throw new NotSupportedException($"Encoding {value.Tag} is not supported.");
        }
    }

    private static byte[] BigEndian(uint value, int length)
    {
        var bytes = new byte[length];
        for (int i = 0; i < length; i++)
            bytes[i] = (byte)(value >> (8 * (length - 1 - i)));
        return bytes;
    }

    /// <summary>Reads a tag header at p. Length is the content length of a primitive; for an application
    /// boolean it is the value itself.</summary>
    public static (byte Number, bool Context, uint Length, bool Opening, bool Closing) ReadTag(byte[] b, ref int p)
    {
        byte first = b[p++];
        byte number = (byte)(first >> 4);
        if (number == 15) number = b[p++];
        bool context = (first & 0x08) != 0;
        uint length = (uint)(first & 0x07);
        if (context && length is 6 or 7)
            return (number, true, 0, length == 6, length == 7);
        if (length == 5)
        {
            length = b[p++];
            if (length == 254) { length = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p)); p += 2; }
            else if (length == 255) { length = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p)); p += 4; }
        }
        return (number, context, length, false, false);
    }

    public static uint ReadUnsigned(byte[] b, ref int p, uint length)
    {
        uint value = 0;
        for (int i = 0; i < length; i++)
            value = (value << 8) | b[p++];
        return value;
    }

    public static BacnetObjectId ReadObjectId(byte[] b, ref int p)
    {
        uint raw = ReadUnsigned(b, ref p, 4);
        return new BacnetObjectId((BacnetObjectTypes)(raw >> 22), raw & 0x3FFFFF);
    }

    /// <summary>Reads one application-tagged value at p. Tags without a decoder give their raw content.</summary>
    public static BacnetValue ReadApplication(byte[] b, ref int p)
    {
        var tag = ReadTag(b, ref p);
        var type = (BacnetApplicationTags)tag.Number;
        int start = p;
        p += type == BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN ? 0 : (int)tag.Length;
        object? value = type switch
        {
            BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL => null,
            BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN => tag.Length != 0,
            BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT or BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED
                => ReadUnsigned(b, ref start, tag.Length),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT
                => (int)(ReadUnsigned(b, ref start, tag.Length) << (32 - 8 * (int)tag.Length)) >> (32 - 8 * (int)tag.Length),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(start)),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE => BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan(start)),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING => ReadString(b, start, (int)tag.Length),
            BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID => ReadObjectId(b, ref start),
            _ => b.AsSpan(start, (int)tag.Length).ToArray()
        };
        return new BacnetValue(type, value);
    }

    /// <summary>Character sets 0 (UTF-8), 4 (UCS-2) and 5 (ISO 8859-1).</summary>
    public static string ReadString(byte[] b, int p, int length) => length == 0 ? "" : b[p] switch
    {
        4 => Encoding.BigEndianUnicode.GetString(b, p + 1, length - 1),
        5 => Encoding.Latin1.GetString(b, p + 1, length - 1),
        _ => Encoding.UTF8.GetString(b, p + 1, length - 1)
    };

    /// <summary>Reads the application values between an opening tag already read and its closing tag,
    /// stepping over nested constructed data.</summary>
    public static List<BacnetValue> ReadValues(byte[] b, ref int p)
    {
        var values = new List<BacnetValue>();
        for (int depth = 0; ;)
        {
            int start = p;
            var tag = ReadTag(b, ref p);
            if (tag.Closing && depth-- == 0)
                return values;
            if (tag.Opening)
                depth++;
            else if (tag.Context)
                p += (int)tag.Length;
            else if (!tag.Closing)
            {
                p = start;
                values.Add(ReadApplication(b, ref p));
            }
        }
    }
}
