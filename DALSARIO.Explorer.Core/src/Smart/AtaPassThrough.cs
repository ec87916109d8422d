using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DALSARIO.Explorer.Core.Smart;

/// <summary>
/// Fragt ein Laufwerk direkt nach seinen Kenndaten: ATA IDENTIFY DEVICE über
/// IOCTL_ATA_PASS_THROUGH, bei NVMe IDENTIFY CONTROLLER über IOCTL_STORAGE_QUERY_PROPERTY.
/// Verlangt Administratorrechte.
/// </summary>
public static class AtaPassThrough
{
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint ShareReadWrite = 0x3;
    private const uint OpenExisting = 3;
    private const uint IoctlAtaPassThrough = 0x0004D02C;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const ushort AtaFlagsDrdyRequired = 0x01;
    private const ushort AtaFlagsDataIn = 0x02;
    private const byte IdentifyDevice = 0xEC;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(SafeFileHandle device, uint code, void* input, int inputSize,
        void* output, int outputSize, out int returned, nint overlapped);

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct AtaPassThroughEx
    {
        public ushort Length;
        public ushort AtaFlags;
        public byte PathId;
        public byte TargetId;
        public byte Lun;
        public byte ReservedAsUchar;
        public uint DataTransferLength;
        public uint TimeOutValue;
        public uint ReservedAsUlong;
        public nuint DataBufferOffset;
        public fixed byte PreviousTaskFile[8];
        public fixed byte CurrentTaskFile[8];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct AtaIdentifyRequest
    {
        public AtaPassThroughEx Header;
        public fixed byte Data[512];
    }

    /// <summary>
    /// The drive's identity, or <see langword="null"/> when it does not answer (no rights, a USB
    /// bridge that passes nothing through, a disk that is gone). Never throws.
    /// </summary>
    public static AtaIdentity? Identify(int diskNumber)
    {
        using var handle = CreateFile($@"\\.\PhysicalDrive{diskNumber}", GenericRead | GenericWrite,
            ShareReadWrite, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid)
        {
            return null;
        }
        return IdentifyAta(handle) ?? IdentifyNvme(handle);
    }

    private static unsafe AtaIdentity? IdentifyAta(SafeFileHandle handle)
    {
        var request = new AtaIdentifyRequest();
        request.Header.Length = (ushort)sizeof(AtaPassThroughEx);
        request.Header.AtaFlags = AtaFlagsDataIn | AtaFlagsDrdyRequired;
        request.Header.DataTransferLength = 512;
        request.Header.TimeOutValue = 10;
        request.Header.DataBufferOffset = (nuint)sizeof(AtaPassThroughEx);
        // Task file: features, sector count, LBA low/mid/high, device/head, command.
        request.Header.CurrentTaskFile[6] = IdentifyDevice;
        if (!DeviceIoControl(handle, IoctlAtaPassThrough, &request, sizeof(AtaIdentifyRequest),
                &request, sizeof(AtaIdentifyRequest), out _, 0))
        {
            return null;
        }
        // Status register (task file byte 6 on return): bit 0 is ERR.
        if ((request.Header.CurrentTaskFile[6] & 0x01) != 0)
        {
            return null;
        }
        var identity = Parse(new ReadOnlySpan<byte>(request.Data, 512));
        return identity.Model.Length > 0 || identity.SerialNumber.Length > 0 ? identity : null;
    }

    private static unsafe AtaIdentity? IdentifyNvme(SafeFileHandle handle)
    {
        // STORAGE_PROPERTY_QUERY (PropertyId, QueryType) followed by STORAGE_PROTOCOL_SPECIFIC_DATA
        // (40 bytes) in AdditionalParameters, then room for the 4096-byte identify data.
        const int header = 8, specific = 40, dataLength = 4096;
        var buffer = new byte[header + specific + dataLength];
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0), 49);     // StorageAdapterProtocolSpecificProperty
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), 0);      // PropertyStandardQuery
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), 3);      // ProtocolTypeNvme
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12), 1);     // NVMeDataTypeIdentify
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(16), 1);     // CNS: controller
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(24), specific);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(28), dataLength);
        fixed (byte* p = buffer)
        {
            if (!DeviceIoControl(handle, IoctlStorageQueryProperty, p, buffer.Length, p, buffer.Length, out _, 0))
            {
                return null;
            }
        }
        // The answer is a STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version, Size, then the protocol data
        // whose offset counts from its own start.
        var offset = 8 + BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(24));
        if (offset < 8 || offset + 72 > buffer.Length)
        {
            return null;
        }
        var identity = ParseNvme(buffer.AsSpan(offset));
        return identity.Model.Length > 0 ? identity : null;
    }

    /// <summary>
    /// Reads the 512-byte ATA IDENTIFY DEVICE block: serial (words 10-19), firmware (23-26) and
    /// model (27-46) as ATA strings with the two bytes of every word swapped; sectors from words
    /// 100-103 when 48-bit addressing is supported (word 83 bit 10), else words 60-61; rotation
    /// rate word 217 (1 = solid state); form factor word 168; transport word 222.
    /// </summary>
    public static AtaIdentity Parse(ReadOnlySpan<byte> identify)
    {
        static ushort Word(ReadOnlySpan<byte> block, int i) => BinaryPrimitives.ReadUInt16LittleEndian(block.Slice(i * 2, 2));

        long sectors = (Word(identify, 83) & 0x0400) != 0
            ? (long)BinaryPrimitives.ReadUInt64LittleEndian(identify.Slice(200, 8))
            : BinaryPrimitives.ReadUInt32LittleEndian(identify.Slice(120, 4));
        var rotation = Word(identify, 217);
        var form = Word(identify, 168) & 0x0F;
        var transport = Word(identify, 222);
        return new AtaIdentity(
            AtaString(identify.Slice(54, 40)),
            AtaString(identify.Slice(20, 20)),
            AtaString(identify.Slice(46, 8)),
            sectors > 0 ? sectors : null,
            rotation is 0 or 0xFFFF ? null : rotation,
            form == 0 ? null : form,
            transport is 0 or 0xFFFF ? "" : (transport >> 12) switch { 0 => "PATA", 1 => "SATA", _ => "" });
    }

    /// <summary>NVMe IDENTIFY CONTROLLER: serial bytes 4-23, model 24-63, firmware 64-71, plain ASCII.</summary>
    internal static AtaIdentity ParseNvme(ReadOnlySpan<byte> identify) => new(
        Ascii(identify.Slice(24, 40)),
        Ascii(identify.Slice(4, 20)),
        Ascii(identify.Slice(64, 8)),
        null, 1, null, "NVMe");

    private static string AtaString(ReadOnlySpan<byte> field)
    {
        Span<byte> swapped = stackalloc byte[field.Length];
        for (var i = 0; i + 1 < field.Length; i += 2)
        {
            swapped[i] = field[i + 1];
            swapped[i + 1] = field[i];
        }
        return Ascii(swapped);
    }

    private static string Ascii(ReadOnlySpan<byte> field) => Encoding.ASCII.GetString(field).Trim(' ', '\0');
}
