/*
 * Converts a finished local Unreal replay into a JSON actor timeline. The raw bytes are checked
 * first by ReplayEnvelope, which walks the file header and chunk table and rejects anything it
 * does not expect. The same bytes and that envelope are then given to GatewayReader, whose replay
 * and timeline are serialized in snake case. The property classes below keep a decoded value only
 * when it consumes its whole field without a reader error. Output goes to a temporary file that is
 * renamed into place, so the target never holds a partial result.
 */
using System.Text.Json;
using Unreal.Core;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

internal class Program
{
    private static int Main(string[] args)
    {
        // Exit codes are 2 for bad arguments, 1 for any conversion failure and 0 on success.
        if (args.Length != 2 || !args[0].EndsWith(".replay", StringComparison.OrdinalIgnoreCase) ||
            !args[1].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine(
                "Usage: dotnet run --project tools/isle-replay -- INPUT.replay OUTPUT.json");
            return 2;
        }

        try
        {
            string input = Path.GetFullPath(args[0]);
            string output = Path.GetFullPath(args[1]);
            // Existing output is never overwritten; File.Move without the overwrite flag also
            // throws if the target appears later.
            if (File.Exists(output))
                throw new IOException("The output file already exists.");
            byte[] file;
            using (FileStream stream = File.Open(input, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An empty file is rejected, and the 128 MiB cap keeps the length within the range
                // of a byte array.
                if (stream.Length <= 0 ||
                    stream.Length > ReplayEnvelope.MaxBytes)
                    throw new InvalidDataException(
                        "The recording exceeds the supported file bounds.");
                file = new byte[stream.Length];
                // ReadExactly throws if the stream yields fewer bytes than its reported length.
                stream.ReadExactly(file);
            }

            ReplayEnvelope envelope = ReplayEnvelope.Read(file);
            using FArchive archive = new Unreal.Core.BinaryReader(file);
            GatewayReader reader = new(envelope);
            Replay replay = reader.ReadReplay(archive);
            // Duration is passed in seconds, e.g. 90500 ms becomes 90.5.
            Timeline timeline = reader.BuildTimeline(replay.Info.LengthInMs / 1000.0);
            JsonSerializerOptions options = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
            string? folder = Path.GetDirectoryName(output);
            Directory.CreateDirectory(folder!);
            // The temporary file sits in the output folder, so the move is a rename on the same
            // volume, and CreateNew fails instead of replacing a clashing name.
            string temporary = Path.Combine(folder!, $".{Guid.NewGuid():N}.track.tmp");
            try
            {
                using (FileStream stream = File.Open(temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                    JsonSerializer.Serialize(stream, timeline, options);
                File.Move(temporary, output);
            }
            finally
            {
                // After a successful move the temporary path no longer exists and File.Delete
                // ignores it; after a failure this removes the partial file.
                File.Delete(temporary);
            }

            Console.WriteLine($"Wrote {timeline.Actors.Count} actor tracks and " +
                              $"{timeline.Actors.Sum(actor => actor.Positions.Count)} native positions " +
                              $"from {reader.FrameCount} frames.");
            return 0;
        }
        catch (Exception exception)
        {
            // Only the message is printed; the stack trace is not.
            Console.Error.WriteLine("Replay conversion failed. " + exception.Message);
            return 1;
        }
    }
}

/// <summary>
/// HeaderOffset and HeaderBytes locate the network header payload inside the file bytes; DataChunks
/// counts the gameplay data chunks.
/// </summary>
internal sealed record ReplayEnvelope(
    int HeaderOffset, int HeaderBytes, uint DurationMs, int DataChunks)
{
    public const int MaxBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Four hours is 14,400,000 ms.
    /// </summary>
    public const uint MaxDurationMs = 4 * 60 * 60 * 1000;

    public static ReplayEnvelope Read(ReadOnlySpan<byte> bytes)
    {
        Cursor cursor = new(bytes);
        // The || short-circuits, so the version is read only when the first value matches.
        if (cursor.UInt32() != 0x1CA2E27F || cursor.UInt32() != 7)
            throw new InvalidDataException("Expected a native Unreal local-file replay, version 7.");
        cursor.SkipCustomVersions();
        uint durationMs = cursor.UInt32();
        if (durationMs is 0 or > MaxDurationMs)
            throw new InvalidDataException("Expected a completed recording with a duration under four hours.");
        cursor.Skip(sizeof(int) * 2);
        cursor.SkipString(4096);
        // A nonzero value here is treated as a recording still in progress.
        if (cursor.UInt32() != 0)
            throw new InvalidDataException("Stop recording before converting the file.");
        cursor.Skip(sizeof(int) * 2);
        // All three values must be zero; anything else is rejected as a compressed or encrypted
        // recording.
        if (cursor.UInt32() != 0 || cursor.UInt32() != 0 || cursor.UInt32() != 0)
            throw new InvalidDataException("This converter supports uncompressed, unencrypted local recordings.");

        // -1 marks that no header chunk has been seen yet.
        int headerOffset = -1, headerBytes = 0, dataChunks = 0;
        uint previousEnd = 0;
        while (!cursor.End)
        {
            uint type = cursor.UInt32();
            int size = cursor.Int32();
            int payloadOffset = cursor.Position;
            // Types 0 to 3 are accepted, but only 0 and 1 are inspected; other chunks are just
            // skipped through Take.
            if (type > 3 || size <= 0 || size > cursor.Remaining)
                throw new InvalidDataException("The local replay chunk table is invalid or truncated.");
            ReadOnlySpan<byte> payload = cursor.Take(size);
            if (type == 0)
            {
                // At most one header is allowed, it must come before any data chunk, and it may
                // not exceed 64 KiB.
                if (headerOffset >= 0 || dataChunks > 0 || size > 64 * 1024)
                    throw new InvalidDataException("The replay has an unsupported network header.");
                headerOffset = payloadOffset;
                headerBytes = size;
                Cursor header = new(payload);
                if (header.UInt32() != 0x2CF5A13D || header.UInt32() != 19)
                    throw new InvalidDataException("Expected Unreal network replay header version 19.");
                header.SkipCustomVersions();
            }
            if (type == 1)
            {
                if (headerOffset < 0)
                    throw new InvalidDataException("The replay has no network header before gameplay data.");
                Cursor data = new(payload);
                uint start = data.UInt32(), end = data.UInt32();
                int bits = data.Int32(), buffered = data.Int32();
                // Data chunks must tile time without gaps, starting at 0, e.g. 0–2000 then
                // 2000–4500. Both size fields must equal the bytes left after the 16-byte prefix.
                if (start != previousEnd || end < start || end > durationMs ||
                    bits != data.Remaining || buffered != bits)
                    throw new InvalidDataException("The replay data chunk size or time range is invalid.");
                previousEnd = end;
                dataChunks++;
            }
        }
        // The last data chunk must end exactly at the declared duration, e.g. 4500 ms for a 4500
        // ms recording.
        if (headerOffset < 0 || dataChunks == 0 || previousEnd != durationMs)
            throw new InvalidDataException("The replay does not contain a complete gameplay stream.");
        return new ReplayEnvelope(headerOffset, headerBytes, durationMs, dataChunks);
    }

    /// <summary>
    /// Forward-only little-endian reader over a span; every read goes through Take, so no read can
    /// pass the end.
    /// </summary>
    private ref struct Cursor
    {
        private readonly ReadOnlySpan<byte> bytes;

        public Cursor(ReadOnlySpan<byte> bytes)
        {
            Position = 0;
            this.bytes = bytes;
        }

        public int Position { readonly get; private set; }
        public int Remaining => bytes.Length - Position;
        public bool End => Remaining == 0;
        public int Int32() => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(Take(sizeof(int)));
        public uint UInt32() => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(Take(sizeof(int)));
        public void Skip(int size) => Take(size);

        /// <summary>
        /// Position advances only after the bounds check passes, and a failed check throws
        /// InvalidDataException.
        /// </summary>
        public ReadOnlySpan<byte> Take(int size)
        {
            if (size < 0 || size > Remaining)
                throw new InvalidDataException("Unexpected end of replay metadata.");
            var result = bytes.Slice(Position, size);
            Position += size;
            return result;
        }

        /// <summary>
        /// A negative count means UTF-16 characters at two bytes each: -5 skips 10 bytes, 5 skips
        /// 5. The limit applies to the count with either sign.
        /// </summary>
        public void SkipString(int max)
        {
            int count = Int32();
            if (count < -max || count > max)
                throw new InvalidDataException("Replay metadata string is too long.");
            Skip(count < 0 ? -2 * count : count);
        }

        /// <summary>
        /// Each entry is 20 bytes, up to 128 entries; checked keeps the multiplication from
        /// overflowing silently.
        /// </summary>
        public void SkipCustomVersions()
        {
            int count = Int32();
            if (count is < 0 or > 128)
                throw new InvalidDataException("Invalid replay custom version table.");
            Skip(checked(count * (16 + sizeof(int))));
        }
    }
}

internal sealed record PlayerEvent(double T, string? Name, string? SteamId);

/// <summary>
/// Internal properties are working state for timeline building; System.Text.Json writes only public
/// properties by default, so they are left out of the output.
/// </summary>
internal sealed record ActorTrack(string Id, uint Guid, string Name, double StartedS)
{
    public double? EndedS { get; set; }
    public List<PositionSample> Positions { get; } = [];
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<PlayerEvent>? PlayerEvents { get; set; }

    internal uint PlayerStateGuid { get; set; }
    internal bool PlayerStateReferenceIsCurrent { get; set; }
    internal string? SteamId { get; set; }
    internal double? LastSteamIdUpdateS { get; set; }
    internal double? LastPlayerStateUpdateS { get; set; }
}

/// <summary>
/// Binds these properties by export name for any group whose path starts with the prefix.
/// </summary>
[NetFieldExportGroupPrefix("/Game/TheIsle/Core/Characters/Dinosaurs/", ParseMode.Full)]
public sealed class DinosaurMovement : INetFieldExportGroup
{
    [NetFieldExport("ReplicatedMovement", RepLayoutCmdType.Property, ParseMode.Full)]
    public ExactMovement? ReplicatedMovement { get; set; }

    [NetFieldExport("SteamId", RepLayoutCmdType.Property, ParseMode.Full)]
    public ExactIdentityString? SteamId { get; set; }

    [NetFieldExport("PlayerState", RepLayoutCmdType.Property, ParseMode.Full)]
    public ExactPlayerStateReference? PlayerState { get; set; }
}

[NetFieldExportGroup("/Game/TheIsle/Core/Player/BP_PlayerState.BP_PlayerState_C", ParseMode.Full)]
public sealed class GatewayPlayerState : INetFieldExportGroup
{
    [NetFieldExport("PlayerNamePrivate", RepLayoutCmdType.Property, ParseMode.Full)]
    public ExactIdentityString? PlayerNamePrivate { get; set; }
}

public sealed class ExactPlayerStateReference : IProperty
{
    public uint Value { get; private set; }

    /// <summary>
    /// The value is kept only when the packed integer fills the field exactly, without error, and
    /// has its low bit clear; otherwise Value is left unchanged.
    /// </summary>
    public void Serialize(NetBitReader reader)
    {
        uint raw = reader.ReadIntPacked();
        if (reader.AtEnd() && !reader.IsError && (raw & 1) == 0)
            Value = raw;
    }
}

public sealed class ExactIdentityString : IProperty
{
    public string? Value { get; private set; }

    /// <summary>
    /// The length prefix is limited to 129 in either direction, and a negative length means UTF-16.
    /// Example: raw 6 needs exactly 6 bytes ending in a zero and decodes 5 bytes as UTF-8; raw -6
    /// needs 12 bytes ending in two zeros and decodes 10 bytes as 5 characters. Trimmed text that
    /// is empty or has control characters is dropped.
    /// </summary>
    public void Serialize(NetBitReader reader)
    {
        int raw = reader.ReadInt32();
        if (reader.IsError || raw is < -129 or > 129)
            return;
        int count = raw < 0 ? -2 * raw : raw;
        if (count == 0 || reader.GetBitsLeft() != count * 8)
            return;
        var bytes = reader.ReadBytes(count);
        int terminatorBytes = raw < 0 ? 2 : 1;
        if (reader.IsError || bytes[^1] != 0 ||
            terminatorBytes == 2 && bytes[^2] != 0)
            return;
        string text = (raw < 0
                ? System.Text.Encoding.Unicode
                : System.Text.Encoding.UTF8)
            .GetString(bytes[..^terminatorBytes]).Trim();
        if (text.Length != 0 && !text.Any(char.IsControl))
            Value = text;
    }
}

public sealed class ExactMovement : IProperty
{
    public FRepMovement? Value { get; private set; }

    /// <summary>
    /// Movement is decoded with the listed quantizations and kept only if it uses the whole field
    /// without a reader error.
    /// </summary>
    public void Serialize(NetBitReader reader)
    {
        var movement = reader.SerializeRepMovement(
            VectorQuantization.RoundTwoDecimals,
            RotatorQuantization.ByteComponents,
            VectorQuantization.RoundWholeNumber);
        if (reader.AtEnd() && !reader.IsError)
            Value = movement;
    }
}

/// <summary>
/// Names the replay's player controller class to the library through the attribute alone; the class
/// has no members.
/// </summary>
[PlayerController("BP_ReplayPlayerController_C")]
public sealed class ReplayController
{
}
