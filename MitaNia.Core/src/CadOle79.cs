using System.Buffers.Binary;

namespace MitaNia.Core;

/// <summary>
/// Picture extraction from an OLE object's compound-file payload. The
/// "Ole10Native" stream may carry a complete picture, and "Contents" or
/// "Package" may hold one; otherwise the cached DIB of an 'OlePresNNN'
/// presentation stream is turned into a BMP file.
/// </summary>
public static class CadOle79
{
    private const uint NoStream = 0xFFFFFFFF;
    private const int MaximumStreams = 4096;

    /// <summary>The picture an AutoCAD OLE object was captured with, as a BMP
    /// file, or null when it has none.</summary>
    public static byte[]? Picture(byte[]? oleData)
        => Read(oleData).Picture;

    /// <summary>The render AutoCAD captured with the object, and the OLE
    /// class the object holds (null when the bytes are not a readable
    /// compound file).</summary>
    public static (byte[]? Picture, string? UserType) Read(byte[]? oleData)
    {
        if (oleData is null) return (null, null);
        try
        {
            // Bytes before the compound-file signature are skipped, and the file is read from the
            // signature on.
            var at = oleData.AsSpan().IndexOf(Signature);
            if (at < 0) return (null, null);
            var file = oleData.AsSpan(at).ToArray();
            var streams = Streams(file);
            return (Picture(streams), streams.TryGetValue("\u0001CompObj", out var compObj) ? UserType(compObj) : null);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidDataException or OverflowException)
        {
            return (null, null);
        }
    }

    private static readonly byte[] Signature = [0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1];

    /// <summary>The OLE class the object holds: the AnsiUserType string of
    /// its CompObj stream, after a 28-byte header and its length prefix.
    /// Absent or unreadable class names return null; familiar program ids
    /// are given their display names.</summary>
    private static string? UserType(byte[] compObj)
    {
        // The 28-byte header plus the 4-byte length leave at least one text byte only from 33
        // bytes up.
        if (compObj.Length < 33) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(compObj.AsSpan(28));
        // The length counts a terminating zero, so length - 1 characters are read. A length of 1
        // or less holds no text.
        if (length is <= 1 or > 256 || 32 + length > compObj.Length) return null;
        var text = System.Text.Encoding.Latin1.GetString(compObj, 32, length - 1).Trim();
        // Text with control characters is treated as unreadable.
        if (text.Length == 0 || text.Any(char.IsControl)) return null;
        var folded = text.ToLowerInvariant();
        return folded switch
        {
            "pbrush" => "Paintbrush Picture",
            "paint.picture" => "Bitmap Image",
            "package" => "Package",
            _ when folded.StartsWith("word.document", StringComparison.Ordinal) => "Microsoft Word Document",
            _ when folded.StartsWith("excel.sheet", StringComparison.Ordinal) => "Microsoft Excel Worksheet",
            _ when folded.StartsWith("excel.chart", StringComparison.Ordinal) => "Microsoft Excel Chart",
            _ when folded.StartsWith("powerpoint.", StringComparison.Ordinal) => "Microsoft PowerPoint Presentation",
            _ => text,
        };
    }

    private static byte[]? Picture(Dictionary<string, byte[]> streams)
    {
        if (streams.TryGetValue("\x01Ole10Native", out var native) && native.Length > 8)
        {
            // Ole10Native starts with a 4-byte size, clamped to the bytes actually present.
            var length = BinaryPrimitives.ReadInt32LittleEndian(native);
            var inner = native.AsSpan(4, Math.Clamp(length, 0, native.Length - 4)).ToArray();
            if (IsPicture(inner)) return inner;
        }
        // Both spellings are tried because stream-name lookup here is case-sensitive.
        foreach (var name in new[] { "CONTENTS", "Contents", "Package" })
            if (streams.TryGetValue(name, out var stream) && IsPicture(stream))
                return stream;
        // Presentations are scanned in a stable order.
        foreach (var (name, stream) in streams.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            if (name.StartsWith("\x02OlePres", StringComparison.Ordinal))
                if (PresentationBitmap(stream) is { } bmp) return bmp;
        return null;
    }

    /// <summary>
    /// Accepts BMP, PNG, JPEG or GIF by their leading magic bytes, and only when more than 16 bytes
    /// are present.
    /// </summary>
    private static bool IsPicture(ReadOnlySpan<byte> data) =>
        data.Length > 16 && (data[0] == 'B' && data[1] == 'M' || data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G'
            || data[0] == 0xff && data[1] == 0xd8 || data[0] == 'G' && data[1] == 'I' && data[2] == 'F');

    /// <summary>An 'OlePresNNN' presentation: cache entry header
    /// (0xFFFFFFFF, CF_DIB, byte count) whose count skips the rest of the
    /// format entry, a 24-byte record, then the length of the DIB that
    /// follows - BITMAPINFOHEADER, palette, pixels.</summary>
    private static byte[]? PresentationBitmap(byte[] data)
    {
        var at = 0;
        uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at)); at += 4; return v; }
        if (U32() != 0xFFFFFFFF) return null;          // no format: no cached DIB
        if (U32() != 8) return null;                   // not CF_DIB
        var bytes = U32();
        if (bytes < 4 || bytes > data.Length) return null;
        at += (int)bytes - 4;
        at += 24;
        var headerLength = (int)U32();
        // A header no longer than the 40-byte BITMAPINFOHEADER is not accepted.
        if (headerLength <= 40 || at + headerLength > data.Length) return null;
        var header = data.AsSpan(at, headerLength);
        var width = BinaryPrimitives.ReadInt32LittleEndian(header);
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(header[14..]);
        var compression = width >= 20 ? BinaryPrimitives.ReadInt32LittleEndian(header[16..]) : 0;
        var used = width >= 36 ? BinaryPrimitives.ReadInt32LittleEndian(header[32..]) : 0;
        // The colour table follows the header: the explicit colour count, or a
        // full table for 8 bits or fewer; a 40-byte header with bit-field
        // compression adds its three masks.
        var palette = (used > 0 ? used : bits <= 8 ? 1 << bits : 0) * 4
            + (width == 40 && compression == 3 ? 12 : 0);
        // A BMP file is a 14-byte file header followed by the DIB.
        var file = new byte[14 + headerLength];
        file[0] = (byte)'B'; file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), 14 + width + palette);
        header.CopyTo(file.AsSpan(14));
        return file;
    }

    /// <summary>The CFBF streams keyed by name, every stream at least the
    /// mini stream cutoff held in the regular FAT and the rest in the shared
    /// mini stream. Capped so a hostile payload cannot turn the directory into
    /// unbounded retained memory.</summary>
    private static Dictionary<string, byte[]> Streams(byte[] file)
    {
        if (file.Length < 0x200) throw new InvalidDataException("compound file header");
        // The header stores sector sizes as powers of two: a shift of 9 gives 512 and 12 gives
        // 4096.
        var sectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(0x1e));
        var miniSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(0x20));
        if (sectorSize is not (512 or 4096) || miniSize != 64) throw new InvalidDataException("compound file sectors");
        // A truncated file is padded with zeros to whole sectors, so reading the last sector stays
        // in bounds.
        if (file.Length % sectorSize != 0) Array.Resize(ref file, (file.Length / sectorSize + 1) * sectorSize);

        var directoryStart = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(0x30));
        var miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(0x38));
        var miniFatStart = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(0x3c));
        var difStart = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(0x44));
        // The header takes the first sector's slot, so sector n starts at (n + 1) * sectorSize.
        var sectorCount = Math.Max(0, (file.Length - sectorSize) / sectorSize);

        // A sector number too large for the file overflows here, and the OverflowException is
        // caught by Read.
        int Offset(uint sector) => checked(((int)sector + 1) * sectorSize);
        uint Fat(int at) => BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(at));

        // The FAT sectors themselves are listed in the header and a DIF chain.
        var fatSectors = new List<uint>();
        // The header holds the first 109 FAT sector numbers.
        for (var i = 0; i < 109; i++)
        {
            var fatSector = Fat(0x4c + 4 * i);
            if (fatSector < sectorCount) fatSectors.Add(fatSector);
        }
        // The visited count stops a DIF chain that loops.
        for (uint sector = difStart, visited = 0; sector < sectorCount && visited < sectorCount; visited++)
        {
            var at = Offset(sector);
            // The last entry of each DIF sector links to the next DIF sector, not to a FAT sector.
            for (var j = 0; j < sectorSize / 4 - 1; j++)
            {
                var fatSector = Fat(at + 4 * j);
                if (fatSector < sectorCount) fatSectors.Add(fatSector);
            }
            sector = Fat(at + sectorSize - 4);
        }
        var fat = new uint[fatSectors.Count * (sectorSize / 4)];
        for (var i = 0; i < fatSectors.Count; i++)
            for (var j = 0; j < sectorSize / 4; j++)
                fat[i * (sectorSize / 4) + j] = Fat(Offset(fatSectors[i]) + 4 * j);

        byte[] Chain(uint first, long length = -1)
        {
            // A chain that loops back on itself stops after as many steps as
            // there are sectors.
            using var stream = new MemoryStream();
            for (uint sector = first, steps = 0; sector < sectorCount && sector < fat.Length && steps <= sectorCount; sector = fat[sector], steps++)
            {
                stream.Write(file, Offset(sector), sectorSize);
                if (length >= 0 && stream.Length >= length) break;
            }
            var data = stream.ToArray();
            return length >= 0 && data.Length > length ? data[..(int)length] : data;
        }

        // The mini stream and mini FAT come from the directory's root entry.
        var directory = Chain(directoryStart);
        var entries = directory.Length / 128;
        if (entries == 0) throw new InvalidDataException("compound file directory");
        var root = directory.AsSpan(0, 128);
        // The root entry's start sector and size locate the mini stream in the regular FAT.
        var mini = Chain(BinaryPrimitives.ReadUInt32LittleEndian(root[116..]), BinaryPrimitives.ReadInt64LittleEndian(root[120..]));
        var miniFatData = miniFatStart < sectorCount ? Chain(miniFatStart) : [];
        var miniFat = new uint[miniFatData.Length / 4];
        for (var i = 0; i < miniFat.Length; i++) miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatData.AsSpan(4 * i));

        byte[] MiniChain(uint first, long length)
        {
            using var stream = new MemoryStream();
            var entries = mini.Length / miniSize;
            for (uint sector = first, steps = 0; sector < entries && sector < miniFat.Length && steps <= entries && stream.Length < length; sector = miniFat[sector], steps++)
                stream.Write(mini, (int)sector * miniSize, miniSize);
            var data = stream.ToArray();
            return data.Length > length ? data[..(int)length] : data;
        }

        var streams = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Entry 0 is the root, so reading starts at 1.
        for (var entry = 1; entry < entries && streams.Count < MaximumStreams; entry++)
        {
            var record = directory.AsSpan(entry * 128, 128);
            // Type 2 marks a stream. Storages and empty slots are skipped.
            if (record[66] != 2) continue;                     // not a stream
            // The name length is in bytes and includes a 2-byte terminator. It is clamped to the
            // 64-byte name field.
            var nameLength = Math.Clamp((int)BinaryPrimitives.ReadUInt16LittleEndian(record[64..]), 2, 64);
            var name = System.Text.Encoding.Unicode.GetString(record[..(nameLength - 2)]);
            var start = BinaryPrimitives.ReadUInt32LittleEndian(record[116..]);
            var length = BinaryPrimitives.ReadInt64LittleEndian(record[120..]);
            if (length < 0 || length > file.Length) continue;
            // A stream that has data but no start sector is skipped.
            if (start == NoStream && length > 0) continue;
            // Streams shorter than the cutoff live in the mini stream.
            var data = length == 0 ? [] : length < miniCutoff ? MiniChain(start, length) : Chain(start, length);
            // When names repeat, the first entry wins.
            streams.TryAdd(name, data);
        }
        return streams;
    }
}
