/*
 * Turns the bytes of a PDF file into CAD underlay content for one page. A Document finds objects
 * through the cross-reference tables or streams, or by scanning the file when those are unusable,
 * and resolves references lazily with a per-object cache; stream data passes through the filter
 * decoders below. Read walks the page tree and builds a matrix from PDF points to millimeters for
 * the page box and rotation. It hands the page's joined content streams to an Interpreter, which
 * turns path and text operators into lines, polylines, solid hatches and text tagged with color
 * and optional-content layer. Form XObjects re-enter the Interpreter recursively, receiving the
 * caller's graphics state through two fields that Run consumes on entry.
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

public static class CadPdfReader
{
    /// <summary>
    /// Millimeters per PDF point: a point is 1/72 inch and an inch is 25.4 mm, so the value is 25.4
    /// / 72.
    /// </summary>
    private const double PointToMillimeter = 0.35277777777777775;

    /// <summary>
    /// Stores Read as the underlay reader under the "PDF" key, replacing any reader already stored
    /// there.
    /// </summary>
    public static void Register() => CadImages.UnderlayReaders["PDF"] = Read;

    // ---- Filters ----------------------------------------------------------

    private static byte[] Inflate(byte[] data)
    {
        using var output = new MemoryStream();
        try
        {
            // A zlib header is recognised by deflate method 8 in the low nibble of the first byte
            // and by the two header bytes, read as a big-endian number, being a multiple of 31
            // (0x78 0x9C gives 30876 = 31 × 996). Only then are two bytes skipped, because
            // DeflateStream expects raw deflate data; data without the header is inflated from
            // byte 0.
            int skip = data.Length > 2 && (data[0] & 0x0F) == 8 && ((data[0] << 8 | data[1]) % 31) == 0 ? 2 : 0;
            using var stream = new System.IO.Compression.DeflateStream(
                new MemoryStream(data, skip, data.Length - skip),
                System.IO.Compression.CompressionMode.Decompress);
            // The trailing zlib checksum is not verified.
            stream.CopyTo(output);
        }
        catch (InvalidDataException)
        {
            // Return what decoded before the error.
        }
        // Only InvalidDataException is absorbed; any other exception from the stream reaches the
        // caller of Decode.
        return output.ToArray();
    }

    /// <summary>
    /// Undoes PNG row prediction, which applies only when Predictor is 10 or more; smaller values,
    /// including the TIFF predictor 2, return the data unchanged. A null dictionary or missing keys
    /// fall back to Predictor 1, Columns 1, Colors 1 and 8 bits per component.
    /// </summary>
    private static byte[] Predict(byte[] data, Dictionary<string, object?>? parameters)
    {
        int predictor = parameters?.GetValueOrDefault("Predictor") is double d ? (int)d : 1;
        if (predictor < 10) return data;
        int columns = parameters?.GetValueOrDefault("Columns") is double c ? (int)c : 1;
        int colors = parameters?.GetValueOrDefault("Colors") is double co ? (int)co : 1;
        int bits = parameters?.GetValueOrDefault("BitsPerComponent") is double b ? (int)b : 8;
        // bpp is the byte distance to the same byte of the pixel on the left, at least 1 even for
        // sub-byte samples; rowLength rounds a row's bits up to whole bytes. Example: Columns 4,
        // Colors 3, 8 bits gives bpp 3 and rowLength 12, so each encoded row takes 13 bytes
        // including its leading filter-type byte.
        int bpp = Math.Max(1, colors * bits / 8);
        int rowLength = (colors * bits * columns + 7) / 8;
        var output = new List<byte>(data.Length);
        var previous = new byte[rowLength];
        // Rows are decoded while a complete row plus its filter byte remains; a trailing partial
        // row is dropped.
        for (int offset = 0; offset + 1 + rowLength <= data.Length; offset += rowLength + 1)
        {
            int filter = data[offset];
            var row = new byte[rowLength];
            for (int i = 0; i < rowLength; i++)
            {
                int value = data[offset + 1 + i];
                // Bytes left of the first pixel count as zero, and so do bytes above the first
                // row, since previous starts zeroed.
                int left = i < bpp ? 0 : row[i - bpp], up = previous[i], upLeft = i < bpp ? 0 : previous[i - bpp];
                // Filter types 1 to 4 are Sub, Up, Average and Paeth; 0 and unknown types copy the
                // byte. The byte cast keeps the sum modulo 256, so value 10 with left 250 gives
                // 260, stored as 4.
                row[i] = (byte)(filter switch
                {
                    1 => value + left,
                    2 => value + up,
                    3 => value + ((left + up) / 2),
                    4 => value + Paeth(left, up, upLeft),
                    _ => value,
                });
            }
            output.AddRange(row);
            // The reconstructed row, not the encoded one, is the reference for the next row's Up,
            // Average and Paeth.
            previous = row;
        }
        return [.. output];

        // Returns whichever of left, up and upper-left is nearest to left + up - upperLeft,
        // preferring left, then up on ties. Example a=10, b=20, c=15: p=15, distances 5, 5 and 0,
        // so c (15) is returned.
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    /// <summary>
    /// Decodes hexadecimal pairs up to the first '&gt;', ignoring every byte that is not a hex
    /// digit, whitespace included. An odd final digit is padded with zero, so "4&gt;" gives 0x40.
    /// </summary>
    private static byte[] AsciiHex(byte[] data)
    {
        var output = new List<byte>();
        int pending = -1;
        foreach (byte b in data)
        {
            if (b == '>') break;
            int value = b switch
            {
                >= (byte)'0' and <= (byte)'9' => b - '0',
                >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
                >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
                _ => -1,
            };
            if (value >= 0) { if (pending < 0) pending = value; else { output.Add((byte)(pending * 16 + value)); pending = -1; } }
        }
        if (pending >= 0) output.Add((byte)(pending * 16));
        return [.. output];
    }

    /// <summary>
    /// Decodes base-85 groups of five characters from '!' to 'u' into four big-endian bytes,
    /// stopping at '~'. Bytes outside that range are skipped, and 'z' stands for four zero bytes
    /// only at a group boundary.
    /// </summary>
    private static byte[] Ascii85(byte[] data)
    {
        var output = new List<byte>();
        uint value = 0;
        int count = 0;
        foreach (byte b in data)
        {
            if (b == '~') break;
            if (b == 'z' && count == 0) { output.AddRange(new byte[4]); continue; }
            if (b is < (byte)'!' or > (byte)'u') continue;
            value = value * 85 + (uint)(b - '!');
            if (++count == 5)
            {
                output.AddRange([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
                value = 0;
                count = 0;
            }
        }
        // A final partial group of n characters (2 to 4) is padded with 'u' digits (value 84) and
        // yields n - 1 bytes; a single leftover character produces nothing.
        if (count > 1)
        {
            for (int i = count; i < 5; i++) value = value * 85 + 84;
            for (int i = 0; i < count - 1; i++) output.Add((byte)(value >> (24 - 8 * i)));
        }
        return [.. output];
    }

    /// <summary>
    /// A length byte 0 to 127 copies the next length + 1 bytes, 129 to 255 repeats the next byte
    /// 257 - length times, and 128 ends the data. Example: 254 followed by 0x41 emits three 0x41
    /// bytes. A run cut short by the end of input emits what is there.
    /// </summary>
    private static byte[] RunLength(byte[] data)
    {
        var output = new List<byte>();
        int i = 0;
        while (i < data.Length)
        {
            int length = data[i++];
            if (length == 128) break;
            if (length < 128) { for (int n = 0; n <= length && i < data.Length; n++) output.Add(data[i++]); }
            else if (i < data.Length) { byte value = data[i++]; for (int n = 0; n < 257 - length; n++) output.Add(value); }
        }
        return [.. output];
    }

    /// <summary>
    /// LZW decoding with codes packed most-significant bit first. The table starts with the 256
    /// single-byte strings plus empty slots for code 256 (clear table) and 257 (end of data), so
    /// new strings are numbered from 258. Codes start at 9 bits and widen up to 12; early is the
    /// EarlyChange parameter, which makes the width grow one code sooner.
    /// </summary>
    private static byte[] Lzw(byte[] data, int early)
    {
        var output = new List<byte>();
        var table = new List<byte[]>();
        void Reset()
        {
            table.Clear();
            for (int i = 0; i < 256; i++) table.Add([(byte)i]);
            table.Add([]);
            table.Add([]);
        }
        Reset();
        int bits = 9;
        long buffer = 0;
        int filled = 0;
        byte[]? previous = null;
        foreach (byte b in data)
        {
            // Codes are taken from the lowest filled bits of buffer; older bits left above them
            // are masked off, so buffer never needs clearing.
            buffer = buffer << 8 | b;
            filled += 8;
            while (filled >= bits)
            {
                int code = (int)(buffer >> (filled - bits) & ((1 << bits) - 1));
                filled -= bits;
                if (code == 256)
                {
                    Reset();
                    bits = 9;
                    previous = null;
                    continue;
                }
                if (code == 257) return [.. output];
                byte[] word;
                // An undefined code is decoded as the previous string plus that string's first
                // byte, the case where a string is used in the same step that defines it. An
                // undefined code right after a clear has nothing to build on and ends decoding.
                if ((code < table.Count && table[code].Length > 0) || code < 256) word = table[code];
                else if (previous != null) word = [.. previous, previous[0]];
                else return [.. output];
                output.AddRange(word);
                // Each code after the first since a clear adds the previous string plus the
                // current string's first byte to the table.
                if (previous != null) table.Add([.. previous, word[0]]);
                previous = word;
                // With early = 1 the width grows to 10 bits once the table holds 511 entries; with
                // early = 0 at 512. The width stays at 12 bits however large the table grows.
                if (table.Count + early >= (1 << bits) && bits < 12) bits++;
            }
        }
        return [.. output];
    }

    // ---- Object model -----------------------------------------------------

    private sealed class Ref(int number)
    {
        /// <summary>
        /// Indirect reference; only the object number is kept, because the Lexer reads and discards
        /// the generation number.
        /// </summary>
        public int Number { get; } = number;
    }

    private sealed class Name(string value)
    {
        /// <summary>
        /// Name text with #xx escapes already decoded and without the leading slash.
        /// </summary>
        public string Value { get; } = value;
        public override string ToString() => Value;
    }

    /// <summary>
    /// A stream whose bytes have been cut out of the file but not yet decoded; Document.Decode
    /// applies its filters.
    /// </summary>
    private sealed class Stream(Dictionary<string, object?> dictionary, byte[] raw)
    {
        public Dictionary<string, object?> Dictionary { get; } = dictionary;
        public byte[] Raw { get; } = raw;
    }

    /// <summary>
    /// Tokenizer over a byte array. Position is a public field that callers move directly to skip
    /// object headers, rewind after lookahead or jump over inline images; each read starts from it
    /// and advances it past what it consumed.
    /// </summary>
    private sealed class Lexer(byte[] data, int position)
    {
        public byte[] Data { get; } = data;
        public int Position = position;
        public bool End => Position >= Data.Length;

        /// <summary>
        /// PDF whitespace: NUL, tab, line feed, form feed, carriage return and space.
        /// </summary>
        public static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
        public static bool IsDelimiter(byte b) =>
            b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

        /// <summary>
        /// Also skips % comments up to the next line end, which the loop then consumes as
        /// whitespace.
        /// </summary>
        public void SkipWhite()
        {
            while (Position < Data.Length)
            {
                byte b = Data[Position];
                if (IsWhite(b)) { Position++; continue; }
                if (b == '%') while (Position < Data.Length && Data[Position] is not (10 or 13)) Position++;
                else break;
            }
        }

        /// <summary>
        /// Returns the run of regular characters at Position, decoded as Latin-1; empty when
        /// Position is at whitespace, a delimiter or the end.
        /// </summary>
        public string Word()
        {
            int start = Position;
            while (Position < Data.Length && !IsWhite(Data[Position]) && !IsDelimiter(Data[Position])) Position++;
            return Encoding.Latin1.GetString(Data, start, Position - start);
        }

        /// <summary>
        /// Reads one object: Name, byte[] for literal and hex strings, Dictionary, PendingStream
        /// for a dictionary followed by the stream keyword, List, double for numbers, Ref, bool,
        /// null, or a plain string for keywords and operators. Returns null at the end of data.
        /// </summary>
        public object? Read()
        {
            SkipWhite();
            if (End) return null;
            byte b = Data[Position];
            switch (b)
            {
                case (byte)'/':
                    Position++;
                    int start = Position;
                    while (Position < Data.Length && !IsWhite(Data[Position]) && !IsDelimiter(Data[Position])) Position++;
                    string name = Encoding.Latin1.GetString(Data, start, Position - start);
                    // Each #xx becomes the character with that hex code, so "A#20B" reads as "A
                    // B"; a # without two valid hex digits after it stays literal.
                    if (name.Contains('#'))
                    {
                        var fixedName = new StringBuilder();
                        for (int i = 0; i < name.Length; i++)
                        {
                            if (name[i] == '#' && i + 2 < name.Length && int.TryParse(name.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int c))
                            {
                                fixedName.Append((char)c);
                                i += 2;
                            }
                            else fixedName.Append(name[i]);
                        }
                        name = fixedName.ToString();
                    }
                    return new Name(name);
                case (byte)'(':
                    return LiteralString();
                case (byte)'<':
                    if (Position + 1 < Data.Length && Data[Position + 1] == '<')
                    {
                        Position += 2;
                        var dictionary = new Dictionary<string, object?>();
                        while (true)
                        {
                            SkipWhite();
                            if (End) return dictionary;
                            // The closing '>' is taken as the ">>" pair; a dictionary cut off by
                            // the end of data is returned with the keys read so far.
                            if (Data[Position] == '>') { Position += 2; break; }
                            // A token that is not a name is discarded together with one following
                            // byte, and reading continues.
                            if (Read() is not Name key) { Position++; continue; }
                            dictionary[key.Value] = Read();
                        }
                        int mark = Position;
                        SkipWhite();
                        if (Position + 6 <= Data.Length && Encoding.Latin1.GetString(Data, Position, 6) == "stream")
                        {
                            Position += 6;
                            // One end of line after the stream keyword (CR, LF or CR LF) is
                            // skipped so Start points at the first data byte; any further
                            // whitespace belongs to the data.
                            if (Position < Data.Length && Data[Position] == '\r') Position++;
                            if (Position < Data.Length && Data[Position] == '\n') Position++;
                            return new PendingStream(dictionary, Position);
                        }
                        // Without a stream keyword, Position goes back to just after ">>", undoing
                        // the whitespace lookahead.
                        Position = mark;
                        return dictionary;
                    }
                    return HexString();
                case (byte)'[':
                    Position++;
                    var array = new List<object?>();
                    while (true)
                    {
                        SkipWhite();
                        if (End) return array;
                        if (Data[Position] == ']') { Position++; return array; }
                        array.Add(Read());
                    }
                // Stray closing brackets, braces and '>' are skipped and the following object is
                // read instead.
                case (byte)')':
                case (byte)']':
                case (byte)'{':
                case (byte)'}':
                case (byte)'>':
                    Position++;
                    return Read();
                default:
                    string word = Word();
                    if (word.Length == 0) { Position++; return null; }
                    // Tokens containing e or E are not taken as numbers even when double.TryParse
                    // accepts them, so "1e5" comes back as a string.
                    if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && !word.Contains('e', StringComparison.OrdinalIgnoreCase))
                    {
                        // Integer pair followed by R is a reference.
                        if (word.All(char.IsDigit))
                        {
                            // If the next token is not a digit-only generation followed by a
                            // standalone R, Position rewinds to just after the first number, which
                            // is returned as a double. Example: "12 0 R" yields Ref(12), while "12
                            // 0 obj" yields 12 and leaves "0 obj" for the next read. Signed or
                            // fractional numbers never form references.
                            int mark = Position;
                            SkipWhite();
                            string second = Word();
                            if (second.Length > 0 && second.All(char.IsDigit))
                            {
                                SkipWhite();
                                if (Position < Data.Length && Data[Position] == 'R' && (Position + 1 >= Data.Length || IsWhite(Data[Position + 1]) || IsDelimiter(Data[Position + 1])))
                                {
                                    Position++;
                                    return new Ref(int.Parse(word, CultureInfo.InvariantCulture));
                                }
                            }
                            Position = mark;
                        }
                        return number;
                    }
                    // Keywords other than true, false and null, such as obj, endobj or content
                    // operators, are returned as strings.
                    return word switch { "true" => true, "false" => false, "null" => null, _ => word };
            }
        }

        /// <summary>
        /// Reads a literal string after its '('. Unescaped parentheses nest and are kept in the
        /// output; only the ')' that balances the opening one ends the string.
        /// </summary>
        private byte[] LiteralString()
        {
            Position++;
            var output = new List<byte>();
            int depth = 1;
            while (Position < Data.Length)
            {
                byte b = Data[Position++];
                if (b == '\\' && Position < Data.Length)
                {
                    byte e = Data[Position++];
                    switch (e)
                    {
                        // A backslash before a line end (LF, CR or CR LF) joins the lines without
                        // adding bytes.
                        case 10: continue;
                        case 13: if (Position < Data.Length && Data[Position] == 10) Position++; continue;
                        case (byte)'n': output.Add(10); continue;
                        case (byte)'r': output.Add(13); continue;
                        case (byte)'t': output.Add(9); continue;
                        case (byte)'b': output.Add(8); continue;
                        case (byte)'f': output.Add(12); continue;
                        default:
                            // Octal escapes take one to three digits, so \101 gives 65 and \0053
                            // gives byte 5 followed by '3'; values over 255 keep only their low
                            // byte. Any other escaped byte, such as \( or \\, stands for itself.
                            if (e is >= (byte)'0' and <= (byte)'7')
                            {
                                int code = e - '0';
                                for (int n = 0; n < 2 && Position < Data.Length && Data[Position] is >= (byte)'0' and <= (byte)'7'; n++) code = code * 8 + Data[Position++] - '0';
                                output.Add((byte)code);
                            }
                            else output.Add(e);
                            continue;
                    }
                }
                if (b == '(') depth++;
                else if (b == ')') { if (--depth == 0) break; }
                output.Add(b);
            }
            return [.. output];
        }

        /// <summary>
        /// Reads a hex string after its '&lt;', ignoring non-hex bytes, and steps past the closing
        /// '&gt;'. An odd final digit is padded with zero, so &lt;7&gt; gives 0x70.
        /// </summary>
        private byte[] HexString()
        {
            Position++;
            var output = new List<byte>();
            int pending = -1;
            while (Position < Data.Length && Data[Position] != '>')
            {
                int value = HexValue(Data[Position++]);
                if (value < 0) continue;
                if (pending < 0) pending = value;
                else { output.Add((byte)(pending * 16 + value)); pending = -1; }
            }
            Position++;
            if (pending >= 0) output.Add((byte)(pending * 16));
            return [.. output];
        }

        private static int HexValue(byte b) => b switch
        {
            >= (byte)'0' and <= (byte)'9' => b - '0',
            >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
            _ => -1,
        };
    }

    /// <summary>
    /// A dictionary that was followed by the stream keyword, with Start at the first data byte;
    /// Document.Materialize works out the length and turns it into a Stream.
    /// </summary>
    private sealed class PendingStream(Dictionary<string, object?> dictionary, int start)
    {
        public Dictionary<string, object?> Dictionary { get; } = dictionary;
        public int Start { get; } = start;
    }

    /// <summary>
    /// Gives access to a PDF's objects by number. Lookup goes through _xref, which maps an object
    /// number to a file offset or to its object stream, and Resolve, which parses on first use and
    /// caches by number. Trailer merges the trailer keys of every cross-reference section, keeping
    /// the newest section's value for each key.
    /// </summary>
    private sealed class Document
    {
        private readonly byte[] _data;
        /// <summary>
        /// Direct objects have Offset ≥ 0 and Container -1; objects inside object streams have
        /// Offset -1 and the object stream's number in Container.
        /// </summary>
        private readonly Dictionary<int, (int Offset, int Container, int Index)> _xref = [];
        /// <summary>
        /// Resolved objects by number, including null for objects that are missing or still being
        /// resolved.
        /// </summary>
        private readonly Dictionary<int, object?> _cache = [];
        /// <summary>
        /// Header of each object stream as (object number, offset within decoded data), filled on
        /// first access.
        /// </summary>
        private readonly Dictionary<int, List<(int number, int offset)>> _objectStreams = [];
        public Dictionary<string, object?> Trailer { get; } = [];

        public Document(byte[] data)
        {
            _data = data;
            ReadCrossReferences();
            // Rebuild runs when no entries were found or no Root was reached. It may reach
            // FromObjectStream through Resolve, which works because field initializers, including
            // _streamData's declared below, run before the constructor body.
            if (_xref.Count == 0 || !Trailer.ContainsKey("Root")) Rebuild();
        }

        // Decoded data of object streams (/Type/ObjStm), by container object number.
        private readonly Dictionary<int, byte[]> _streamData = [];

        private void ReadCrossReferences()
        {
            // The last startxref in the file is used, since incremental updates append newer ones
            // at the end.
            int at = LastIndexOf("startxref"u8);
            if (at < 0) return;
            var lexer = new Lexer(_data, at + 9);
            if (lexer.Read() is not double offset) return;
            var seen = new HashSet<int>();
            // Sections are followed through their Prev offsets from newest to oldest; seen stops
            // loops, and an offset of 0 or less, or past the end, ends the chain. Because entries
            // and trailer keys are added with TryAdd, the newest section's value for an object or
            // key is kept.
            for (int position = (int)offset; position > 0 && position < _data.Length && seen.Add(position);)
            {
                var section = new Lexer(_data, position);
                section.SkipWhite();
                int prev = -1;
                // xref_stream
                if (section.Word() != "xref") { prev = ReadXrefStream(position); position = prev; continue; }
                while (true)
                {
                    section.SkipWhite();
                    int mark = section.Position;
                    string word = section.Word();
                    if (word == "trailer")
                    {
                        if (section.Read() is not Dictionary<string, object?> t) break;
                        foreach (var (key, value) in t) Trailer.TryAdd(key, value);
                        if (t.TryGetValue("Prev", out var p) && p is double pd) prev = (int)pd;
                        // A table section followed by a stream that holds its compressed objects.
                        if (t.TryGetValue("XRefStm", out var xs) && xs is double xd) ReadXrefStream((int)xd);
                        break;
                    }
                    // A token that is neither a subsection start number nor trailer ends the
                    // section; without a trailer, prev stays -1 and the chain stops here.
                    if (!int.TryParse(word, out int start)) { section.Position = mark; break; }
                    section.SkipWhite();
                    if (!int.TryParse(section.Word(), out int count)) break;
                    // Each entry is "offset generation n|f"; only in-use n entries are recorded,
                    // so free entries leave the number unmapped. Example: subsection "5 2"
                    // followed by "0000000017 00000 n" and "0000000000 65535 f" maps object 5 to
                    // offset 17 and skips object 6.
                    for (int i = 0; i < count; i++)
                    {
                        section.SkipWhite();
                        string offsetText = section.Word();
                        section.SkipWhite();
                        section.Word();
                        section.SkipWhite();
                        if (section.Word() == "n" && int.TryParse(offsetText, out int objOffset)) _xref.TryAdd(start + i, (objOffset, -1, 0));
                    }
                }
                position = prev;
            }
        }

        // W describes field widths in bytes; type 1 entries hold an offset, type 2 a container.
        private int ReadXrefStream(int at)
        {
            // Skips "n g obj" by reading the two numbers and the keyword, then expects a stream
            // dictionary; anything else ends the chain with -1.
            var lexer = new Lexer(_data, at);
            lexer.Read();
            lexer.Read();
            lexer.SkipWhite();
            lexer.Word();
            if (lexer.Read() is not PendingStream pending) return -1;
            var stream = Materialize(pending);
            var dictionary = stream.Dictionary;
            // Stream-only keys are left out; the remaining keys, such as Root, Size or Encrypt,
            // are merged into Trailer as a classic trailer's would be.
            foreach (var (key, value) in dictionary)
                if (key is not ("Length" or "Filter" or "DecodeParms" or "W" or "Index" or "Type"))
                    Trailer.TryAdd(key, value);
            if (dictionary.GetValueOrDefault("W") is not List<object?> w || w.Count < 3) return -1;
            int[] widths = [.. w.Select(x => x is double v ? (int)v : 0)];
            if (widths.Any(x => x < 0) || widths.All(x => x == 0)) return -1;
            byte[] bytes = Decode(stream);
            // Index holds (first object number, count) pairs; without it the stream covers objects
            // 0 to Size - 1.
            var counts = dictionary.GetValueOrDefault("Index") is List<object?> index
                ? index.Select(x => x is double v ? (int)v : 0).ToList()
                : [0, dictionary.GetValueOrDefault("Size") is double s ? (int)s : 0];
            int position = 0;
            // Reads field which of the current entry as a big-endian number of widths[which]
            // bytes; a zero-width field reads as 0.
            long Field(int which)
            {
                long value = 0;
                int start = position + widths.Take(which).Sum();
                for (int i = 0; i < widths[which]; i++) value = value * 256 + bytes[start + i];
                return value;
            }
            long entrySize = widths.Sum(x => (long)x);
            // Decoding stops once a full entry no longer fits in the stream data.
            for (int section = 0; section + 1 < counts.Count; section += 2)
            for (int i = 0; i < counts[section + 1] && position + entrySize <= bytes.Length; i++)
            {
                // A zero-width type field makes every entry type 1; type 0 and unknown types are
                // skipped. Example: W [1 2 1] with entry bytes 01 00 0F 00 maps the object to file
                // offset 15, while 02 00 07 03 places it as index 3 in object stream 7.
                long kind = widths[0] == 0 ? 1 : Field(0);
                int number = counts[section] + i;
                if (kind == 1) _xref.TryAdd(number, ((int)Field(1), -1, 0));
                else if (kind == 2) _xref.TryAdd(number, (-1, (int)Field(1), (int)Field(2)));
                position += (int)entrySize;
            }
            return dictionary.GetValueOrDefault("Prev") is double p ? (int)p : -1;
        }

        // Files with a damaged cross-reference table still often parse object by object.
        private void Rebuild()
        {
            // Each "obj" in the file is tried as the end of an "n g obj" header by walking back
            // over whitespace, generation digits, whitespace and object-number digits; both digit
            // runs must be present, so the "obj" in endobj is rejected. Later definitions
            // overwrite earlier ones, so when "12 0 obj" appears twice the later offset wins.
            for (int i = 0; i + 4 < _data.Length; i++)
            {
                if (_data[i] != 'o' || _data[i + 1] != 'b' || _data[i + 2] != 'j') continue;
                int p = i - 1;
                while (p > 0 && Lexer.IsWhite(_data[p])) p--;
                int generationEnd = p + 1;
                while (p > 0 && char.IsDigit((char)_data[p])) p--;
                if (generationEnd == p + 1) continue;
                while (p > 0 && Lexer.IsWhite(_data[p])) p--;
                int numberEnd = p + 1;
                while (p >= 0 && char.IsDigit((char)_data[p])) p--;
                if (numberEnd == p + 1) continue;
                if (int.TryParse(Encoding.Latin1.GetString(_data, p + 1, numberEnd - p - 1), out int number))
                    _xref[number] = (p + 1, -1, 0);
            }
            // A dictionary of Type Catalog replaces any stored Root, the last one found winning; a
            // cross-reference stream's Root is kept only if no Root is stored at that moment.
            foreach (var (number, _) in _xref.ToList())
            {
                if (Resolve(new Ref(number)) is Dictionary<string, object?> d && d.GetValueOrDefault("Type") is Name t && t.Value == "Catalog")
                {
                    Trailer["Root"] = new Ref(number);
                    continue;
                }
                if (Resolve(new Ref(number)) is Stream s && s.Dictionary.GetValueOrDefault("Type") is Name kind && kind.Value == "XRef" && s.Dictionary.GetValueOrDefault("Root") is Ref root)
                    Trailer.TryAdd("Root", root);
            }
        }

        private int LastIndexOf(ReadOnlySpan<byte> pattern) => _data.AsSpan().LastIndexOf(pattern);

        /// <summary>
        /// Returns non-reference values unchanged. For a reference, null is cached before parsing,
        /// so an object that leads back to itself while being resolved, for example through an
        /// indirect Length, gets null instead of recursing forever.
        /// </summary>
        public object? Resolve(object? value, int depth = 0)
        {
            if (value is not Ref reference || depth > 32) return value;
            if (_cache.TryGetValue(reference.Number, out object? cached)) return cached;
            _cache[reference.Number] = null;
            object? result = null;
            if (_xref.TryGetValue(reference.Number, out var entry))
            {
                if (entry.Offset >= 0 && entry.Offset < _data.Length)
                {
                    // Skips the "n g obj" header the same way ReadXrefStream does before reading
                    // the value.
                    var lexer = new Lexer(_data, entry.Offset);
                    lexer.Read();
                    lexer.Read();
                    lexer.SkipWhite();
                    lexer.Word();
                    result = lexer.Read();
                    if (result is PendingStream pending) result = Materialize(pending);
                }
                else if (entry.Container >= 0)
                {
                    // Objects inside object streams have no header and are read at the offset
                    // given in the stream's own header.
                    result = FromObjectStream(entry.Container, reference.Number);
                }
            }
            // Missing numbers and unreadable entries are cached as null too, so each is looked up
            // only once.
            _cache[reference.Number] = result;
            return result;
        }

        /// <summary>
        /// Decodes a container object stream once and parses its header of N pairs "object-number
        /// offset", with offsets counted from First. Example: First 20 and header "7 0 8 15" put
        /// object 7 at byte 20 and object 8 at byte 35 of the decoded data. The object is then
        /// found by number, not by its stored index.
        /// </summary>
        private object? FromObjectStream(int container, int number)
        {
            if (!_objectStreams.TryGetValue(container, out var objects))
            {
                objects = [];
                if (Resolve(new Ref(container)) is Stream stream)
                {
                    byte[] objectData = Decode(stream);
                    int count = stream.Dictionary.GetValueOrDefault("N") is double n ? (int)n : 0;
                    int first = stream.Dictionary.GetValueOrDefault("First") is double f ? (int)f : 0;
                    var header = new Lexer(objectData, 0);
                    for (int i = 0; i < count; i++)
                    {
                        if (header.Read() is double numberValue && header.Read() is double relative)
                            objects.Add(((int)numberValue, first + (int)relative));
                    }
                    _streamData[container] = objectData;
                }
                _objectStreams[container] = objects;
            }
            // When the container did not resolve to a stream, no data is stored and every object
            // in it resolves to null.
            if (!_streamData.TryGetValue(container, out byte[]? data)) return null;
            foreach (var (objectNumber, offset) in objects)
                if (objectNumber == number)
                    return new Lexer(data, offset).Read();
            return null;
        }

        /// <summary>
        /// Length, which may be an indirect reference, is used only if it stays inside the file and
        /// is followed, after optional whitespace, by endstream. Otherwise the data runs to the
        /// next endstream, or to the end of the file, with trailing CR and LF bytes removed.
        /// Example: if endstream starts 98 bytes after Start and is preceded by CR LF, the data is
        /// 96 bytes long.
        /// </summary>
        public Stream Materialize(PendingStream pending)
        {
            int length = (int)(Resolve(pending.Dictionary.GetValueOrDefault("Length")) is double d ? d : -1);
            int start = pending.Start;
            if (length < 0 || start + length > _data.Length || !EndsWithEndStream(start + length))
            {
                int found = _data.AsSpan(start).IndexOf("endstream"u8);
                length = found < 0 ? _data.Length - start : found;
                while (length > 0 && _data[start + length - 1] is 10 or 13) length--;
            }
            return new Stream(pending.Dictionary, _data.AsSpan(start, length).ToArray());
        }

        private bool EndsWithEndStream(int at)
        {
            var lexer = new Lexer(_data, at);
            lexer.SkipWhite();
            return lexer.Word() == "endstream";
        }

        /// <summary>
        /// Applies the Filter names in order, pairing each with the DecodeParms entry at the same
        /// index; a missing entry means no parameters. Full names and their abbreviations are
        /// accepted, and predictors are undone only after Flate and LZW. Other filters, and array
        /// entries that are not names, throw NotSupportedException, which callers catch to skip
        /// that stream; a stream without Filter returns its raw bytes.
        /// </summary>
        public byte[] Decode(Stream stream)
        {
            var filters = Resolve(stream.Dictionary.GetValueOrDefault("Filter")) switch
            {
                Name name => new List<string> { name.Value },
                List<object?> array => array.Select(x => (Resolve(x) as Name)?.Value ?? "").ToList(),
                _ => [],
            };
            var parms = Resolve(stream.Dictionary.GetValueOrDefault("DecodeParms")) switch
            {
                Dictionary<string, object?> one => new List<Dictionary<string, object?>?> { one },
                List<object?> array => array.Select(x => Resolve(x) as Dictionary<string, object?>).ToList(),
                _ => [],
            };
            byte[] result = stream.Raw;
            for (int i = 0; i < filters.Count; i++)
            {
                var p = i < parms.Count ? parms[i] : null;
                result = filters[i] switch
                {
                    "FlateDecode" or "Fl" => Predict(Inflate(result), p),
                    "ASCIIHexDecode" or "AHx" => AsciiHex(result),
                    "ASCII85Decode" or "A85" => Ascii85(result),
                    "RunLengthDecode" or "RL" => RunLength(result),
                    "LZWDecode" or "LZW" => Predict(Lzw(result, p?.GetValueOrDefault("EarlyChange") is double e ? (int)e : 1), p),
                    _ => throw new NotSupportedException("PDF filter " + filters[i]),
                };
            }
            return result;
        }
    }

    // ---- Content ----------------------------------------------------------

    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        /// <summary>
        /// Affine matrix [A B 0; C D 0; E F 1] applied to row vectors (x y 1).
        /// </summary>
        public double A { get; init; } = A;
        public double B { get; init; } = B;
        public double C { get; init; } = C;
        public double D { get; init; } = D;
        public double E { get; init; } = E;
        public double F { get; init; } = F;

        public static Matrix Identity => new(1, 0, 0, 1, 0, 0);

        // PDF treats translation rows as row vectors; standard row-vector mathematics.
        public Matrix Then(Matrix o) => new(
            A * o.A + B * o.C, A * o.B + B * o.D,
            C * o.A + D * o.C, C * o.B + D * o.D,
            E * o.A + F * o.C + o.E, E * o.B + F * o.D + o.F);

        /// <summary>
        /// Maps (x, y) to (x·A + y·C + E, x·B + y·D + F), so in a.Then(b) a acts first: a scale by
        /// 2, (2,0,0,2,0,0), then a move by (10,0) gives (2,0,0,2,10,0), which sends (1,1) to
        /// (12,2).
        /// </summary>
        public CadPoint Apply(double x, double y) => new(x * A + y * C + E, x * B + y * D + F);

        /// <summary>
        /// Square root of the absolute determinant, the mean factor by which lengths are scaled;
        /// for (2,0,0,8,0,0) it is 4. Line widths are brought into output units with it.
        /// </summary>
        public double Scale => Math.Sqrt(Math.Abs(A * D - B * C));
    }

    /// <summary>
    /// Text decoding data for one font: code-to-Unicode strings from ToUnicode, glyph widths in
    /// thousandths of the font size, and whether codes take two bytes.
    /// </summary>
    private sealed class Font
    {
        public Dictionary<int, string> Unicode { get; } = [];
        public Dictionary<int, double> Widths { get; } = [];
        public bool TwoByte { get; set; }
        public double DefaultWidth { get; set; } = 500;

        // Two-byte text uses the ToUnicode table only; byte text falls back to its own codes.
        public string Decode(byte[] bytes, out int glyphs, out double advance)
        {
            // With TwoByte, codes are read as big-endian pairs and a trailing odd byte alone, so
            // 00 41 00 42 gives codes 65 and 66. Each code counts as one glyph and adds its width,
            // or DefaultWidth, to advance even when it maps to no text.
            var text = new StringBuilder();
            glyphs = 0;
            advance = 0;
            for (int i = 0; i < bytes.Length;)
            {
                int code = TwoByte && i + 1 < bytes.Length ? bytes[i] << 8 | bytes[i + 1] : bytes[i];
                i += TwoByte ? 2 : 1;
                glyphs++;
                advance += Widths.TryGetValue(code, out double width) ? width : DefaultWidth;
                if (Unicode.TryGetValue(code, out string? mapped)) text.Append(mapped);
                // Byte fonts without ToUnicode: codes above 127 are read as Latin-1.
                else if (!TwoByte) text.Append(code < 128 ? (char)code : Encoding.Latin1.GetString([(byte)code])[0]);
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// Executes content streams, appending CAD entities to Parts and optional-content layer names
    /// to Layers. Nested forms reuse the same instance, so Parts, Layers and the font cache span
    /// the whole page.
    /// </summary>
    private sealed class Interpreter(CadPdfReader.Document document)
    {
        private readonly CadPdfReader.Document _document = document;
        /// <summary>
        /// Fonts are cached by font dictionary instance; Resolve returns the cached instance for a
        /// reference, so each font object is parsed once per Read.
        /// </summary>
        private readonly Dictionary<object, Font> _fonts = new(ReferenceEqualityComparer.Instance);
        public List<CadEntity> Parts { get; } = [];
        public List<string> Layers { get; } = [];
        /// <summary>
        /// Once Parts holds this many entries, painting and text showing add nothing more, though
        /// operators are still interpreted.
        /// </summary>
        private const int MaxParts = 400_000;
        /// <summary>
        /// Graphics state and layer handed from a Do operator to the nested Run; Run reads and
        /// clears them on entry, so a call not made from Do starts with a default state and layer
        /// "0".
        /// </summary>
        private State? _parentState;
        private string? _parentLayer;

        /// <summary>
        /// Graphics state saved by q and restored by Q; Clone copies the fields, with Font shared
        /// by reference.
        /// </summary>
        private sealed class State
        {
            public Matrix Ctm = CadPdfReader.Matrix.Identity;
            public string Stroke = "#000000", Fill = "#000000";
            public double LineWidth = 1, FontSize = 10, HorizontalScale = 100;
            public Font? Font;
            public double CharSpacing, WordSpacing, Leading, Rise;
            public State Clone() => (State)MemberwiseClone();
        }

        // Nested form XObjects are followed at most 12 levels deep.
        public void Run(byte[] content, Dictionary<string, object?> resources, Matrix matrix, int depth)
        {
            // The parent fields are cleared before the depth check, so an abandoned nested call
            // cannot leave them behind for a later Run.
            var state = _parentState?.Clone() ?? new State();
            string outerLayer = _parentLayer ?? "0";
            _parentState = null;
            _parentLayer = null;
            if (depth > 12) return;
            // The matrix passed in replaces the inherited CTM; for forms it already combines the
            // form matrix with the caller's CTM.
            state.Ctm = matrix;
            var stack = new Stack<State>();
            var layers = new Stack<string>();
            var operands = new List<object?>();
            var subpaths = new List<List<CadPoint>>();
            List<CadPoint>? current = null;
            var last = new CadPoint();
            var start = new CadPoint();
            var textMatrix = Matrix.Identity;
            var textLine = Matrix.Identity;
            // Missing or non-numeric operands read as 0.
            double Num(int i) => i < operands.Count && _document.Resolve(operands[i]) is double d ? d : 0;
            // Points are transformed as they are added, so paths are stored in output coordinates
            // and later cm operators do not move them.
            CadPoint Point(double x, double y) => state.Ctm.Apply(x, y);
            string Layer() => layers.Count > 0 ? layers.Peek() : outerLayer;

            void End()
            {
                // Closes the current subpath by repeating its first point unless it already ends
                // there.
                if (current is { Count: > 1 } && current[0] != current[^1]) current.Add(current[0]);
            }

            void Paint(bool stroke, bool fill)
            {
                // Reaching the cap still discards the pending path, so the next path starts empty.
                if (Parts.Count >= MaxParts) { subpaths.Clear(); current = null; return; }
                foreach (var path in subpaths.Where(p => p.Count >= 2))
                {
                    // A path counts as closed when it has more than two points and ends where it
                    // starts; its repeated last point is dropped for hatches and closed polylines.
                    bool closed = path.Count > 2 && path[0] == path[^1];
                    if (fill && path.Count >= 3)
                    {
                        var loop = closed ? path.Take(path.Count - 1).ToList() : path;
                        // Fills need at least three corners and a signed area above 1e-6 square
                        // output units, so slivers and back-and-forth lines are not hatched. Each
                        // subpath becomes its own solid hatch, whichever fill rule the operator
                        // names.
                        if (loop.Count >= 3 && Math.Abs(CadCommands.SignedArea(loop)) > 1e-6)
                            Parts.Add(new CadEntity { Kind = EntityKind.Hatch, HatchLoops = [loop], HatchPattern = "SOLID", Color = state.Fill, Layer = Layer() });
                    }
                    if (stroke)
                    {
                        // Line width times CTM scale is the width in output units; with the
                        // millimeter page matrix, ×100 gives hundredths of a millimeter. Example:
                        // a 1 point line at page level gives 1 × 0.3528 × 100 ≈ 35, and results
                        // above 211 are clamped to 211. A zero result leaves LineWeight unset.
                        int weight = (int)Math.Round(state.LineWidth * state.Ctm.Scale * 100);
                        var part = path.Count == 2
                            ? new CadEntity { Kind = EntityKind.Line, Points = [path[0], path[1]] }
                            : new CadEntity { Kind = EntityKind.Polyline, Points = closed ? path.Take(path.Count - 1).ToList() : path, Closed = closed };
                        part.Color = state.Stroke;
                        part.Layer = Layer();
                        if (weight > 0) part.LineWeight = Math.Clamp(weight, 0, 211);
                        Parts.Add(part);
                    }
                }
                subpaths.Clear();
                current = null;
            }

            // Cubic Bezier segments are flattened into at most 24 steps of about half a unit.
            void AddCurve(CadPoint p1, CadPoint p2, CadPoint p3)
            {
                if (current is null) { current = [last]; subpaths.Add(current); }
                var from = last;
                // The step count comes from the control polygon's length in output units, so a
                // length of 3 gives 6 steps. Control points are already transformed, which gives
                // the same curve because Bézier curves keep their shape under affine maps.
                int steps = Math.Clamp((int)Math.Ceiling((Geometry.Distance(from, p1) + Geometry.Distance(p1, p2) + Geometry.Distance(p2, p3)) / 0.5), 2, 24);
                for (int i = 1; i <= steps; i++)
                {
                    double t = (double)i / steps, u = 1 - t;
                    current.Add(from * (u * u * u) + p1 * (3 * u * u * t) + p2 * (3 * u * t * t) + p3 * (t * t * t));
                }
                last = p3;
            }

            var lexer = new Lexer(content, 0);
            while (true)
            {
                lexer.SkipWhite();
                if (lexer.End) break;
                byte c = content[lexer.Position];
                // Operands are recognised by their first byte and collected until an operator word
                // arrives; if a dictionary is followed by the stream keyword, interpretation
                // stops.
                if (c is (byte)'/' or (byte)'(' or (byte)'<' or (byte)'[' || char.IsDigit((char)c) || c is (byte)'+' or (byte)'-' or (byte)'.')
                {
                    var operand = lexer.Read();
                    if (operand is PendingStream) break;
                    operands.Add(operand);
                    continue;
                }
                string op = lexer.Word();
                // An empty word is a delimiter that no operand starts with, such as ')' or ']',
                // and is skipped.
                if (op.Length == 0) { lexer.Position++; continue; }
                switch (op)
                {
                    // These keywords are operands, so continue keeps the operand list instead of
                    // clearing it.
                    case "true": case "false": case "null": operands.Add(op == "true" ? true : op == "false" ? false : null); continue;
                    case "q": stack.Push(state.Clone()); break;
                    case "Q": if (stack.Count > 0) state = stack.Pop(); break;
                    // cm multiplies the new matrix in before the existing CTM, so it acts in the
                    // current user space.
                    case "cm": state.Ctm = new Matrix(Num(0), Num(1), Num(2), Num(3), Num(4), Num(5)).Then(state.Ctm); break;
                    case "w": state.LineWidth = Num(0); break;
                    // Unknown spaces and patterns keep their current color rather than going black.
                    case "RG": state.Stroke = Rgb(Num(0), Num(1), Num(2)); break;
                    case "rg": state.Fill = Rgb(Num(0), Num(1), Num(2)); break;
                    case "G": state.Stroke = Rgb(Num(0), Num(0), Num(0)); break;
                    case "g": state.Fill = Rgb(Num(0), Num(0), Num(0)); break;
                    // CMYK is converted by the arithmetic in Cmyk, without color profiles.
                    case "K": state.Stroke = Cmyk(Num(0), Num(1), Num(2), Num(3)); break;
                    case "k": state.Fill = Cmyk(Num(0), Num(1), Num(2), Num(3)); break;
                    case "SC": case "sc": case "SCN": case "scn":
                        // The color is chosen by how many numeric operands were given: one is
                        // gray, three RGB, four CMYK.
                        var color = operands.Select(x => _document.Resolve(x)).OfType<double>().ToList();
                        string paint = color.Count switch
                        {
                            1 => Rgb(color[0], color[0], color[0]),
                            3 => Rgb(color[0], color[1], color[2]),
                            4 => Cmyk(color[0], color[1], color[2], color[3]),
                            _ => op[0] == 'S' ? state.Stroke : state.Fill,
                        };
                        if (op[0] == 'S') state.Stroke = paint; else state.Fill = paint;
                        break;
                    // m starts a new subpath and records its start point for h.
                    case "m": current = [last = start = Point(Num(0), Num(1))]; subpaths.Add(current); break;
                    case "l":
                        last = Point(Num(0), Num(1));
                        // A lineto without a moveto starts a subpath at the new point.
                        if (current is null) { current = [last]; subpaths.Add(current); } else current.Add(last);
                        break;
                    case "c": AddCurve(Point(Num(0), Num(1)), Point(Num(2), Num(3)), Point(Num(4), Num(5))); break;
                    // v takes the current point as first control point; y repeats the end point as
                    // second control point.
                    case "v": AddCurve(last, Point(Num(0), Num(1)), Point(Num(2), Num(3))); break;
                    case "y": { var end = Point(Num(2), Num(3)); AddCurve(Point(Num(0), Num(1)), end, end); break; }
                    // After h the next segment starts a new subpath from the start point.
                    case "h": End(); if (current is not null) { last = start; current = null; } break;
                    case "re": { double x = Num(0), y = Num(1), w = Num(2), h = Num(3);
                        // A rectangle is a five-point closed subpath of its own; its corners are
                        // transformed one by one, so a rotated CTM yields a rotated outline.
                        subpaths.Add([start = last = Point(x, y), Point(x + w, y), Point(x + w, y + h), Point(x, y + h), Point(x, y)]);
                        current = null; break; }
                    case "S": Paint(true, false); break;
                    case "s": End(); Paint(true, false); break;
                    case "f" or "F" or "f*":
                        // PDF fills open subpaths too, with an implied closing edge.
                        foreach (var sub in subpaths) if (sub.Count > 2 && sub[0] != sub[^1]) sub.Add(sub[0]);
                        Paint(false, true); break;
                    // B fills open subpaths but strokes them open; b closes only the current
                    // subpath first.
                    case "B" or "B*": Paint(true, true); break;
                    case "b" or "b*": End(); Paint(true, true); break;
                    // n ends the path without painting it.
                    case "n": subpaths.Clear(); current = null; break;
                    // BT resets both the text matrix and the line matrix; font and spacing live in
                    // State and carry over.
                    case "BT": textLine = textMatrix = CadPdfReader.Matrix.Identity; break;
                    case "Tf":
                        // An unknown font name leaves Font null, and Show then draws nothing.
                        state.Font = FontFor(resources, (_document.Resolve(operands.FirstOrDefault()) as Name)?.Value);
                        state.FontSize = Num(1);
                        break;
                    case "Tc": state.CharSpacing = Num(0); break;
                    case "Tw": state.WordSpacing = Num(0); break;
                    case "Tz": state.HorizontalScale = Num(0); break;
                    case "TL": state.Leading = Num(0); break;
                    case "Ts": state.Rise = Num(0); break;
                    // Td moves the line start by (tx, ty) in the line's own space and makes that
                    // the text position; TD also sets leading to -ty.
                    case "Td": textLine = new Matrix(1, 0, 0, 1, Num(0), Num(1)).Then(textLine); textMatrix = textLine; break;
                    case "TD": state.Leading = -Num(1); textLine = new Matrix(1, 0, 0, 1, Num(0), Num(1)).Then(textLine); textMatrix = textLine; break;
                    case "Tm": textMatrix = textLine = new Matrix(Num(0), Num(1), Num(2), Num(3), Num(4), Num(5)); break;
                    // T*, ' and " move to the next line by minus the leading, so positive leading
                    // moves text down.
                    case "T*": textLine = new Matrix(1, 0, 0, 1, 0, -state.Leading).Then(textLine); textMatrix = textLine; break;
                    case "Tj": if (operands.LastOrDefault() is byte[] bytes) Show(bytes); break;
                    case "'": textLine = new Matrix(1, 0, 0, 1, 0, -state.Leading).Then(textLine); textMatrix = textLine; if (operands.LastOrDefault() is byte[] b2) Show(b2); break;
                    case "\"": state.WordSpacing = Num(0); state.CharSpacing = Num(1); textLine = new Matrix(1, 0, 0, 1, 0, -state.Leading).Then(textLine); textMatrix = textLine; if (operands.LastOrDefault() is byte[] b3) Show(b3); break;
                    // TJ concatenates its strings and shows them at one position. For byte fonts,
                    // an adjustment below -200 thousandths of an em inserts a space, keeping apart
                    // words separated only by kerning.
                    case "TJ":
                        if (operands.LastOrDefault() is not List<object?> array) break;
                        var run = new List<byte>();
                        double shown = 0;
                        foreach (var item in array)
                        {
                            if (item is byte[] b) run.AddRange(b);
                            else if (item is double adjust && adjust < -200 && state.Font is { TwoByte: false }) run.Add(32);
                        }
                        Show([.. run]);
                        // After showing, the summed adjustments move the text position, negative
                        // numbers to the right. Example: adjustments totalling -300 at font size
                        // 10 and 100% scaling shift the text by 3 units.
                        foreach (var item in array) if (item is double adjust) shown += adjust;
                        textMatrix = new Matrix(1, 0, 0, 1, -shown / 1000 * state.FontSize * state.HorizontalScale / 100, 0).Then(textMatrix);
                        break;
                    case "BDC":
                        // For /OC, the property name is looked up in the resources' Properties; if
                        // it resolves to a group with a Name string, that text becomes the layer,
                        // otherwise the resource name is used. A second operand that is not a name
                        // gives an empty layer name.
                        if (operands.Count >= 2 && (_document.Resolve(operands[0]) as Name)?.Value == "OC")
                        {
                            string pname = (_document.Resolve(operands[1]) as Name)?.Value ?? "";
                            var props = _document.Resolve(resources.GetValueOrDefault("Properties")) as Dictionary<string, object?>;
                            if (_document.Resolve(props?.GetValueOrDefault(pname)) is Dictionary<string, object?> group && _document.Resolve(group.GetValueOrDefault("Name")) is byte[] nameBytes)
                                pname = Text(nameBytes);
                            layers.Push(pname);
                            Layers.Add(pname);
                        }
                        else layers.Push(Layer());
                        break;
                    // Other marked content repeats the current layer so that each EMC pop stays
                    // matched.
                    case "BMC": layers.Push(Layer()); break;
                    case "EMC": if (layers.Count > 0) layers.Pop(); break;
                    // Only form XObjects are drawn; images and unresolved names are passed over.
                    case "Do":
                        string xname = (_document.Resolve(operands.FirstOrDefault()) as Name)?.Value ?? "";
                        var xobjects = _document.Resolve(resources.GetValueOrDefault("XObject")) as Dictionary<string, object?>;
                        if (_document.Resolve(xobjects?.GetValueOrDefault(xname)) is not Stream xobject) break;
                        if ((_document.Resolve(xobject.Dictionary.GetValueOrDefault("Subtype")) as Name)?.Value != "Form") break;
                        // The form matrix defaults to identity and is applied before the caller's
                        // CTM; a form without Resources uses the caller's.
                        var formMatrix = _document.Resolve(xobject.Dictionary.GetValueOrDefault("Matrix")) is List<object?> fl && fl.Count == 6
                            ? new Matrix(Num2(fl[0]), Num2(fl[1]), Num2(fl[2]), Num2(fl[3]), Num2(fl[4]), Num2(fl[5]))
                            : Matrix.Identity;
                        double Num2(object? x) => _document.Resolve(x) is double d ? d : 0;
                        var formResources = _document.Resolve(xobject.Dictionary.GetValueOrDefault("Resources")) as Dictionary<string, object?> ?? resources;
                        // State and layer reach the nested Run through fields; a form whose
                        // content uses an unsupported filter is skipped.
                        _parentState = state;
                        _parentLayer = Layer();
                        try { Run(_document.Decode(xobject), formResources, formMatrix.Then(state.Ctm), depth + 1); }
                        catch (NotSupportedException) { }
                        break;
                    case "BI":
                        // Inline image data is skipped up to the first "EI" byte pair after BI.
                        int inline = content.AsSpan(lexer.Position).IndexOf("EI"u8);
                        lexer.Position = inline < 0 ? content.Length : lexer.Position + inline + 2;
                        break;
                }
                operands.Clear();
            }

            void Show(byte[] bytes)
            {
                if (state.Font is null || Parts.Count >= MaxParts) return;
                // The text rendering matrix combines font size, horizontal scaling and rise, then
                // the text matrix, then the CTM; insertion point, height and angle all come from
                // it.
                var matrix = new Matrix(state.FontSize * state.HorizontalScale / 100, 0, 0, state.FontSize, 0, state.Rise).Then(textMatrix).Then(state.Ctm);
                string text = state.Font.Decode(bytes, out int glyphs, out double advance);
                var origin = matrix.Apply(0, 0);
                var up = matrix.Apply(0, 1) - origin;
                var right = matrix.Apply(1, 0) - origin;
                // Height is 70% of the em size, measured in output units along the text's up
                // direction.
                double height = up.Length * 0.7;
                // Blank text adds no entity but still advances the text position. Rotation is the
                // baseline direction's angle in radians.
                if (text.Trim().Length > 0 && height > 0 && double.IsFinite(height))
                    // Horizontal scaling carries over as a width factor.
                    Parts.Add(new CadEntity { Kind = EntityKind.Text, Points = [origin], Text = text, Height = height,
                        Rotation = Math.Atan2(right.Y, right.X), Color = state.Fill, Layer = Layer(),
                        TextWidthFactor = up.Length > 0 && Math.Abs(right.Length / up.Length - 1) > 0.01 ? right.Length / up.Length : 0 });
                int spaces = text.Count(ch => ch == ' ');
                // Advance in text units is (widths / 1000 × size + glyphs × character spacing +
                // spaces × word spacing) × horizontal scaling. Example: five glyphs of width 500
                // at size 10 with no spacing and 100% scaling move the text 25 units.
                double shift = (advance / 1000 * state.FontSize + glyphs * state.CharSpacing + spaces * state.WordSpacing) * state.HorizontalScale / 100;
                textMatrix = new Matrix(1, 0, 0, 1, shift, 0).Then(textMatrix);
            }
        }

        /// <summary>
        /// Resolves a reference and reads it as a number, 0 otherwise.
        /// </summary>
        private double Num(object? value) => _document.Resolve(value) is double d ? d : 0;

        /// <summary>
        /// Builds a Font from the named entry of the resources' Font dictionary, or returns null
        /// when the name or entry is missing.
        /// </summary>
        private Font? FontFor(Dictionary<string, object?> resources, string? name)
        {
            if (name is null || _document.Resolve(resources.GetValueOrDefault("Font")) is not Dictionary<string, object?> fonts || _document.Resolve(fonts.GetValueOrDefault(name)) is not Dictionary<string, object?> def) return null;
            if (_fonts.TryGetValue(def, out var cached)) return cached;
            var font = new Font();
            var subtype = (_document.Resolve(def.GetValueOrDefault("Subtype")) as Name)?.Value ?? "";
            // Type0 fonts are read as two-byte codes; every other subtype uses one byte per code.
            font.TwoByte = subtype == "Type0";
            if (_document.Resolve(def.GetValueOrDefault("ToUnicode")) is Stream unicode)
            {
                // A ToUnicode map with an unsupported filter is ignored, leaving the fallbacks in
                // Font.Decode.
                try { ParseCMap(_document.Decode(unicode), font.Unicode); } catch (NotSupportedException) { }
            }
            if (!font.TwoByte)
            {
                // Simple fonts list widths from FirstChar upward; with no Widths at all the
                // default becomes 600.
                int first = _document.Resolve(def.GetValueOrDefault("FirstChar")) is double d ? (int)d : 0;
                if (_document.Resolve(def.GetValueOrDefault("Widths")) is List<object?> widths)
                    for (int i = 0; i < widths.Count; i++) font.Widths[first + i] = Num(widths[i]);
                if (font.Widths.Count == 0) font.DefaultWidth = 600;
            }
            else if (_document.Resolve(def.GetValueOrDefault("DescendantFonts")) is List<object?> descendants && _document.Resolve(descendants.FirstOrDefault()) is Dictionary<string, object?> cid)
            {
                font.DefaultWidth = _document.Resolve(cid.GetValueOrDefault("DW")) is double dw ? dw : 1000;
                // W mixes two forms: "c [w1 w2 ...]" sets widths for codes c, c+1, ..., and "first
                // last w" sets one width for a range of at most 65536 codes. Example: [1 [500 600]
                // 10 20 300] gives codes 1 and 2 widths 500 and 600 and codes 10 to 20 width 300.
                if (_document.Resolve(cid.GetValueOrDefault("W")) is List<object?> w)
                {
                    int i = 0;
                    while (i < w.Count)
                    {
                        int start = (int)Num(w[i]);
                        if (i + 1 < w.Count && _document.Resolve(w[i + 1]) is List<object?> list)
                        {
                            for (int j = 0; j < list.Count; j++) font.Widths[start + j] = Num(list[j]);
                            i += 2;
                        }
                        else if (i + 2 < w.Count)
                        {
                            int end = (int)Num(w[i + 1]);
                            double width = Num(w[i + 2]);
                            for (int code = start; code <= end && code - start < 65536; code++) font.Widths[code] = width;
                            i += 3;
                        }
                        else break;
                    }
                }
            }
            _fonts[def] = font;
            return font;
        }

        /// <summary>
        /// Reads bfchar and bfrange sections of a ToUnicode CMap. Tokens are collected until a
        /// keyword; endbfchar and endbfrange consume them, and any other keyword, such as
        /// beginbfchar with its count, just discards them.
        /// </summary>
        private static void ParseCMap(byte[] data, Dictionary<int, string> map)
        {
            // Source codes are big-endian numbers, so <0102> is 258.
            int Code(byte[] bytes) { int value = 0; foreach (byte b in bytes) value = value * 256 + b; return value; }
            static string Utf16(byte[] bytes)
            {
                // Destination strings are UTF-16BE; an odd byte count is read as Latin-1 instead.
                if (bytes.Length % 2 != 0) return Encoding.Latin1.GetString(bytes);
                return Encoding.BigEndianUnicode.GetString(bytes);
            }
            var lexer = new Lexer(data, 0);
            var numbers = new List<object?>();
            while (!lexer.End)
            {
                object? value = lexer.Read();
                if (value is string word)
                {
                    if (word == "endbfchar")
                    {
                        for (int i = 0; i + 1 < numbers.Count; i += 2)
                            if (numbers[i] is byte[] a && numbers[i + 1] is byte[] b) map[Code(a)] = Utf16(b);
                    }
                    else if (word == "endbfrange")
                    {
                        for (int i = 0; i + 2 < numbers.Count; i += 3)
                        {
                            if (numbers[i] is not byte[] a || numbers[i + 1] is not byte[] b) continue;
                            int start = Code(a), end = Code(b);
                            // Ranges spanning more than 65536 codes are skipped.
                            if (end - start > 65536) continue;
                            if (numbers[i + 2] is byte[] target)
                            {
                                // With one destination, its last character is incremented along
                                // the range: <0003> <0005> <0041> maps 3, 4 and 5 to A, B and C.
                                // With an array, each code takes the next string until either runs
                                // out.
                                string text = Utf16(target);
                                for (int c = start; c <= end; c++)
                                    map[c] = text.Length == 0 ? "" : text[..^1] + (char)(text[^1] + c - start);
                            }
                            else if (numbers[i + 2] is List<object?> array)
                            {
                                for (int c = start, k = 0; c <= end && k < array.Count; c++, k++)
                                    if (array[k] is byte[] v) map[c] = Utf16(v);
                            }
                        }
                    }
                    numbers.Clear();
                }
                else if (value is not null) numbers.Add(value);
            }
        }

        /// <summary>
        /// A text string starting with the byte-order mark FE FF is UTF-16BE; any other is read as
        /// Latin-1.
        /// </summary>
        private static string Text(byte[] bytes) => bytes.Length >= 2 && bytes[0] == 254 && bytes[1] == 255
            ? Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2) : Encoding.Latin1.GetString(bytes);

        /// <summary>
        /// Components are clamped to 0..1, scaled to 255 and rounded half to even, so (1, 0.5, 0)
        /// gives "#FF8000".
        /// </summary>
        private static string Rgb(double r, double g, double b) => "#" + string.Concat(new[] { r, g, b }.Select(v => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("X2", CultureInfo.InvariantCulture)));
        /// <summary>
        /// Each channel is (1 - component) × (1 - black), so cyan 1 alone gives "#00FFFF".
        /// </summary>
        private static string Cmyk(double c, double m, double y, double k) => Rgb((1 - c) * (1 - k), (1 - m) * (1 - k), (1 - y) * (1 - k));
    }

    /// <summary>
    /// Returns null for data that is too short, has no "%PDF" in the first 1024 bytes, or has no
    /// pages; encrypted files throw NotSupportedException. page is a 1-based number as text,
    /// clamped to the page range, so "7" in a three-page file reads page 3; a missing or
    /// non-numeric page reads page 1.
    /// </summary>
    public static CadUnderlayContent? Read(byte[] data, string? page)
    {
        if (data.Length < 8 || !Encoding.ASCII.GetString(data, 0, Math.Min(1024, data.Length)).Contains("%PDF")) return null;
        var document = new Document(data);
        if (document.Trailer.ContainsKey("Encrypt")) throw new NotSupportedException("Encrypted PDF.");
        var pages = Pages(document);
        if (pages.Count == 0) return null;
        int index = page != null && int.TryParse(page, out int number) ? Math.Clamp(number - 1, 0, pages.Count - 1) : 0;
        var current = pages[index];
        var box = document.Resolve(current.GetValueOrDefault("CropBox")) ?? document.Resolve(current.GetValueOrDefault("MediaBox"));
        // CropBox is preferred over MediaBox; a box that is not a four-element array falls back to
        // 612 × 792 points, US Letter. Min and Abs make the corner order irrelevant.
        var values = box is List<object?> { Count: 4 } list ? list.Select(v => document.Resolve(v) is double d ? d : 0).ToArray() : [0, 0, 612, 792];
        double left = Math.Min(values[0], values[2]), bottom = Math.Min(values[1], values[3]);
        double width = Math.Abs(values[2] - values[0]), height = Math.Abs(values[3] - values[1]);
        // Rotate is brought into 0..359, so -90 becomes 270 and 450 becomes 90; any value other
        // than 90, 180 or 270 is drawn unrotated.
        int rotate = document.Resolve(current.GetValueOrDefault("Rotate")) is double r ? (int)r % 360 + 360 : 0;
        rotate %= 360;
        // Each matrix scales points by k to millimeters, turns the page clockwise by the rotation
        // and puts the rotated box's lower-left corner at the origin. For 0 a point maps to ((x -
        // left)k, (y - bottom)k); for 90 on a 0 0 612 792 box, (612, 0) goes to (0, 0) and (0,
        // 792) to (792k, 612k).
        Matrix display = rotate switch
        {
            90 => new(0, -PointToMillimeter, PointToMillimeter, 0, -bottom * PointToMillimeter, (left + width) * PointToMillimeter),
            180 => new(-PointToMillimeter, 0, 0, -PointToMillimeter, (left + width) * PointToMillimeter, (bottom + height) * PointToMillimeter),
            270 => new(0, PointToMillimeter, -PointToMillimeter, 0, (bottom + height) * PointToMillimeter, -left * PointToMillimeter),
            _ => new(PointToMillimeter, 0, 0, PointToMillimeter, -left * PointToMillimeter, -bottom * PointToMillimeter),
        };
        var interpreter = new Interpreter(document);
        var resources = document.Resolve(current.GetValueOrDefault("Resources")) as Dictionary<string, object?> ?? [];
        byte[] content = PageContent(document, current);
        interpreter.Run(content, resources, display, 0);
        // Quarter turns swap the reported width and height; layer names are reported once each,
        // compared without case, and pages are named "1" to N.
        bool quarter = rotate is 90 or 270;
        return new CadUnderlayContent
        {
            Width = (quarter ? height : width) * PointToMillimeter,
            Height = (quarter ? width : height) * PointToMillimeter,
            Parts = interpreter.Parts,
            Layers = interpreter.Layers.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            PageCount = pages.Count,
            PageNames = [.. Enumerable.Range(1, pages.Count).Select(i => i.ToString(CultureInfo.InvariantCulture))],
        };
    }

    /// <summary>
    /// Contents may be one stream or an array; each decoded stream is followed by a line feed so
    /// the last token of one and the first of the next do not run together. Streams with
    /// unsupported filters are left out.
    /// </summary>
    private static byte[] PageContent(Document document, Dictionary<string, object?> page)
    {
        var contents = document.Resolve(page.GetValueOrDefault("Contents"));
        var streams = contents switch
        {
            CadPdfReader.Stream s => [s],
            List<object?> array => array.Select(x => document.Resolve(x) as CadPdfReader.Stream).OfType<CadPdfReader.Stream>().ToList(),
            _ => [],
        };
        using var output = new MemoryStream();
        foreach (var stream in streams)
        {
            try
            {
                byte[] data = document.Decode(stream);
                output.Write(data);
                output.WriteByte(10);
            }
            catch (NotSupportedException) { }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Collects leaf pages in document order by walking Kids depth-first from the catalog's Pages.
    /// Resources, MediaBox, CropBox and Rotate are inherited, the nearest node's value winning, and
    /// copied into each leaf's own dictionary where it lacks them. That dictionary is the cached
    /// instance, so later lookups of the page see the inherited values.
    /// </summary>
    private static List<Dictionary<string, object?>> Pages(Document document)
    {
        var pages = new List<Dictionary<string, object?>>();
        if (document.Resolve(document.Trailer.GetValueOrDefault("Root")) is Dictionary<string, object?> root) Walk(root.GetValueOrDefault("Pages"), new Dictionary<string, object?>(), 0);
        return pages;

        void Walk(object? node, Dictionary<string, object?> inherited, int depth)
        {
            // Depth above 64 ends the walk, which bounds Kids chains that loop back.
            if (depth > 64 || document.Resolve(node) is not Dictionary<string, object?> page) return;
            // Each node copies its inherited set, so a value set on one branch does not leak into
            // its siblings.
            var context = new Dictionary<string, object?>(inherited);
            foreach (string key in new[] { "Resources", "MediaBox", "CropBox", "Rotate" })
                if (page.TryGetValue(key, out var value)) context[key] = value;
            // Any node without a Kids array counts as a page.
            if (document.Resolve(page.GetValueOrDefault("Kids")) is List<object?> kids)
            {
                foreach (var kid in kids) Walk(kid, context, depth + 1);
            }
            else
            {
                foreach (var (key, value) in context) page.TryAdd(key, value);
                pages.Add(page);
            }
        }
    }
}
