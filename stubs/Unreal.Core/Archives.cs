// A plain stand-in for the Unreal.Core package, which no registry here serves: the byte archive
// and the bit reader for the replay layout in shared/replay-format.md.
using System.Buffers.Binary;
using System.Text;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace Unreal.Core;

/// <summary>
/// Little-endian reading. Reading past the end returns 0 or an empty value and sets IsError; it
/// never throws.
/// </summary>
public abstract class FArchive : IDisposable
{
    private static readonly byte[] Zeros = new byte[8];

    // Values carried between archives; the converter copies them.
    public uint ReplayVersion { get; set; }
    public uint NetworkVersion { get; set; }
    public EngineNetworkVersionHistory EngineNetworkVersion { get; set; }
    public uint ReplayHeaderFlags { get; set; }
    public (uint NetworkChecksum, uint Changelist) NetworkReplayVersion { get; set; }

    public bool IsError { get; protected set; }
    public abstract long Position { get; }
    public abstract void Seek(long offset, SeekOrigin origin);
    public abstract bool CanRead(int count);

    /// <summary>The next count bytes, or none with IsError set when fewer are left.</summary>
    protected abstract ReadOnlySpan<byte> Take(int count);

    public bool AtEnd() => !CanRead(1);
    public void SkipBytes(int count) => Take(count);
    public byte[] ReadMemory(int count) => Take(count).ToArray();
    internal byte ReadByte() => Fixed(1)[0];
    internal ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Fixed(2));
    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Fixed(4));
    internal uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Fixed(4));
    internal float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Fixed(4));

    public uint ReadIntPacked() => DecodeIntPacked(ReadByte);

    /// <summary>Each byte adds its upper seven bits; its low bit says whether another follows.</summary>
    internal static uint DecodeIntPacked(Func<byte> readByte)
    {
        uint value = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte next = readByte();
            value |= (uint)(next >> 1) << shift;
            if ((next & 1) == 0)
                return value;
        }
    }

    /// <summary>A positive length counts UTF-8 bytes, a negative one UTF-16 units; both end in 0.</summary>
    public string ReadFString()
    {
        int length = ReadInt32();
        bool wide = length < 0;
        var bytes = Take(wide ? -2 * length : length);
        int terminator = wide ? 2 : 1;
        return bytes.Length < terminator ? "" :
            (wide ? Encoding.Unicode : Encoding.UTF8).GetString(bytes[..^terminator]);
    }

    public virtual void Dispose()
    {
    }

    private ReadOnlySpan<byte> Fixed(int size)
    {
        var bytes = Take(size);
        return bytes.Length == size ? bytes : Zeros.AsSpan(0, size);
    }
}

public class BinaryReader(byte[] data) : FArchive
{
    private int position;

    public override long Position => position;

    public override void Seek(long offset, SeekOrigin origin) =>
        position = (int)Math.Clamp(origin switch
        {
            SeekOrigin.Current => position + offset,
            SeekOrigin.End => data.Length + offset,
            _ => offset,
        }, 0, data.Length);

    public override bool CanRead(int count) => count >= 0 && count <= data.Length - position;

    protected override ReadOnlySpan<byte> Take(int count)
    {
        if (!CanRead(count))
        {
            IsError = true;
            position = data.Length;
            return [];
        }
        position += count;
        return data.AsSpan(position - count, count);
    }
}

/// <summary>Reads bits least significant first. Reading past the end returns 0 and sets IsError.</summary>
public class NetBitReader(byte[] data, int bitCount)
{
    private int position;

    public bool IsError { get; private set; }
    public int GetBitsLeft() => bitCount - position;
    public bool AtEnd() => position >= bitCount;

    internal bool ReadBit()
    {
        if (AtEnd())
        {
            IsError = true;
            return false;
        }
        bool bit = (data[position >> 3] >> (position & 7) & 1) != 0;
        position++;
        return bit;
    }

    internal ulong ReadBits(int count)
    {
        ulong value = 0;
        for (int i = 0; i < count; i++)
            if (ReadBit())
                value |= 1UL << i;
        return value;
    }

    internal byte ReadByte() => (byte)ReadBits(8);
    public int ReadInt32() => (int)ReadBits(32);

    public uint ReadIntPacked() => FArchive.DecodeIntPacked(ReadByte);

    public byte[] ReadBytes(int count) =>
        Reserve(count * 8L) ? [.. Enumerable.Range(0, count).Select(_ => ReadByte())] : [];

    /// <summary>The next count bits as a reader of their own.</summary>
    internal NetBitReader ReadBitReader(int count)
    {
        if (!Reserve(count))
            return new NetBitReader([], 0);
        var bytes = new byte[(count + 7) / 8];
        for (int i = 0; i < count; i++)
            if (ReadBit())
                bytes[i >> 3] |= (byte)(1 << (i & 7));
        return new NetBitReader(bytes, count);
    }

    /// <summary>
    /// Quantized vector: 7 bits hold the component size and whether the components are scaled.
    /// </summary>
    internal FVector ReadQuantizedVector(VectorQuantization quantization)
    {
        int header = (int)ReadBits(7), size = header & 63;
        bool scaled = header >> 6 != 0;
        double scale = quantization == VectorQuantization.RoundTwoDecimals ? 100 : 1;
        double Component()
        {
            if (size == 0)
                return scaled ? BitConverter.Int64BitsToDouble((long)ReadBits(64))
                    : BitConverter.Int32BitsToSingle((int)ReadBits(32));
            long bias = 1L << (size - 1);
            long value = ((long)ReadBits(size) ^ bias) - bias;
            return scaled ? value / scale : value;
        }
        return new(Component(), Component(), Component());
    }

    // The layout's rotations are byte components only, so the rotation quantization is not read.
    public FRepMovement SerializeRepMovement(
        VectorQuantization location, RotatorQuantization rotation, VectorQuantization velocity)
    {
        ReadBit();
        bool replicatesPhysics = ReadBit();
        var movement = new FRepMovement(
            ReadQuantizedVector(location), new FRotator(ReadAngle(), ReadAngle(), ReadAngle()));
        ReadQuantizedVector(velocity);
        if (replicatesPhysics)
            ReadQuantizedVector(velocity);
        return movement;
    }

    private double ReadAngle() => ReadBit() ? ReadByte() * 360.0 / 256 : 0;

    private bool Reserve(long bits)
    {
        if (bits >= 0 && bits <= GetBitsLeft())
            return true;
        IsError = true;
        position = bitCount;
        return false;
    }
}
