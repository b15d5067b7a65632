/*
 * Reads one network replay through the Unreal.Core reader and throws InvalidDataException for
 * anything outside the expected engine format, map or size limits. The header is checked against
 * the envelope first, then every data chunk and demo frame is counted and must move forward in
 * time. Export tables under the dinosaur package add class names, and channels opened for actors
 * of those classes get an ActorTrack that gathers position samples and identity events until the
 * channel closes. Name and identity changes set a shared flag that is flushed at the end of each
 * frame, and BuildTimeline packages the tracks afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unreal.Core;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

/// <summary>
/// Instances are single-use. All counters and maps accumulate over one parse, and BuildTimeline is
/// valid only after the whole replay has been read.
/// </summary>
sealed class GatewayReader(ReplayEnvelope envelope)
    : ReplayReader<Replay>
{
    /// <summary>
    /// ReadReplayHeader accepts only replays whose single level entry equals this path.
    /// </summary>
    private const string MapPackage = "/Game/TheIsle/Maps/Game/Gateway/Gateway";
    /// <summary>
    /// Export group paths with this prefix add their final object name to dinosaurClasses.
    /// </summary>
    private const string DinosaurPackage = "/Game/TheIsle/Core/Characters/Dinosaurs/";

    /// <summary>
    /// Each cap is checked before the count it guards grows, so oversized input throws rather than
    /// allocating without bound.
    /// </summary>
    private const int MaxTracks = 512;
    private const int MaxPositions = 100_000;
    private const int MaxExports = 65_536;
    private const int MaxTotalExportSlots = 500_000;
    private const int MaxFrames = 1_000_000;
    private const int MaxPlayerEvents = 100_000;
    private const int MaxPlayerStates = 4096;
    private const int MaxExportGroups = 4096;
    private const int MaxPathLength = 4096;
    /// <summary>
    /// A channel's actor archetype must resolve to this class before its PlayerNamePrivate is
    /// recorded.
    /// </summary>
    private const string PlayerStateClass = "BP_PlayerState_C";

    /// <summary>
    /// Filled from export groups and checked when a channel opens, so a class is tracked only if
    /// its export table arrived before the channel opened.
    /// </summary>
    private readonly HashSet<string> dinosaurClasses = [];
    /// <summary>
    /// Removed on close, so a reused channel number starts a new track.
    /// </summary>
    private readonly Dictionary<uint, ActorTrack> activeChannels = [];
    /// <summary>
    /// Kept after close, so a reopened actor GUID gets a distinct track id.
    /// </summary>
    private readonly Dictionary<uint, int> generations = [];
    private readonly List<ActorTrack> tracks = [];
    /// <summary>
    /// Null names are stored too and count toward MaxPlayerStates.
    /// </summary>
    private readonly Dictionary<uint, string?> playerNames = [];
    private int positions, playerEvents;
    /// <summary>
    /// ReadDemoFrameIntoPlaybackPackets clears this after refreshing every open track.
    /// </summary>
    private bool playerInfoChanged;
    private int chunks;
    /// <summary>
    /// Running total of property slots allocated across all export groups.
    /// </summary>
    private uint exportSlots;
    /// <summary>
    /// Frames may not go backwards from this time, and BuildTimeline stretches the duration to it.
    /// </summary>
    private double lastFrame;

    public int FrameCount { get; private set; }

    /// <summary>
    /// The parse must have consumed exactly envelope.DataChunks, seen a frame and been given the
    /// envelope duration in seconds; for example, DurationMs 90500 requires 90.5. Tracks without
    /// positions are dropped.
    /// </summary>
    public Timeline BuildTimeline(double recordedDuration)
    {
        if (chunks != envelope.DataChunks || FrameCount == 0 || recordedDuration != envelope.DurationMs / 1000.0)
            throw new InvalidDataException("The parser did not consume the expected replay data chunks.");
        var actors = tracks.Where(track => track.Positions.Count != 0).ToArray();
        if (actors.Length == 0)
            throw new InvalidDataException("This recording contains no supported dinosaur positions.");
        return new(1, "Gateway", Math.Max(recordedDuration, lastFrame), actors);
    }

    public override void ReadReplayHeader(FArchive archive)
    {
        // Reading from a separate buffer of exactly HeaderBytes lets AtEnd prove the header parser
        // used every byte.
        if (archive.Position != envelope.HeaderOffset)
            throw new InvalidDataException("Unexpected network header position.");
        using var headerArchive = new Unreal.Core.BinaryReader(archive.ReadMemory(envelope.HeaderBytes))
        {
            ReplayVersion = archive.ReplayVersion,
        };
        base.ReadReplayHeader(headerArchive);
        if (headerArchive.IsError || !headerArchive.AtEnd() ||
            Replay.Header.Major != 5 || Replay.Header.Minor != 6 ||
            Replay.Header.EngineNetworkVersion != EngineNetworkVersionHistory.HISTORY_REPLICATION_FRAGMENTATION)
            throw new InvalidDataException("Expected the verified Unreal 5.6 engine network format 42.");
        if (Replay.Header.LevelNamesAndTimes.Length != 1 ||
            Replay.Header.LevelNamesAndTimes[0].Item1 != MapPackage)
            throw new InvalidDataException("Expected a recording of Gateway without map changes.");
        // Later chunks are read with these settings, and DecryptBuffer copies them from this
        // archive.
        archive.EngineNetworkVersion = headerArchive.EngineNetworkVersion;
        archive.NetworkVersion = headerArchive.NetworkVersion;
        archive.ReplayHeaderFlags = headerArchive.ReplayHeaderFlags;
        archive.NetworkReplayVersion = headerArchive.NetworkReplayVersion;
    }

    protected override FArchive DecryptBuffer(FArchive archive, int size)
    {
        // Nothing is decrypted: the next size bytes are wrapped in a bounded reader carrying the
        // same version settings.
        return new Unreal.Core.BinaryReader(archive.ReadMemory(size))
        {
            EngineNetworkVersion = archive.EngineNetworkVersion,
            NetworkVersion = archive.NetworkVersion,
            ReplayHeaderFlags = archive.ReplayHeaderFlags,
            ReplayVersion = archive.ReplayVersion,
            NetworkReplayVersion = archive.NetworkReplayVersion,
        };
    }

    public override void ReadReplayData(FArchive archive, int size)
    {
        // BuildTimeline requires the final count to equal envelope.DataChunks, and error messages
        // report it.
        chunks++;
        base.ReadReplayData(archive, size);
    }

    public override void ReadDemoFrameIntoPlaybackPackets(FArchive archive)
    {
        if (FrameCount >= MaxFrames)
            throw new InvalidDataException("The replay exceeds the native frame limit.");
        var offset = archive.Position;
        base.ReadDemoFrameIntoPlaybackPackets(archive);
        var frameTime = CurrentTimeSeconds;
        // A frame must advance the archive, leave it error-free, and have a finite time from the
        // previous frame up to the recorded duration plus one millisecond. Equal times are
        // allowed.
        if (archive.IsError || archive.Position <= offset || !float.IsFinite(frameTime) ||
            frameTime < lastFrame || frameTime > (envelope.DurationMs + 1u) / 1000.0)
            throw new InvalidDataException($"Cannot safely read replay chunk {chunks}, frame byte {offset}.");
        lastFrame = frameTime;
        FrameCount++;
        // Identity changes from anywhere in the frame are applied once at the frame's end time, so
        // each open track gains at most one event per frame.
        if (playerInfoChanged)
        {
            foreach (var track in activeChannels.Values)
                UpdatePlayerInfo(track, frameTime);
            playerInfoChanged = false;
        }
    }

    public override PacketState ReadPacket(FArchive archive)
    {
        var state = base.ReadPacket(archive);
        if (state == PacketState.Error || archive.IsError)
            throw new InvalidDataException($"Invalid packet in replay chunk {chunks} at byte {archive.Position}.");
        return state;
    }

    public override void ReadNetFieldExports(FArchive archive)
    {
        // Each entry names a group by index, and a flag of 1 means a path and property count
        // follow that create or widen the group.
        var exportCount = archive.ReadIntPacked();
        if (exportCount > MaxExports)
            throw new InvalidDataException("Too many native field exports in one frame.");
        for (var i = 0; i < exportCount; i++)
        {
            var pathNameIndex = archive.ReadIntPacked();
            var exported = archive.ReadIntPacked();
            if (exported > 1 || archive.IsError)
                throw new InvalidDataException("Invalid native export header.");
            // An entry without a description still fills a group registered earlier. The result is
            // null for an unknown index.
            var group = _netGuidCache.GetNetFieldExportGroupFromIndex(pathNameIndex);
            if (exported == 1)
            {
                var descriptionStart = archive.Position;
                var length = archive.ReadInt32();
                // The length is only peeked and the position is rewound, so ReadFString reads it
                // again. Negative lengths mark UTF-16 strings, so the bound holds for either sign.
                if (length is < -MaxPathLength or > MaxPathLength)
                    throw new InvalidDataException("Native field path is too long.");
                archive.Seek(descriptionStart, SeekOrigin.Begin);
                var pathName = archive.ReadFString();
                var numExports = archive.ReadIntPacked();
                if (numExports > MaxExports || archive.IsError)
                    throw new InvalidDataException("Invalid native property table size.");
                // A new path is registered only within MaxExportGroups and the remaining slot
                // budget.
                if (!_netGuidCache.NetFieldExportGroupMap.TryGetValue(pathName, out group))
                {
                    if (_netGuidCache.NetFieldExportGroupMap.Count >= MaxExportGroups ||
                        exportSlots + numExports > MaxTotalExportSlots)
                        throw new InvalidDataException("Too many native property tables.");
                    exportSlots += numExports;
                    group = new NetFieldExportGroup
                    {
                        PathName = pathName,
                        PathNameIndex = pathNameIndex,
                        NetFieldExportsLength = numExports,
                        NetFieldExports = new NetFieldExport[(int)numExports],
                    };
                    _netGuidCache.AddToExportGroupMap(pathName, group);
                    // The text after the last '/' and then after the last '.' is kept, so
                    // ".../Dinosaurs/A/BP_A.BP_A_C" adds "BP_A_C".
                    if (pathName.StartsWith(DinosaurPackage, StringComparison.Ordinal) &&
                        Path.GetFileName(pathName) is { } objectName)
                        dinosaurClasses.Add(objectName[(objectName.LastIndexOf('.') + 1)..]);
                }
                else if (numExports > group.NetFieldExportsLength)
                {
                    // Growing copies the filled slots into the larger array and charges only the
                    // extra slots. A smaller count leaves the group unchanged.
                    var added = numExports - group.NetFieldExportsLength;
                    if (exportSlots + added > MaxTotalExportSlots)
                        throw new InvalidDataException("Too many native property table slots.");
                    exportSlots += added;
                    var old = group.NetFieldExports;
                    group.NetFieldExports = new NetFieldExport[(int)numExports];
                    group.NetFieldExportsLength = numExports;
                    Array.Copy(old, group.NetFieldExports, old.Length);
                }
            }
            // The export is read even for an unknown group so the archive keeps its place, but it
            // is stored only at a valid handle.
            var export = ReadNetFieldExport(archive);
            if (archive.IsError)
                throw new InvalidDataException("Malformed native field export.");
            if (group is not null && export is not null && group.IsValidIndex(export.Handle))
                group.NetFieldExports[(int)export.Handle] = export;
        }
    }

    public override void ReadNetExportGuids(FArchive archive)
    {
        // A first pass checks that every length-prefixed entry is positive, at most MaxExports and
        // readable, then rewinds so the base reader parses the same bytes.
        var start = archive.Position;
        var count = archive.ReadIntPacked();
        if (count > MaxExports)
            throw new InvalidDataException("Too many native object exports in one frame.");
        for (var i = 0; i < count; i++)
        {
            var length = archive.ReadInt32();
            if (length <= 0 || length > MaxExports || !archive.CanRead(length))
                throw new InvalidDataException("Invalid native object export size.");
            archive.SkipBytes(length);
        }
        archive.Seek(start, SeekOrigin.Begin);
        base.ReadNetExportGuids(archive);
    }

    protected override void OnChannelOpened(uint channel, NetworkGUID? guid)
    {
        // Only actors whose archetype resolves to a learned class shaped like "BP_…_C" with 6 to
        // 100 characters are tracked.
        var actor = Channels[(int)channel]?.Actor;
        if (actor?.Archetype is null || guid is null) return;
        if (!_netGuidCache.TryGetPathName(actor.Archetype.Value, out var className) ||
            !dinosaurClasses.Contains(className)) return;
        if (!className.StartsWith("BP_", StringComparison.Ordinal) ||
            !className.EndsWith("_C", StringComparison.Ordinal) || className.Length is < 6 or > 100)
            return;
        if (tracks.Count >= MaxTracks)
            throw new InvalidDataException("The replay exceeds the dinosaur track limit.");

        // The second opening of GUID 42 gets the track id "42:2".
        var generation = generations.GetValueOrDefault(guid.Value) + 1;
        generations[guid.Value] = generation;
        if (activeChannels.ContainsKey(channel))
            throw new InvalidDataException("A dinosaur channel was unexpectedly reused while open.");
        // Stripping "BP_" and "_C" turns "BP_Abc_C" into the kind "Abc".
        var track = new ActorTrack($"{guid.Value}:{generation}", guid.Value,
            className[3..^2], CurrentTimeSeconds);
        tracks.Add(track);
        activeChannels.Add(channel, track);
        // A zero origin gives no spawn sample.
        if (actor.Location is { } origin && (origin.X != 0 || origin.Y != 0 || origin.Z != 0))
            Add(track, origin, null, "spawn");
    }

    protected override void OnChannelClosed(uint channel, NetworkGUID? guid)
    {
        // The closed track stays in tracks with its end time, and the closing GUID is dropped as a
        // player state from the open tracks.
        if (activeChannels.Remove(channel, out var track)) track.EndedS = CurrentTimeSeconds;
        if (guid is not null) ForgetPlayerState(guid.Value, activeChannels.Values);
    }

    protected override void OnExportRead(uint channel, INetFieldExportGroup group)
    {
        if (group is DinosaurMovement movement && activeChannels.TryGetValue(channel, out var track))
        {
            if (movement.ReplicatedMovement?.Value is { } movementValue)
                Add(track, movementValue.Location, movementValue.Rotation.Yaw, "movement");
            ObservePawnIdentity(track, movement, CurrentTimeSeconds);
        }
        else if (group is GatewayPlayerState { PlayerNamePrivate: { } name } &&
                 Channels[(int)channel]?.Actor is { Archetype.Value: var archetype, ActorNetGUID.Value: > 0 } owner &&
                 _netGuidCache.TryGetPathName(archetype, out var playerStateClass) &&
                 playerStateClass == PlayerStateClass)
            ObservePlayerStateName(owner.ActorNetGUID.Value, name.Value);
    }

    internal void ForgetPlayerState(uint guid, IEnumerable<ActorTrack> pawns)
    {
        // Tracks keep PlayerStateGuid but stop resolving a name until the pawn reports that GUID
        // again.
        playerInfoChanged |= playerNames.Remove(guid);
        foreach (var track in pawns)
            if (track.PlayerStateGuid == guid && track.PlayerStateReferenceIsCurrent)
            {
                track.PlayerStateReferenceIsCurrent = false;
                playerInfoChanged = true;
            }
    }

    internal void ObservePlayerStateName(uint guid, string? name)
    {
        var known = playerNames.TryGetValue(guid, out var previous);
        if (known && previous == name) return;
        if (!known && playerNames.Count >= MaxPlayerStates)
            throw new InvalidDataException("The replay exceeds the active player state limit.");
        playerNames[guid] = name;
        playerInfoChanged = true;
    }

    internal void ObservePawnIdentity(ActorTrack track, DinosaurMovement dinosaur, double time)
    {
        // Only 17 ASCII digits with the fixed prefix are kept, and any other value sets SteamId to
        // null.
        if (dinosaur.SteamId is { } steamId)
        {
            track.LastSteamIdUpdateS = time;
            var current = steamId.Value is { Length: 17 } value &&
                value.StartsWith("7656", StringComparison.Ordinal) &&
                value.All(char.IsAsciiDigit) ? value : null;
            if (track.SteamId != current)
            {
                // A switch away from a known id drops the player-state reference, unless a
                // reference was recorded at this same time.
                if (track.SteamId is not null && track.LastPlayerStateUpdateS != time)
                {
                    track.PlayerStateGuid = 0;
                    track.PlayerStateReferenceIsCurrent = false;
                }
                track.SteamId = current;
                playerInfoChanged = true;
            }
        }
        if (dinosaur.PlayerState is { } player)
        {
            track.LastPlayerStateUpdateS = time;
            // An unchanged reference is skipped, but a GUID made non-current by ForgetPlayerState
            // becomes current again when reported.
            if (track.PlayerStateGuid == player.Value &&
                (player.Value == 0 || track.PlayerStateReferenceIsCurrent))
                return;
            // Switching player states clears the id, unless the id was also updated at this time.
            if (track.PlayerStateGuid != 0 && track.LastSteamIdUpdateS != time)
                track.SteamId = null;
            track.PlayerStateGuid = player.Value;
            track.PlayerStateReferenceIsCurrent = player.Value != 0;
            playerInfoChanged = true;
        }
    }

    internal void UpdatePlayerInfo(ActorTrack track, double time)
    {
        var name = track.PlayerStateReferenceIsCurrent
            ? playerNames.GetValueOrDefault(track.PlayerStateGuid) : null;
        var previous = track.PlayerEvents is { Count: > 0 } items ? items[^1] : null;
        // A track with no name and no id emits nothing at first, because null equals null.
        if (previous?.Name == name && previous?.SteamId == track.SteamId) return;
        var next = new PlayerEvent(time, name, track.SteamId);
        // A change at the same time as the last event replaces it, without counting toward
        // MaxPlayerEvents.
        if (previous?.T == next.T)
        {
            track.PlayerEvents![^1] = next;
            return;
        }
        if (playerEvents >= MaxPlayerEvents)
            throw new InvalidDataException("The replay exceeds the player identity event limit.");
        playerEvents++;
        (track.PlayerEvents ??= []).Add(next);
    }

    protected override void OnExternalDataRead(uint channel, IExternalData group) { }
    protected override void OnNetDeltaRead(uint channel, NetDeltaUpdate? update) { }
    /// <summary>
    /// Returning false means no export group is filtered out on any channel.
    /// </summary>
    protected override bool IgnoreGroupOnChannel(uint channel, INetFieldExportGroup group) => false;

    private void Add(ActorTrack track, FVector point, double? yaw, string source)
    {
        // Each axis must be finite and within 2,000,000 of zero, or the point is silently dropped.
        static bool IsLocalCoordinate(double value) =>
            double.IsFinite(value) && Math.Abs(value) <= 2_000_000;
        if (!IsLocalCoordinate(point.X) || !IsLocalCoordinate(point.Y) || !IsLocalCoordinate(point.Z))
            return;

        var sample = new PositionSample(CurrentTimeSeconds, point.X, point.Y, point.Z, yaw, source);
        // A spawn followed by movement at the same time leaves only the movement sample.
        if (track.Positions.Count > 0 && track.Positions[^1].T == sample.T)
        {
            track.Positions[^1] = sample;
            return;
        }
        if (positions >= MaxPositions)
            throw new InvalidDataException("The replay exceeds the native position limit.");
        positions++;
        track.Positions.Add(sample);
    }
}

/// <summary>
/// BuildTimeline fills this with version 1, the map label, the duration in seconds and the tracks
/// that have positions.
/// </summary>
sealed record Timeline(int Version, string Map, double DurationS, IReadOnlyList<ActorTrack> Actors);
/// <summary>
/// This reader sets Source to "spawn", with null Yaw, or "movement".
/// </summary>
sealed record PositionSample(double T, double X, double Y, double Z, double? Yaw, string Source);
