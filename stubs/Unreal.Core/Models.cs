// A plain stand-in for the Unreal.Core package, which no registry here serves: the models,
// contracts, enums and attributes that the converter uses, with only the members it calls.
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace Unreal.Core.Models
{
    public class Replay
    {
        public ReplayInfo Info { get; } = new();
        public ReplayHeader Header { get; set; } = new();
    }

    public class ReplayInfo
    {
        public uint LengthInMs { get; set; }
    }

    public class ReplayHeader
    {
        public ushort Major { get; set; }
        public ushort Minor { get; set; }
        public EngineNetworkVersionHistory EngineNetworkVersion { get; set; }
        public (string, uint)[] LevelNamesAndTimes { get; set; } = [];
    }

    public sealed record NetworkGUID(uint Value);

    public class Actor
    {
        public required NetworkGUID ActorNetGUID { get; init; }
        public NetworkGUID? Archetype { get; init; }
        public FVector? Location { get; set; }
    }

    public class UChannel
    {
        public Actor? Actor { get; init; }
    }

    public class NetFieldExportGroup
    {
        public string PathName { get; set; } = "";
        public uint PathNameIndex { get; set; }
        public uint NetFieldExportsLength { get; set; }
        public NetFieldExport?[] NetFieldExports { get; set; } = [];

        public bool IsValidIndex(uint handle) => handle < NetFieldExportsLength;
    }

    public class NetFieldExport
    {
        public uint Handle { get; init; }
        public string Name { get; init; } = "";
    }

    /// <summary>
    /// This class is empty in this stub, unlike Unreal.Core's NetDeltaUpdate, which carries the
    /// delta's data.
    /// </summary>
    public class NetDeltaUpdate
    {
    }

    public readonly record struct FVector(double X, double Y, double Z);

    public readonly record struct FRotator(double Pitch, double Yaw, double Roll);

    public sealed record FRepMovement(FVector Location, FRotator Rotation);
}

namespace Unreal.Core.Models.Enums
{
    public enum PacketState { Success, End, Error }

    public enum EngineNetworkVersionHistory : uint { HISTORY_REPLICATION_FRAGMENTATION = 42 }

    public enum ParseMode { Full }

    public enum RepLayoutCmdType { Property }

    public enum VectorQuantization { RoundWholeNumber, RoundTwoDecimals }

    public enum RotatorQuantization { ByteComponents }
}

namespace Unreal.Core.Contracts
{
    public interface INetFieldExportGroup
    {
    }

    public interface IExternalData
    {
    }

    public interface IProperty
    {
        void Serialize(NetBitReader reader);
    }
}

namespace Unreal.Core.Attributes
{
    // The parse modes and command types are carried for the callers; the layout has one of each.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetFieldExportGroupAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the mode argument; Unreal.Core's attribute keeps it as a property.
        /// </summary>
        public NetFieldExportGroupAttribute(string path, ParseMode mode) => Path = path;
        public string Path { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetFieldExportGroupPrefixAttribute : Attribute
    {
        public NetFieldExportGroupPrefixAttribute(string prefix, ParseMode mode) => Prefix = prefix;
        public string Prefix { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetFieldExportAttribute : Attribute
    {
        public NetFieldExportAttribute(string name, RepLayoutCmdType type, ParseMode mode) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PlayerControllerAttribute(string className) : Attribute
    {
        public string ClassName { get; } = className;
    }
}
