/*
 * Runs the converter end to end on replays that ReplayWriter builds in memory, checking the JSON,
 * the exit codes and the messages, and calls the Gateway reader's identity methods directly to pin
 * down how player events form. Each conversion writes in.replay into the test's own temporary
 * folder, invokes the program's entry point with the console redirected, and reads out.json from
 * the same folder. The refusal tests also check that a failed run writes no output and never
 * overwrites an existing file.
 */
using static ReplayWriter;

// One class, so the tests that swap the console never run side by side.
public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// Both ids are 17 digits starting 7656, which is the form the identity rules accept as a Steam
    /// id.
    /// </summary>
    private const string Alice = "76561198000000001", Bob = "76561198000000002";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder, and Dispose
    /// deletes that folder with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("isle-replay-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void ConvertsEachOpenPeriodIntoATrack()
    {
        // Guid 100 on channel 1 is closed at 1 s and reopened at 1.5 s, which must give a second
        // track, 100:2. Stego opens without a location, so it has no spawn point. Of its two moves
        // in the 0.5 s frame, only the later one is kept.
        var (code, output, _) = Convert(Replay(2000,
        [
            (0f, [Open(1, 100, Herrera, (1.5, 2, 3)), Open(2, 102, Stego)]),
            (0.5f, [Update(1, Move(10, 20, 30, 64)), Update(2, Move(1, 1, 1, 0)), Update(2, Move(2, -2, 2, 128))]),
            (1f, [Close(1)]),
            (1.5f, [Open(1, 100, Herrera, (4, 5, 6))]),
        ]));

        // Four positions: two spawns and one move per track at 0.5 s. Yaw comes from the byte
        // angle: 64 * 360 / 256 = 90, and 128 gives 180. duration_s is 2000 ms / 1000.
        Assert.Equal((0, "Wrote 3 actor tracks and 4 native positions from 4 frames."), (code, output.Trim()));
        Assert.Equal("""{"version":1,"map":"Gateway","duration_s":2,"actors":[""" +
            """{"id":"100:1","guid":100,"name":"Herrera","started_s":0,"ended_s":1,"positions":[""" +
            """{"t":0,"x":1.5,"y":2,"z":3,"yaw":null,"source":"spawn"},""" +
            """{"t":0.5,"x":10,"y":20,"z":30,"yaw":90,"source":"movement"}]},""" +
            """{"id":"102:1","guid":102,"name":"Stego","started_s":0,"ended_s":null,"positions":[""" +
            """{"t":0.5,"x":2,"y":-2,"z":2,"yaw":180,"source":"movement"}]},""" +
            """{"id":"100:2","guid":100,"name":"Herrera","started_s":1.5,"ended_s":null,"positions":[""" +
            """{"t":1.5,"x":4,"y":5,"z":6,"yaw":null,"source":"spawn"}]}]}""",
            File.ReadAllText(Path.Combine(folder, "out.json")));
    }

    [Fact]
    public void NamesThePlayersBehindATrack()
    {
        // Each PlayerState's name arrives in a bunch after the pawn's reference to it in the same
        // frame, and the events must still carry that name. Closing channel 4 at 1.5 s drops Bob's
        // name but keeps his id.
        var (code, _, _) = Convert(Replay(2000,
        [
            (0f, [Open(1, 100, Herrera, (1, 1, 1), SteamId(Alice), PlayerStateOf(200)), Open(3, 200, PlayerState, null, Name("Alice"))]),
            // A new Steam id without a PlayerState update is an owner change.
            (0.5f, [Update(1, SteamId(Bob))]),
            (1f, [Update(1, PlayerStateOf(202)), Open(4, 202, PlayerState, null, Name("Bob"))]),
            (1.5f, [Close(4)]),
        ]));

        Assert.Equal(0, code);
        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "out.json")));
        Assert.Equal($$"""[{"t":0,"name":"Alice","steam_id":"{{Alice}}"},{"t":0.5,"name":null,"steam_id":"{{Bob}}"},""" +
            $$"""{"t":1,"name":"Bob","steam_id":"{{Bob}}"},{"t":1.5,"name":null,"steam_id":"{{Bob}}"}]""",
            json.RootElement.GetProperty("actors")[0].GetProperty("player_events").GetRawText());
    }

    [Fact]
    public void RefusesWhatItCannotConvertAndLeavesNothingBehind()
    {
        // Arguments naming a .txt input give exit code 2 and the usage text.
        var (code, _, error) = Run("in.txt", "out.json");
        Assert.Equal(2, code);
        Assert.StartsWith("Usage: dotnet run --project tools/isle-replay", error);

        (byte[] Replay, string Reason)[] refused =
        [
            (Replay(1000, [(0f, [Open(40000, 100, Herrera, (1, 1, 1))])]), "Invalid packet in replay chunk 1"),
            (Replay(1000, [], compressed: 1), "This converter supports uncompressed, unencrypted local recordings."),
            (Replay(1000, [(0f, [Open(3, 200, PlayerState, null, Name("Alice"))])]), "This recording contains no supported dinosaur positions."),
        ];
        foreach (var (replay, reason) in refused)
        {
            (code, _, error) = Convert(replay);
            Assert.Equal(1, code);
            Assert.StartsWith("Replay conversion failed. " + reason, error);
            // Only the input is left in the folder, so a refused conversion leaves no out.json
            // behind.
            Assert.Equal(new[] { "in.replay" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        File.WriteAllText(Path.Combine(folder, "out.json"), "kept");
        (code, _, error) = Convert(Replay(1000, [(0f, [Open(1, 100, Herrera, (1, 1, 1))])]));
        Assert.Equal((1, "Replay conversion failed. The output file already exists."), (code, error.Trim()));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "out.json")));
    }

    [Theory]
    [InlineData("version", "Expected a native Unreal local-file replay, version 7.")]
    [InlineData("live", "Stop recording before converting the file.")]
    [InlineData("compressed", "This converter supports uncompressed, unencrypted local recordings.")]
    [InlineData("header", "Expected Unreal network replay header version 19.")]
    [InlineData("gap", "The replay data chunk size or time range is invalid.")]
    [InlineData("short", "The replay does not contain a complete gameplay stream.")]
    public void EnvelopeRefusesUnfinishedOrUnsupportedFiles(string fault, string reason)
    {
        // Each case breaks one envelope field: the file version, the live or compressed flag, the
        // header's network version, or the data chunks. The chunk cases either leave 400 to 500 ms
        // uncovered or stop at 900 ms of a 1000 ms recording.
        var replay = fault switch
        {
            "version" => Replay(1000, [], version: 6),
            "live" => Replay(1000, [], live: 1),
            "compressed" => Replay(1000, [], compressed: 1),
            "header" => Replay(1000, [], headerVersion: 18),
            "gap" => Replay(1000, [], chunks: [(0, 400), (500, 1000)]),
            _ => Replay(1000, [], chunks: [(0, 900)]),
        };
        Assert.Equal(reason, Assert.Throws<InvalidDataException>(() => ReplayEnvelope.Read(replay)).Message);
    }

    [Theory]
    [InlineData("/Game/TheIsle/Maps/Game/Spiro/Spiro", 42, "Expected a recording of Gateway without map changes.")]
    [InlineData(Gateway, 41, "Expected the verified Unreal 5.6 engine network format 42.")]
    public void HeaderRefusesOtherMapsAndEngineVersions(string map, uint engine, string reason)
    {
        var replay = Replay(1000, [(0f, [Open(1, 100, Herrera, (1, 1, 1))])], map, engine);
        // The envelope is read from the same bytes before the reader is built. ReadReplay must
        // then throw for a map other than Gateway or for an engine network version other than 42.
        var reader = new GatewayReader(ReplayEnvelope.Read(replay));
        Assert.Equal(reason, Assert.Throws<InvalidDataException>(
            () => reader.ReadReplay(new Unreal.Core.BinaryReader(replay))).Message);
    }

    [Fact]
    public void IdentityRules()
    {
        // Calls the identity methods with no replay; the time given to UpdatePlayerInfo becomes
        // the time of any event it adds.
        var reader = new GatewayReader(new ReplayEnvelope(0, 0, 0, 0));
        var track = new ActorTrack("100:1", 100, "Herrera", 0);
        reader.ObservePlayerStateName(200, "Alice");
        reader.ObservePlayerStateName(202, "Bob");
        reader.ObservePawnIdentity(track, Pawn(Alice, null), 0);
        reader.UpdatePlayerInfo(track, 0);
        // A PlayerState and a Steam id in the same frame keep both, in either order.
        reader.ObservePawnIdentity(track, Pawn(null, 200), 1);
        reader.ObservePawnIdentity(track, Pawn(Bob, null), 1);
        reader.UpdatePlayerInfo(track, 1);
        // Several changes in one frame make one event.
        reader.ObservePlayerStateName(200, "Carol");
        reader.UpdatePlayerInfo(track, 1);
        reader.ObservePawnIdentity(track, Pawn(Bob, null), 2);
        reader.ObservePawnIdentity(track, Pawn(null, 202), 2);
        reader.UpdatePlayerInfo(track, 2);
        // A closed player state drops its name, also when its guid comes back without a new reference.
        reader.ForgetPlayerState(202, [track]);
        reader.ObservePlayerStateName(202, "Bob");
        reader.UpdatePlayerInfo(track, 3);
        // A new PlayerState without a Steam id update drops the old owner's id.
        reader.ObservePawnIdentity(track, Pawn(null, 200), 4);
        reader.UpdatePlayerInfo(track, 4);
        // An id that is not 17 digits starting 7656 counts as none.
        var other = new ActorTrack("102:1", 102, "Stego", 0);
        reader.UpdatePlayerInfo(other, 4); // no name and no id yet: no event
        reader.ObservePawnIdentity(other, Pawn("12345678901234567", 200), 5);
        reader.UpdatePlayerInfo(other, 5);

        Assert.Equal(new PlayerEvent[]
        {
            new(0, null!, Alice), new(1, "Carol", Bob), new(2, "Bob", Bob), new(3, null!, Bob), new(4, "Carol", null!),
        }, track.PlayerEvents!);
        Assert.Equal(new PlayerEvent[] { new(5, "Carol", null!) }, other.PlayerEvents!);
    }

    private static DinosaurMovement Pawn(string? steamId, uint? playerState)
    {
        // The properties are read from the writer's own bit encodings, just as a bunch would fill
        // them, so the identity rules see what a converted replay would give them.
        var pawn = new DinosaurMovement();
        if (steamId is not null)
            (pawn.SteamId = new()).Serialize(Text(steamId).Reader());
        if (playerState is { } guid)
            (pawn.PlayerState = new()).Serialize(new Bits().Packed(guid).Reader());
        return pawn;
    }

    private (int Code, string Output, string Error) Convert(byte[] replay)
    {
        File.WriteAllBytes(Path.Combine(folder, "in.replay"), replay);
        return Run(Path.Combine(folder, "in.replay"), Path.Combine(folder, "out.json"));
    }

    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        // Console.Out and Console.Error are process-wide, so they are captured here and restored
        // in finally even when the program throws.
        var (output, error, oldOutput, oldError) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // args is passed as the single element of the argument array, as a Main(string[])
            // entry point expects, and its int result is the exit code.
            return ((int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }
}
