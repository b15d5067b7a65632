/*
 * Builds whole replay files in memory for the tests, in the order the stub ReplayReader reads
 * them: the file header, a header chunk, then data chunks, the first of which holds every frame.
 * Bits collects packet and property bits least significant first and packs them into bytes. Each
 * builder wraps the Bits of the one before it, from property value to property to bunch to packet.
 * The first frame also exports the field groups and archetype paths, so every later bunch can be
 * matched to its group by class name.
 */
using System.Text;
using Unreal.Core;

/// <summary>Bits written least significant first, as the replay's packets and properties hold them.</summary>
internal sealed class Bits
{
    private readonly List<bool> bits = [];

    public int Count => bits.Count;

    public Bits Add(ulong value, int count)
    {
        for (int i = 0; i < count; i++)
            bits.Add((value >> i & 1) != 0);
        return this;
    }

    public Bits Add(Bits other)
    {
        bits.AddRange(other.bits);
        return this;
    }

    /// <summary>
    /// Each byte holds seven value bits above a low flag that is set while more bytes follow, the
    /// form DecodeIntPacked reads. For example, 200 gives (72 &lt;&lt; 1) | 1 = 145, then 1
    /// &lt;&lt; 1 = 2.
    /// </summary>
    public Bits Packed(uint value)
    {
        for (uint more = value >> 7; ; value = more, more >>= 7)
        {
            Add((value & 127) << 1 | (more != 0 ? 1u : 0), 8);
            if (more == 0)
                return this;
        }
    }

    /// <summary>A quantized vector of 30-bit components, scaled by 100 for two decimals.</summary>
    public Bits Vector(double x, double y, double z, int scale = 100)
    {
        // Header 64 | 30 sets the scaled bit and a 30-bit component size. A negative component
        // keeps its two's complement low 30 bits, which the reader sign-extends: -2 at scale 100
        // is written as -200.
        Add(64 | 30, 7);
        foreach (double component in (double[])[x, y, z])
            Add((ulong)(long)Math.Round(component * scale), 30);
        return this;
    }

    public byte[] ToArray(bool terminated = false)
    {
        // The terminated form appends one set bit, which ReadPacket takes as the end marker. With
        // five data bits, the single byte has bit 5 set, Log2 gives 5, and five bits are read.
        var all = terminated ? [.. bits, true] : bits;
        var bytes = new byte[(all.Count + 7) / 8];
        for (int i = 0; i < all.Count; i++)
            if (all[i])
                bytes[i >> 3] |= (byte)(1 << (i & 7));
        return bytes;
    }

    public NetBitReader Reader() => new(ToArray(), Count);
}

/// <summary>Writes replays in the layout of shared/replay-format.md, so each test builds its own.</summary>
internal static class ReplayWriter
{
    public const string Gateway = "/Game/TheIsle/Maps/Game/Gateway/Gateway";
    public const uint Herrera = 3, Stego = 5, PlayerState = 7;

    // The first frame exports these groups, their fields and the archetypes above.
    private static readonly (string Path, string[] Fields)[] Groups =
    [
        ("/Game/TheIsle/Core/Characters/Dinosaurs/Herrera/BP_Herrera.BP_Herrera_C", ["ReplicatedMovement", "SteamId", "PlayerState"]),
        ("/Game/TheIsle/Core/Characters/Dinosaurs/Stego/BP_Stego.BP_Stego_C", ["ReplicatedMovement", "SteamId", "PlayerState"]),
        ("/Game/TheIsle/Core/Player/BP_PlayerState.BP_PlayerState_C", ["PlayerNamePrivate"]),
    ];
    /// <summary>
    /// TryGetPathName strips the Default__ prefix, leaving for example BP_Herrera_C, which matches
    /// the last part of the group path and links the archetype to its group.
    /// </summary>
    private static readonly (uint Guid, string Path)[] Archetypes =
        [(Herrera, "Default__BP_Herrera_C"), (Stego, "Default__BP_Stego_C"), (PlayerState, "Default__BP_PlayerState_C")];

    /// <summary>
    /// The defaults make a recording the converter accepts: version 7, header version 19, engine
    /// 42, not live, uncompressed, and one data chunk from 0 to durationMs. Each optional argument
    /// breaks one of these.
    /// </summary>
    public static byte[] Replay(uint durationMs, (float Time, Bits[] Bunches)[] frames, string map = Gateway,
        uint engine = 42, uint live = 0, uint compressed = 0, uint version = 7, uint headerVersion = 19,
        (uint Start, uint End)[]? chunks = null)
    {
        var file = Writer(out var stream);
        // After the friendly name come the 4 + 8 + 4 + 4 + 4 bytes that ReadReplay skips: live,
        // timestamp, compressed, encrypted and key length.
        file.Write(0x1CA2E27Fu); file.Write(version); file.Write(0); file.Write(durationMs);
        file.Write(0u); file.Write(0u); FString(file, "sample"); file.Write(live);
        file.Write(0L); file.Write(compressed); file.Write(0u); file.Write(0u);

        var header = Writer(out var headerStream);
        header.Write(0x2CF5A13Du); header.Write(headerVersion); header.Write(0);
        header.Write(0u); header.Write(engine); header.Write(0u); header.Write(new byte[16]);
        header.Write((ushort)5); header.Write((ushort)6); header.Write((ushort)0); header.Write(0u);
        FString(header, "release");
        // A single level entry, so the recording has one map and no map changes, followed by zero
        // flags and an empty game-specific array.
        header.Write(1); FString(header, map); header.Write(0u);
        header.Write(0u); header.Write(0);
        Chunk(file, 0, headerStream.ToArray());

        // Frames go only into the first data chunk; any further chunks serve only to test the time
        // ranges.
        chunks ??= [(0, durationMs)];
        for (int chunk = 0; chunk < chunks.Length; chunk++)
        {
            var data = Writer(out var dataStream);
            for (int i = 0; chunk == 0 && i < frames.Length; i++)
                Frame(data, frames[i].Time, frames[i].Bunches, exports: i == 0);
            var payload = Writer(out var payloadStream);
            payload.Write(chunks[chunk].Start); payload.Write(chunks[chunk].End);
            payload.Write((int)dataStream.Length); payload.Write((int)dataStream.Length);
            payload.Write(dataStream.ToArray());
            Chunk(file, 1, payloadStream.ToArray());
        }
        return stream.ToArray();
    }

    public static Bits Open(uint channel, uint guid, uint archetype, (double X, double Y, double Z)? at = null,
        params Bits[] properties)
    {
        // In the order ReadBunch reads it: actor guid, archetype guid, a location flag bit and, if
        // that bit is set, the spawn vector.
        var data = new Bits().Packed(guid).Packed(archetype).Add(at is null ? 0u : 1u, 1);
        if (at is { } point)
            data.Vector(point.X, point.Y, point.Z);
        return Bunch(channel, true, false, Join(data, properties));
    }

    public static Bits Update(uint channel, params Bits[] properties) => Bunch(channel, false, false, Join(new(), properties));
    public static Bits Close(uint channel) => Bunch(channel, false, true, new());

    // Dinosaur fields: 0 ReplicatedMovement, 1 SteamId, 2 PlayerState; the player state's: 0 PlayerNamePrivate.
    public static Bits Move(double x, double y, double z, byte yaw) =>
        Property(0, new Bits().Add(0, 2).Vector(x, y, z).Add(0, 1).Add(1, 1).Add(yaw, 8).Add(0, 1).Vector(0, 0, 0, 1));
    public static Bits SteamId(string id) => Property(1, Text(id));
    public static Bits PlayerStateOf(uint guid) => Property(2, new Bits().Packed(guid));
    public static Bits Name(string name) => Property(0, Text(name));

    public static Bits Text(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        var bits = new Bits().Add((uint)bytes.Length, 32);
        foreach (byte b in bytes)
            bits.Add(b, 8);
        return bits;
    }

    private static Bits Property(uint handle, Bits value) => new Bits().Packed(handle).Packed((uint)value.Count).Add(value);

    private static Bits Bunch(uint channel, bool open, bool close, Bits data) =>
        new Bits().Add(open ? 1u : 0, 1).Add(close ? 1u : 0, 1).Packed(channel).Packed((uint)data.Count).Add(data);

    private static Bits Join(Bits first, IEnumerable<Bits> rest) => rest.Aggregate(first, (all, next) => all.Add(next));

    private static void Frame(BinaryWriter data, float time, Bits[] bunches, bool exports)
    {
        data.Write(0); data.Write(time);
        // Every field of every group becomes one record carrying its group's 1-based index, path
        // and field count, so a handle is the field's position in Fields. The tail of each record
        // matches ReadNetFieldExport.
        var fields = exports ? Groups.SelectMany((group, index) => group.Fields.Select((name, handle) =>
            (Index: (uint)index + 1, group.Path, Count: group.Fields.Length, Handle: (uint)handle, Name: name))).ToArray() : [];
        Packed(data, (uint)fields.Length);
        foreach (var field in fields)
        {
            Packed(data, field.Index); Packed(data, 1); FString(data, field.Path); Packed(data, (uint)field.Count);
            data.Write((byte)1); Packed(data, field.Handle); data.Write(0u); FString(data, field.Name);
        }
        var archetypes = exports ? Archetypes : [];
        Packed(data, (uint)archetypes.Length);
        foreach (var (guid, path) in archetypes)
        {
            var export = Writer(out var exportStream);
            // Flag 1 means a path follows, and flag 4 is clear, so no checksum is read. Outer guid
            // 0 ends ReadNetGuidExport's recursion, and the size prefix lets ReadNetExportGuids
            // seek past the export.
            Packed(export, guid); export.Write((byte)1); Packed(export, 0); FString(export, path);
            data.Write((int)exportStream.Length); data.Write(exportStream.ToArray());
        }
        if (bunches.Length > 0)
        {
            var packet = Join(new(), bunches).ToArray(terminated: true);
            data.Write(packet.Length); data.Write(packet);
        }
        // Ends the frame's packets: a size of 0 makes ReadPacket return End, also when no packet
        // was written.
        data.Write(0);
    }

    private static void Chunk(BinaryWriter file, uint type, byte[] payload)
    {
        file.Write(type); file.Write(payload.Length); file.Write(payload);
    }

    private static void FString(BinaryWriter writer, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        writer.Write(bytes.Length); writer.Write(bytes);
    }

    private static void Packed(BinaryWriter writer, uint value) => writer.Write(new Bits().Packed(value).ToArray());

    private static BinaryWriter Writer(out MemoryStream stream) => new(stream = new MemoryStream());
}
