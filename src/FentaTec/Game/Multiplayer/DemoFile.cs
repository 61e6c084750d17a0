/*
 * Records timed network messages in memory, stores them as a binary demo file and reads such files
 * back. DemoRecording keeps each message's time as an offset from the first message it accepts,
 * and it stops accepting messages once the payload cap would be passed. Save passes the messages
 * to Write, which emits a magic tag, the format version, the header and then each message as time,
 * channel byte, length and payload. Read checks the same fields in the same order, so a change to
 * Write's layout needs a matching change in Read and in FormatVersion.
 */
using System.Globalization;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

public sealed record DemoHeader(int Protocol, string Title, string Map, string Mode, string Player);

public readonly record struct DemoMessage(double Seconds, NetChannel Channel, byte[] Data);

public sealed class DemoRecording
{
    /// <summary>
    /// 128L &lt;&lt; 20 is 128 MiB. Only payload lengths count toward it, not the per-message time,
    /// channel and length fields.
    /// </summary>
    public const long MaxBytes = 128L << 20;
    private readonly List<DemoMessage> _messages = new();
    /// <summary>
    /// Set by the first accepted message, so each stored Seconds is an offset from it. For example,
    /// messages at 12.5 and 13.0 are stored as 0 and 0.5.
    /// </summary>
    private double? _start;

    public long Bytes { get; private set; }
    public bool IsFull { get; private set; }
    public IReadOnlyList<DemoMessage> Messages => _messages;
    /// <summary>
    /// The recording's length is the last message's offset, which assumes times rise. It is 0 when
    /// nothing was recorded.
    /// </summary>
    public double Seconds => _messages.Count == 0 ? 0 : _messages[^1].Seconds;

    public void Add(double now, NetChannel channel, ReadOnlySpan<byte> data)
    {
        if (IsFull) return;
        // The message that would cross the cap is dropped and IsFull latches. Later messages are
        // refused too, even small ones, so the demo ends there and has no gaps in the middle.
        if (Bytes + data.Length > MaxBytes)
        {
            IsFull = true;
            return;
        }

        _start ??= now;
        // ToArray copies the span, so the stored bytes outlive the caller's buffer.
        _messages.Add(new DemoMessage(now - _start.Value, channel, data.ToArray()));
        Bytes += data.Length;
    }
}

public static class DemoFile
{
    public const string Extension = ".oidemo";
    private static readonly byte[] Magic = "OIGIDEMO"u8.ToArray();
    private const int FormatVersion = 1;
    /// <summary>
    /// This limit is checked only in Read, so a corrupt length field cannot request an arbitrarily
    /// large array.
    /// </summary>
    private const int MaxMessageBytes = 1 << 20;

    public static string Save(string path, DemoHeader header, DemoRecording recording)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(recording);

        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        using (var file = File.Create(path))
        {
            Write(file, header, recording.Messages);
        }
        // Sizes are rounded down to whole KiB. For example, 90.4 s and 2,560,000 bytes print as
        // "Saved 90 s (2500 KiB)".
        return string.Create(CultureInfo.InvariantCulture,
            $"Saved {recording.Seconds:0} s ({recording.Bytes / 1024} KiB) to {path}{(recording.IsFull ? "; the recording had filled, so it ends early" : string.Empty)}.");
    }

    public static void Write(Stream stream, DemoHeader header, IReadOnlyList<DemoMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(messages);

        // leaveOpen leaves the caller's stream open after the writer is disposed. Each string is
        // written with a length prefix, which ReadString in Read relies on.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(header.Protocol);
        writer.Write(header.Title);
        writer.Write(header.Map);
        writer.Write(header.Mode);
        writer.Write(header.Player);
        writer.Write(messages.Count);
        foreach (DemoMessage message in messages)
        {
            writer.Write(message.Seconds);
            writer.Write((byte)message.Channel);
            writer.Write(message.Data.Length);
            writer.Write(message.Data);
        }
    }

    public static (DemoHeader Header, IReadOnlyList<DemoMessage> Messages) Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        try
        {
            if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
                throw new InvalidDataException("not an FentaTec demo");
            int version = reader.ReadInt32();
            if (version != FormatVersion) throw new InvalidDataException($"demo format {version}, this game reads {FormatVersion}");

            var header = new DemoHeader(reader.ReadInt32(), reader.ReadString(), reader.ReadString(),
                reader.ReadString(), reader.ReadString());
            int count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException("a negative message count");
            // Capacity is capped at 65536, so a huge count from a damaged file does not
            // preallocate a large list before the data runs out.
            var messages = new List<DemoMessage>(Math.Min(count, 1 << 16));
            for (int n = 0; n < count; ++n)
            {
                double seconds = reader.ReadDouble();
                var channel = (NetChannel)reader.ReadByte();
                int length = reader.ReadInt32();
                if (length < 0 || length > MaxMessageBytes) throw new InvalidDataException($"a message of {length} bytes");
                byte[] data = reader.ReadBytes(length);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short message is caught here.
                if (data.Length != length) throw new InvalidDataException("the demo ends mid-message");
                messages.Add(new DemoMessage(seconds, channel, data));
            }
            return (header, messages);
        }
        catch (EndOfStreamException e)
        {
            // Truncation inside the fixed-size reads surfaces as EndOfStreamException. Wrapping it
            // gives callers a single exception type for bad files.
            throw new InvalidDataException("the demo ends early", e);
        }
    }
}
