// A plain stand-in for the Unreal.Core package, which no registry here serves: it reads the replay
// layout in shared/replay-format.md and calls the reader's overrides in the order given there.
using System.Numerics;
using System.Reflection;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace Unreal.Core;

public abstract class ReplayReader<T> where T : Models.Replay, new()
{
    private const int MaxChannels = 32768, MaxPacketBytes = 2048;

    protected readonly NetGuidCache _netGuidCache = new();
    private readonly List<GroupType> groupTypes = [];
    private readonly string? playerControllerClass;

    protected ReplayReader()
    {
        // The export groups and the player controller are the reader's own assembly's classes.
        foreach (var type in GetType().Assembly.GetTypes())
        {
            playerControllerClass ??= type.GetCustomAttribute<PlayerControllerAttribute>()?.ClassName;
            var path = type.GetCustomAttribute<NetFieldExportGroupAttribute>()?.Path;
            var prefix = type.GetCustomAttribute<NetFieldExportGroupPrefixAttribute>()?.Prefix;
            if ((path ?? prefix) is { } name)
                groupTypes.Add(new(name, path is null, type, type.GetProperties()
                    .Where(property => property.GetCustomAttribute<NetFieldExportAttribute>() is not null)
                    .ToDictionary(property => property.GetCustomAttribute<NetFieldExportAttribute>()!.Name)));
        }
    }

    protected T Replay { get; } = new();
    protected float CurrentTimeSeconds { get; private set; }
    protected UChannel?[] Channels { get; } = new UChannel?[MaxChannels];

    public T ReadReplay(FArchive archive)
    {
        archive.ReadUInt32();
        archive.ReplayVersion = archive.ReadUInt32();
        SkipCustomVersions(archive);
        Replay.Info.LengthInMs = archive.ReadUInt32();
        archive.SkipBytes(8); // network version, changelist
        archive.ReadFString(); // friendly name
        // This stub only skips the compressed and encrypted flags and never decompresses or
        // decrypts. Unreal.Core records these flags in the replay info and handles such data.
        archive.SkipBytes(4 + 8 + 4 + 4 + 4); // live, timestamp, compressed, encrypted, key length
        while (!archive.AtEnd())
        {
            uint type = archive.ReadUInt32();
            int size = archive.ReadInt32();
            long start = archive.Position;
            // Only header and data chunks are parsed here; other chunk types are passed over by
            // the seek below, whereas Unreal.Core can also read checkpoint and event chunks.
            if (type == 0)
                ReadReplayHeader(archive);
            else if (type == 1)
                ReadReplayData(archive, size);
            archive.Seek(start + size, SeekOrigin.Begin);
        }
        return Replay;
    }

    public virtual void ReadReplayHeader(FArchive archive)
    {
        archive.ReadUInt32();
        archive.NetworkVersion = archive.ReadUInt32();
        SkipCustomVersions(archive);
        uint checksum = archive.ReadUInt32();
        archive.EngineNetworkVersion = (EngineNetworkVersionHistory)archive.ReadUInt32();
        archive.SkipBytes(4 + 16); // game network protocol version, guid
        Replay.Header = new ReplayHeader
        {
            EngineNetworkVersion = archive.EngineNetworkVersion,
            Major = archive.ReadUInt16(),
            Minor = archive.ReadUInt16(),
        };
        archive.SkipBytes(2); // patch
        archive.NetworkReplayVersion = (checksum, archive.ReadUInt32());
        archive.ReadFString(); // branch
        Replay.Header.LevelNamesAndTimes = ReadArray(archive, () => (archive.ReadFString(), archive.ReadUInt32()));
        archive.ReplayHeaderFlags = archive.ReadUInt32();
        ReadArray(archive, archive.ReadFString); // game specific data
    }

    public virtual void ReadReplayData(FArchive archive, int size)
    {
        archive.SkipBytes(8); // start and end time
        int length = archive.ReadInt32();
        archive.ReadInt32(); // memory size
        using var frames = DecryptBuffer(archive, length);
        while (!frames.AtEnd() && !frames.IsError)
            ReadDemoFrameIntoPlaybackPackets(frames);
    }

    protected virtual FArchive DecryptBuffer(FArchive archive, int size) => new BinaryReader(archive.ReadMemory(size));

    public virtual void ReadDemoFrameIntoPlaybackPackets(FArchive archive)
    {
        archive.ReadInt32(); // level index
        CurrentTimeSeconds = archive.ReadSingle();
        ReadNetFieldExports(archive);
        ReadNetExportGuids(archive);
        while (ReadPacket(archive) == PacketState.Success)
        {
        }
    }

    public abstract void ReadNetFieldExports(FArchive archive);

    protected NetFieldExport? ReadNetFieldExport(FArchive archive)
    {
        if (archive.ReadByte() == 0)
            return null;
        uint handle = archive.ReadIntPacked();
        archive.ReadUInt32(); // checksum
        return new NetFieldExport { Handle = handle, Name = archive.ReadFString() };
    }

    public virtual void ReadNetExportGuids(FArchive archive)
    {
        uint count = archive.ReadIntPacked();
        for (uint i = 0; i < count && !archive.IsError; i++)
        {
            int size = archive.ReadInt32();
            long end = archive.Position + size;
            ReadNetGuidExport(archive);
            archive.Seek(end, SeekOrigin.Begin);
        }
    }

    public virtual PacketState ReadPacket(FArchive archive)
    {
        int size = archive.ReadInt32();
        if (size == 0)
            return PacketState.End;
        var packet = size is > 0 and <= MaxPacketBytes ? archive.ReadMemory(size) : [];
        // The highest set bit of the last byte ends the packet.
        if (archive.IsError || packet is [] or [.., 0])
            return PacketState.Error;
        var bits = new NetBitReader(packet, (size - 1) * 8 + BitOperations.Log2(packet[^1]));
        while (!bits.AtEnd())
        {
            bool open = bits.ReadBit(), close = bits.ReadBit();
            uint channel = bits.ReadIntPacked();
            var bunch = bits.ReadBitReader((int)bits.ReadIntPacked());
            if (bits.IsError || channel >= MaxChannels || !ReadBunch(channel, open, close, bunch))
                return PacketState.Error;
        }
        return PacketState.Success;
    }

    protected abstract void OnChannelOpened(uint channelIndex, NetworkGUID? actor);
    protected abstract void OnChannelClosed(uint channelIndex, NetworkGUID? actor);
    protected abstract void OnExportRead(uint channelIndex, INetFieldExportGroup exportGroup);
    protected abstract void OnExternalDataRead(uint channelIndex, IExternalData externalData);
    protected abstract void OnNetDeltaRead(uint channelIndex, NetDeltaUpdate? update);
    protected abstract bool IgnoreGroupOnChannel(uint channelIndex, INetFieldExportGroup exportGroup);

    private static void SkipCustomVersions(FArchive archive) => archive.SkipBytes(archive.ReadInt32() * (16 + 4));

    private static TItem[] ReadArray<TItem>(FArchive archive, Func<TItem> read)
    {
        int count = archive.ReadInt32();
        List<TItem> items = [];
        for (int i = 0; i < count && !archive.IsError; i++)
            items.Add(read());
        return [.. items];
    }

    private void ReadNetGuidExport(FArchive archive)
    {
        uint guid = archive.ReadIntPacked();
        if (guid == 0)
            return;
        byte flags = archive.ReadByte();
        if ((flags & 1) != 0)
        {
            ReadNetGuidExport(archive); // outer
            _netGuidCache.NetGuidToPathName[guid] = archive.ReadFString();
        }
        if ((flags & 4) != 0)
            archive.ReadUInt32(); // checksum
    }

    private bool ReadBunch(uint index, bool open, bool close, NetBitReader bits)
    {
        if (open)
        {
            var actor = new Actor
            {
                ActorNetGUID = new(bits.ReadIntPacked()),
                Archetype = new(bits.ReadIntPacked()),
            };
            if (bits.ReadBit())
                actor.Location = bits.ReadQuantizedVector(VectorQuantization.RoundTwoDecimals);
            if (_netGuidCache.TryGetPathName(actor.Archetype.Value, out var className) &&
                className == playerControllerClass)
                bits.ReadByte(); // player index
            if (bits.IsError)
                return false;
            Channels[index] = new UChannel { Actor = actor };
            OnChannelOpened(index, actor.ActorNetGUID);
        }
        if (Channels[index]?.Actor is not { } current)
            return true;
        ReadProperties(index, current, bits);
        if (bits.IsError)
            return false;
        if (close)
        {
            OnChannelClosed(index, current.ActorNetGUID);
            Channels[index] = null;
        }
        return true;
    }

    private void ReadProperties(uint index, Actor actor, NetBitReader bits)
    {
        // The actor's class group is the one whose path ends in its class name.
        _netGuidCache.TryGetPathName(actor.Archetype?.Value ?? 0, out var className);
        var group = _netGuidCache.NetFieldExportGroupMap.Values
            .FirstOrDefault(group => group.PathName[(group.PathName.LastIndexOf('.') + 1)..] == className);
        var type = groupTypes.FirstOrDefault(type => group is not null &&
            (type.Prefix ? group.PathName.StartsWith(type.Path, StringComparison.Ordinal) : group.PathName == type.Path));
        var instance = type is null ? null : (INetFieldExportGroup)Activator.CreateInstance(type.Type)!;
        if (instance is not null && IgnoreGroupOnChannel(index, instance))
            instance = null;
        bool read = false;
        while (!bits.AtEnd() && !bits.IsError)
        {
            uint handle = bits.ReadIntPacked();
            var propertyBits = bits.ReadBitReader((int)bits.ReadIntPacked());
            if (instance is null || bits.IsError || !group!.IsValidIndex(handle) ||
                group.NetFieldExports[handle] is not { } export ||
                !type!.Properties.TryGetValue(export.Name, out var property))
                continue;
            var value = (IProperty)Activator.CreateInstance(property.PropertyType)!;
            value.Serialize(propertyBits);
            property.SetValue(instance, value);
            read = true;
        }
        if (read)
            OnExportRead(index, instance!);
    }

    private sealed record GroupType(string Path, bool Prefix, Type Type, Dictionary<string, PropertyInfo> Properties);
}

/// <summary>What the guid exports named, and the field export groups by path and path index.</summary>
public class NetGuidCache
{
    private readonly Dictionary<uint, NetFieldExportGroup> groupsByIndex = [];

    public Dictionary<string, NetFieldExportGroup> NetFieldExportGroupMap { get; } = [];
    internal Dictionary<uint, string> NetGuidToPathName { get; } = [];

    public void AddToExportGroupMap(string pathName, NetFieldExportGroup group)
    {
        NetFieldExportGroupMap[pathName] = group;
        groupsByIndex[group.PathNameIndex] = group;
    }

    public NetFieldExportGroup? GetNetFieldExportGroupFromIndex(uint index) => groupsByIndex.GetValueOrDefault(index);

    /// <summary>The path's last part, without a leading "Default__".</summary>
    public bool TryGetPathName(uint guid, out string name)
    {
        name = "";
        if (!NetGuidToPathName.TryGetValue(guid, out var path))
            return false;
        name = path[(path.LastIndexOf('/') + 1)..];
        name = name[(name.LastIndexOf('.') + 1)..];
        if (name.StartsWith("Default__", StringComparison.Ordinal))
            name = name["Default__".Length..];
        return true;
    }
}
