// Stand-in for the BACnet library's MS/TP link (ASHRAE 135 clause 9): frames with preamble, header CRC and
// data CRC, and a master node that answers Poll For Master, takes and passes the token, and sends its queued
// frames while it holds the token.
using System.Collections.Concurrent;
using System.IO.Ports;

namespace System.IO.BACnet;

public sealed class MstpTransport : IBacnetTransport
{
    private enum FrameType : byte
    {
        Token, PollForMaster, ReplyToPollForMaster, TestRequest, TestResponse,
        DataExpectingReply, DataNotExpectingReply, ReplyPostponed
    }

    private enum State { Idle, NoToken, UseToken, WaitForReply, DoneWithToken, PassToken, PollForMaster }

    private readonly record struct Frame(FrameType Type, byte Destination, byte Source, byte[] Data);

    private const byte Broadcast = 255;
    private const int MaxData = 501;
    // Timers in milliseconds and counts of clause 9.5.3. Tusage_timeout may be 20 to 100 ms: 30 leaves room for a
    // USB adapter's latency and keeps a poll of all 128 addresses under 4 s.
    private const int NoTokenMs = 500, SlotMs = 10, UsageTimeoutMs = 30, ReplyTimeoutMs = 300, ReplyDelayMs = 250,
        FrameAbortMs = 100, Npoll = 50, RetryToken = 1;

    private readonly SerialPort port;
    private readonly byte maxMaster, maxInfoFrames;
    private byte station;
    /// <summary>The station and baud rate that Readdress asked for, taken up by the master node.</summary>
    private (byte Station, int BaudRate)? readdress;
    private readonly List<Frame> outgoing = [];
    private readonly BlockingCollection<Frame> incoming = new();
    private readonly CancellationTokenSource stop = new();
    private Thread? reader, node;

    public MstpTransport(string portName, int baudRate, byte localMac, byte maxMaster, byte maxInfoFrames)
    {
        port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { ReadTimeout = FrameAbortMs };
        station = localMac;
        this.maxMaster = maxMaster;
        this.maxInfoFrames = maxInfoFrames;
    }

    public event Action<IBacnetTransport, byte[], BacnetAddress>? MessageReceived;

    public void Start()
    {
        port.Open();
        reader = new Thread(Receive) { IsBackground = true, Name = "MS/TP receive" };
        node = new Thread(RunMaster) { IsBackground = true, Name = "MS/TP master" };
        reader.Start();
        node.Start();
    }

    /// <summary>Queues the NPDU as one data frame; it goes out when this node holds the token, or at once as the
    /// answer to a data request from that station.</summary>
    public void Send(byte[] npdu, BacnetAddress? destination)
    {
        var type = (npdu[1] & 0x04) != 0 ? FrameType.DataExpectingReply : FrameType.DataNotExpectingReply;
        lock (outgoing)
        {
            outgoing.Add(new Frame(type, destination?.Mac[0] ?? Broadcast, station, npdu));
            Monitor.PulseAll(outgoing);
        }
    }

    /// <summary>Moves this node to another station address and baud rate with the port left open: it drops out of
    /// the token ring once any reply it is sending has gone, and joins again from the new address.</summary>
    public void Readdress(byte localMac, int baudRate)
    {
        lock (outgoing)
            readdress = (localMac, baudRate);
    }

    public void Dispose()
    {
        stop.Cancel();
        node?.Join();
        reader?.Join();
        port.Dispose();
    }

    /// <summary>The master node state machine of clause 9.5.6 (Answer Data Request is in AnswerDataRequest).</summary>
    private void RunMaster()
    {
        byte next = station, poll = station;
        int tokenCount = Npoll, frameCount = 0, retryCount = 0;
        bool soleMaster = false;
        Frame? pending = null;
        var state = State.Idle;
        try
        {
            while (true)
            {
                (byte Station, int BaudRate)? moved;
                lock (outgoing)
                    (moved, readdress) = (readdress, null);
                if (moved is { } move)
                {
                    station = next = poll = move.Station;
                    port.BaudRate = move.BaudRate;
                    tokenCount = Npoll;
                    frameCount = retryCount = 0;
                    soleMaster = false;
                    pending = null;
                    state = State.Idle;
                }
                switch (state)
                {
                    case State.Idle:
                    {
                        var received = pending ?? Take(NoTokenMs);
                        pending = null;
                        if (received is not { } frame)
                            state = State.NoToken;
                        else if (frame.Destination == station && frame.Type == FrameType.Token)
                        {
                            frameCount = 0;
                            soleMaster = false;
                            state = State.UseToken;
                        }
                        else if (frame.Destination == station && frame.Type == FrameType.PollForMaster)
                            Transmit(FrameType.ReplyToPollForMaster, frame.Source, []);
                        else if (frame.Destination == station && frame.Type == FrameType.DataExpectingReply)
                        {
                            Deliver(frame);
                            AnswerDataRequest(frame.Source);
                        }
                        else if ((frame.Destination == station || frame.Destination == Broadcast)
                            && frame.Type == FrameType.DataNotExpectingReply)
                            Deliver(frame);
                        break;
                    }
                    case State.NoToken:
                        // Each station waits Tslot longer than the one below it, so the lowest one generates the token.
                        if (Take(SlotMs * station) is { } seen)
                        {
                            pending = seen;
                            state = State.Idle;
                            break;
                        }
                        poll = Following(station);
                        next = station;
                        tokenCount = retryCount = 0;
                        Transmit(FrameType.PollForMaster, poll, []);
                        state = State.PollForMaster;
                        break;
                    case State.UseToken:
                    {
                        Frame? queued;
                        lock (outgoing)
                        {
                            queued = outgoing.Count > 0 ? outgoing[0] : null;
                            if (queued is not null)
                                outgoing.RemoveAt(0);
                        }
                        if (queued is not { } frame)
                        {
                            frameCount = maxInfoFrames;
                            state = State.DoneWithToken;
                            break;
                        }
                        Transmit(frame.Type, frame.Destination, frame.Data);
                        frameCount++;
                        state = frame.Type == FrameType.DataExpectingReply ? State.WaitForReply : State.DoneWithToken;
                        break;
                    }
                    case State.WaitForReply:
                        if (Take(ReplyTimeoutMs) is not { } reply)
                            frameCount = maxInfoFrames;
                        else if (reply.Destination == station && reply.Type == FrameType.DataNotExpectingReply)
                            Deliver(reply);
                        else if (reply.Destination != station || reply.Type != FrameType.ReplyPostponed)
                        {
                            pending = reply;
                            state = State.Idle;
                            break;
                        }
                        state = State.DoneWithToken;
                        break;
                    case State.DoneWithToken:
                        if (frameCount < maxInfoFrames)
                            state = State.UseToken;
                        else if (soleMaster && tokenCount < Npoll - 1)
                        {
                            frameCount = 0;
                            tokenCount++;
                            state = State.UseToken;
                        }
                        else if (!soleMaster && (tokenCount < Npoll - 1 || next == Following(station)))
                        {
                            tokenCount++;
                            retryCount = 0;
                            Transmit(FrameType.Token, next, []);
                            state = State.PassToken;
                        }
                        else if (Following(poll) != next)
                        {
                            // Every Npoll tokens, one address between this station and the next is polled.
                            poll = Following(poll);
                            retryCount = 0;
                            Transmit(FrameType.PollForMaster, poll, []);
                            state = State.PollForMaster;
                        }
                        else
                        {
                            poll = station;
                            tokenCount = 1;
                            frameCount = 0;
                            retryCount = 0;
                            if (!soleMaster)
                                Transmit(FrameType.Token, next, []);
                            state = soleMaster ? State.UseToken : State.PassToken;
                        }
                        break;
                    case State.PassToken:
                        if (Take(UsageTimeoutMs) is { } heard)
                        {
                            pending = heard;
                            state = State.Idle;
                        }
                        else if (retryCount < RetryToken)
                        {
                            retryCount++;
                            Transmit(FrameType.Token, next, []);
                        }
                        else
                        {
                            // The next station is gone: look for a new successor after it.
                            poll = Following(next);
                            next = station;
                            tokenCount = retryCount = 0;
                            Transmit(FrameType.PollForMaster, poll, []);
                            state = State.PollForMaster;
                        }
                        break;
                    case State.PollForMaster:
                        if (Take(UsageTimeoutMs) is { } answer)
                        {
                            if (answer.Destination == station && answer.Type == FrameType.ReplyToPollForMaster)
                            {
                                soleMaster = false;
                                next = answer.Source;
                                poll = station;
                                tokenCount = retryCount = 0;
                                Transmit(FrameType.Token, next, []);
                                state = State.PassToken;
                            }
                            else
                            {
                                pending = answer;
                                state = State.Idle;
                            }
                        }
                        else if (soleMaster)
                        {
                            frameCount = 0;
                            state = State.UseToken;
                        }
                        else if (next != station)
                        {
                            retryCount = 0;
                            Transmit(FrameType.Token, next, []);
                            state = State.PassToken;
                        }
                        else if (Following(poll) != station)
                        {
                            poll = Following(poll);
                            retryCount = 0;
                            Transmit(FrameType.PollForMaster, poll, []);
                        }
                        else
                        {
                            // Nobody answered any address: this node passes the token to itself.
                            soleMaster = true;
                            frameCount = 0;
                            state = State.UseToken;
                        }
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        {
        }
    }

    /// <summary>The reply to a data request goes out at once, without the token, when the application queues it
    /// within Treply_delay; otherwise Reply Postponed is sent and the reply waits for the token.</summary>
    private void AnswerDataRequest(byte requester)
    {
        Frame? reply = null;
        long deadline = Environment.TickCount64 + ReplyDelayMs;
        lock (outgoing)
        {
            while (true)
            {
                int index = outgoing.FindIndex(f => f.Destination == requester && f.Type == FrameType.DataNotExpectingReply);
                if (index >= 0)
                {
                    reply = outgoing[index];
                    outgoing.RemoveAt(index);
                    break;
                }
                long left = deadline - Environment.TickCount64;
                if (left <= 0)
                    break;
                Monitor.Wait(outgoing, (int)left);
            }
        }
        if (reply is { } frame)
            Transmit(frame.Type, frame.Destination, frame.Data);
        else
            Transmit(FrameType.ReplyPostponed, requester, []);
    }

    private byte Following(byte address) => (byte)((address + 1) % (maxMaster + 1));

    /// <summary>The next valid frame heard on the line, or null after that many milliseconds of silence.</summary>
    private Frame? Take(int milliseconds) => incoming.TryTake(out var frame, milliseconds, stop.Token) ? frame : null;

    private void Deliver(Frame frame) => MessageReceived?.Invoke(this, frame.Data, new BacnetAddress([frame.Source]));

    private void Transmit(FrameType type, byte destination, byte[] data)
    {
        var frame = new byte[8 + data.Length + (data.Length > 0 ? 2 : 0)];
        frame[0] = 0x55;
        frame[1] = 0xFF;
        frame[2] = (byte)type;
        frame[3] = destination;
        frame[4] = station;
        frame[5] = (byte)(data.Length >> 8);
        frame[6] = (byte)data.Length;
        frame[7] = (byte)~HeaderCrc(frame.AsSpan(2, 5));
        if (data.Length > 0)
        {
            data.CopyTo(frame, 8);
            int crc = ~DataCrc(data);
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
        }
        // Tturnaround: 40 bit times of silence before this node drives the line.
        Thread.Sleep((40_000 + port.BaudRate - 1) / port.BaudRate);
        port.Write(frame, 0, frame.Length);
    }

    /// <summary>Reads the line and queues each frame whose CRCs check; a gap of Tframe_abort inside a frame, a
    /// bad header CRC or an oversized length drops the bytes so far and the search for a preamble starts again.</summary>
    private void Receive()
    {
        var buffer = new byte[512];
        var frame = new byte[8 + MaxData + 2];
        int count = 0, length = 0;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                int read;
                try
                {
                    read = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    count = 0;
                    continue;
                }
                foreach (byte octet in buffer.AsSpan(0, read))
                {
                    if (count == 0 && octet != 0x55 || count == 1 && octet != 0xFF)
                    {
                        count = octet == 0x55 ? 1 : 0;
                        frame[0] = octet;
                        continue;
                    }
                    frame[count++] = octet;
                    if (count == 8)
                    {
                        length = frame[5] << 8 | frame[6];
                        if (HeaderCrc(frame.AsSpan(2, 6)) != 0x55 || length > MaxData)
                            count = 0;
                    }
                    if (count == 8 && length == 0
                        || count > 8 && count == 10 + length && DataCrc(frame.AsSpan(8, length + 2)) == 0xF0B8)
                        incoming.Add(new Frame((FrameType)frame[2], frame[3], frame[4], frame.AsSpan(8, length).ToArray()));
                    if (count == 8 && length == 0 || count == 10 + length)
                        count = 0;
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or InvalidOperationException)
        {
        }
    }

    /// <summary>CRC-8 with polynomial x^8 + x^7 + 1 (Annex G.1), preset to all ones; over a header and its
    /// transmitted CRC the remainder is 0x55.</summary>
    private static byte HeaderCrc(ReadOnlySpan<byte> octets)
    {
        int crc = 0xFF;
        foreach (byte octet in octets)
        {
            int value = crc ^ octet;
            value ^= value << 1 ^ value << 2 ^ value << 3 ^ value << 4 ^ value << 5 ^ value << 6 ^ value << 7;
            crc = value & 0xFE ^ value >> 8 & 1;
        }
        return (byte)crc;
    }

    /// <summary>CRC-CCITT, x^16 + x^12 + x^5 + 1 least significant bit first (Annex G.2), preset to all ones; over
    /// data and its transmitted CRC the remainder is 0xF0B8.</summary>
    private static ushort DataCrc(ReadOnlySpan<byte> octets)
    {
        int crc = 0xFFFF;
        foreach (byte octet in octets)
        {
            crc ^= octet;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0x8408 : crc >> 1;
        }
        return (ushort)crc;
    }
}
