/*
 * Parses compiled SHX shape font bytes into numbered shape programs with names, then turns a
 * program into polyline strokes when asked. The byte layout is unified, big font or classic,
 * chosen by the text before the first 0x1A byte. Read fills the shape and name maps and the header
 * metrics, and for big fonts also the lead-byte ranges that IsLeadByte checks. Glyph answers from
 * a locked cache or calls Decode. Decode walks the instruction bytes with a pen position, scale,
 * pen state, a small position stack and the open stroke, recursing for subshapes; the pen position
 * left at the end becomes the glyph's advance.
 */
namespace MitaNia.Core;

/// <summary>
/// A compiled shape font (<c>.shx</c>). SHX glyphs are stroke programs in a
/// byte-packed instruction set; a shape can reference another shape to compose
/// accented characters from base letters.
/// </summary>
public sealed class CadShxFont
{
    public string Name { get; private set; } = "";
    public string Path { get; private set; } = "";

    /// <summary>
    /// Shape number to its instruction bytes, with the name and its NUL already cut off by
    /// AddShape; the classic and big font readers never store the header record numbered 0 here.
    /// </summary>
    private readonly Dictionary<int, byte[]> _shapes = new();
    private readonly Dictionary<int, string> _names = new();
    /// <summary>
    /// Inclusive lead-byte ranges from a big font header; empty for the other layouts.
    /// </summary>
    private readonly List<(int From, int To)> _bigRanges = new();
    /// <summary>
    /// Decode results by shape number, including null for numbers with no shape, so repeated
    /// lookups of missing numbers are also answered here; only touched under a lock on itself.
    /// </summary>
    private readonly Dictionary<int, CadShxGlyph?> _glyphs = new();

    public bool IsUnicode { get; private set; }
    public bool IsBigFont { get; private set; }
    public int Above { get; private set; }
    public int Below { get; private set; }
    public int Modes { get; private set; }

    public IReadOnlyCollection<int> Numbers => _shapes.Keys;

    public string? ShapeName(int number) => _names.TryGetValue(number, out var n) ? n : null;

    /// <summary>
    /// Linear, case-insensitive scan of the names; when several shapes share a name, whichever the
    /// dictionary enumerates first is returned, and null when none match.
    /// </summary>
    public int? Number(string name)
    {
        foreach (var (k, v) in _names)
        {
            if (v.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return k;
            }
        }

        return null;
    }

    public bool Contains(int code) => _shapes.ContainsKey(code);

    /// <summary>
    /// An unknown number gives an empty array rather than null.
    /// </summary>
    public byte[] Specification(int number) =>
        _shapes.TryGetValue(number, out var s) ? s : [];

    /// <summary>
    /// Ranges are inclusive at both ends, so a range (0x81, 0x9F) matches 0x81 and 0x9F alike.
    /// </summary>
    public bool IsLeadByte(int b)
    {
        foreach (var (from, to) in _bigRanges)
        {
            if (b >= from && b <= to)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The 0x1A terminator must lie within the first 0x29 bytes; the trimmed text before it is
    /// matched for the unified and big font markers, and anything else is read as a classic font.
    /// Truncated headers throw, while truncated index or definition data just stops reading and
    /// returns what was parsed so far.
    /// </summary>
    public static CadShxFont Read(byte[] data, string path = "")
    {
        // Little-endian 16-bit read; callers must keep o + 1 inside the array.
        ushort U16(int o) => (ushort)(data[o] | (data[o + 1] << 8));
        var eof = Array.IndexOf(data, (byte)0x1a);
        if (eof < 0 || eof > 0x28)
        {
            throw new InvalidDataException("Not a compiled shape file (SHX).");
        }

        var format = System.Text.Encoding.ASCII.GetString(data, 0, eof).Trim();
        var font = new CadShxFont { Path = path };
        var pos = eof + 1;

        if (format.Contains("unifont", StringComparison.OrdinalIgnoreCase))
        {
            font.IsUnicode = true;
            // The header needs four bytes of segment count and two of definition offset after the
            // terminator.
            if (pos + 6 > data.Length)
            {
                throw new InvalidDataException("Truncated unified shape font header.");
            }

            var segments = (int)BitConverter.ToUInt32(data, pos);
            pos += 4;
            var definitionOffset = U16(pos);
            pos += 2;
            var defStart = pos;
            // The font name runs from just after those header fields to the first zero byte.
            var sep = Array.IndexOf(data, (byte)0, pos);
            if (sep < 0)
            {
                throw new InvalidDataException("Unterminated unified shape font name.");
            }

            font.Name = System.Text.Encoding.ASCII.GetString(data, pos, sep - pos);
            // Above, Below and Modes follow the name's NUL; the check asks for four bytes there
            // but only three are read.
            var bigIndex = sep + 1;
            if (bigIndex + 4 <= data.Length)
            {
                font.Above = data[bigIndex];
                font.Below = data[bigIndex + 1];
                font.Modes = data[bigIndex + 2];
            }

            // The definition offset counts from the start of the name block, not from the start of
            // the file.
            pos = defStart + definitionOffset;
            // The segment count includes the header segment, hence segments - 1 shape records,
            // each a 16-bit code, a 16-bit length and that many bytes; a record that overruns the
            // data ends the loop.
            for (var i = 0; i < segments - 1 && pos + 4 <= data.Length; i++)
            {
                var code = U16(pos);
                var length = U16(pos + 2);
                pos += 4;
                if (pos + length > data.Length)
                {
                    break;
                }

                font.AddShape(code, data.AsSpan(pos, length).ToArray());
                pos += length;
            }

            return font;
        }

        if (format.Contains("bigfont", StringComparison.OrdinalIgnoreCase))
        {
            font.IsBigFont = true;
            // Two bytes after the terminator are skipped before the entry count and range count.
            pos += 2;
            if (pos + 4 > data.Length)
            {
                throw new InvalidDataException("Truncated big font header.");
            }

            var number = U16(pos);
            var rangeCount = U16(pos + 2);
            pos += 4;
            // Each range is a pair of 16-bit lead-byte bounds.
            for (var i = 0; i < rangeCount && pos + 4 <= data.Length; i++)
            {
                font._bigRanges.Add((U16(pos), U16(pos + 2)));
                pos += 4;
            }

            // Index entries are 8 bytes: code, length and an absolute file offset, so definitions
            // are fetched by offset rather than read in sequence.
            for (var i = 0; i < number && pos + 8 <= data.Length; i++)
            {
                var code = U16(pos);
                var length = U16(pos + 2);
                var offset = (int)BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                // Empty code-0 entries, non-positive offsets and definitions that would run past
                // the end are skipped one by one, so a bad entry does not end the loop.
                if (code == 0 && length == 0 || offset <= 0 || offset > data.Length - length)
                {
                    continue;
                }

                var def = data.AsSpan(offset, length).ToArray();
                // Entry 0 holds the NUL-terminated font name followed by the Above, Below and
                // Modes bytes.
                if (code == 0)
                {
                    var sep = Array.IndexOf(def, (byte)0);
                    // Without a NUL, sep is -1 and Math.Max yields an empty name.
                    font.Name = System.Text.Encoding.ASCII.GetString(def, 0, Math.Max(0, sep));
                    if (sep + 3 < def.Length)
                    {
                        font.Above = def[sep + 1];
                        font.Below = def[sep + 2];
                        font.Modes = def[sep + 3];
                    }
                }
                else
                {
                    font.AddShape(code, def);
                }
            }

            return font;
        }

        // Classic font: four reserved bytes, then 16-bit shape count.
        pos += 4;
        if (pos + 2 > data.Length)
        {
            throw new InvalidDataException("Truncated shape font header.");
        }

        var count = U16(pos);
        pos += 2;
        var entries = new List<(int Number, int Length)>();
        // The classic layout lists all index pairs first; their lengths then cut the definition
        // block that follows, in the same order.
        for (var i = 0; i < count && pos + 4 <= data.Length; i++)
        {
            entries.Add((U16(pos), U16(pos + 2)));
            pos += 4;
        }

        foreach (var (number, length) in entries)
        {
            // Since definitions are consecutive, one that overruns the data also stops every later
            // one.
            if (pos + length > data.Length)
            {
                break;
            }

            var def = data.AsSpan(pos, length).ToArray();
            pos += length;
            if (number == 0)
            {
                var sep = Array.IndexOf(def, (byte)0);
                font.Name = System.Text.Encoding.ASCII.GetString(def, 0, Math.Max(0, sep));
                if (sep + 3 < def.Length)
                {
                    font.Above = def[sep + 1];
                    font.Below = def[sep + 2];
                    font.Modes = def[sep + 3];
                }
            }
            else
            {
                font.AddShape(number, def);
            }
        }

        return font;
    }

    /// <summary>
    /// Splits a definition at its first NUL into the shape name and the instruction bytes after it;
    /// a definition with no NUL is dropped, and a repeated number overwrites the earlier shape and
    /// name.
    /// </summary>
    private void AddShape(int number, byte[] definition)
    {
        var sep = Array.IndexOf(definition, (byte)0);
        if (sep < 0)
        {
            return;
        }

        _names[number] = System.Text.Encoding.ASCII.GetString(definition, 0, sep);
        _shapes[number] = definition[(sep + 1)..];
    }

    /// <summary>
    /// Direction vectors for the 16 compass codes. Y increases upward.
    /// </summary>
    private static readonly (double X, double Y)[] Directions =
    [
        (1, 0), (1, 0.5), (1, 1), (0.5, 1),
        (0, 1), (-0.5, 1), (-1, 1), (-1, 0.5),
        (-1, 0), (-1, -0.5), (-1, -1), (-0.5, -1),
        (0, -1), (0.5, -1), (1, -1), (1, -0.5),
    ];

    /// <summary>
    /// The lock is released while decoding, so two threads asking for the same number may both
    /// decode it, and the later write replaces an equal result. Unknown numbers yield null, which
    /// is cached too.
    /// </summary>
    public CadShxGlyph? Glyph(int number)
    {
        lock (_glyphs)
        {
            if (_glyphs.TryGetValue(number, out var cached))
            {
                return cached;
            }
        }

        var glyph = _shapes.ContainsKey(number) ? Decode(number, 0) : null;
        lock (_glyphs)
        {
            _glyphs[number] = glyph;
        }

        return glyph;
    }

    /// <summary>
    /// Runs one shape program from the origin with scale 1 and the pen down; depth counts subshape
    /// nesting, 0 from Glyph and one more per subshape call.
    /// </summary>
    private CadShxGlyph Decode(int number, int depth)
    {
        var strokes = new List<List<CadPoint>>();
        var position = default(CadPoint);
        var scale = 1.0;
        var penDown = true;
        var stack = new Stack<CadPoint>();
        // The stroke that pen-down moves extend; null means the next drawn move starts a new
        // stroke at the current position.
        List<CadPoint>? current = null;

        // With the pen down, the first move after a break starts a stroke holding both the old
        // position and the target; with the pen up it only ends the stroke. The pen moves either
        // way.
        void MoveTo(CadPoint target)
        {
            if (penDown)
            {
                if (current == null)
                {
                    current = [position];
                    strokes.Add(current);
                }

                current.Add(target);
            }
            else
            {
                current = null;
            }

            position = target;
        }

        void Arc(CadPoint center, double radius, double start, double sweep)
        {
            const double maxStep = 0.19634954084936207;
            // Each arc becomes at least two chords of at most maxStep radians; a 1-radian sweep
            // gives ceil(1 / 0.196) = 6 chords. Only chord end points are emitted, since the start
            // is the current position.
            var steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / maxStep));
            for (var i = 1; i <= steps; i++)
            {
                var angle = start + sweep * i / steps;
                MoveTo(center + new CadPoint(
                    Math.Cos(angle) * radius,
                    Math.Sin(angle) * radius));
            }
        }

        // Bulge of a polyarc segment: tan(θ/4) where θ is the arc's included
        // angle, in 127ths.
        void BulgeTo(double dx, double dy, int bulge)
        {
            var target = position + new CadPoint(dx * scale, dy * scale);
            if (bulge == 0 || (dx == 0 && dy == 0))
            {
                MoveTo(target);
                return;
            }

            // Bulge 127 gives b = 1 and an included angle of 4·atan(1) = π, a semicircle; for a
            // chord of 10 the radius is 10 / (2·sin(π/2)) = 5.
            var b = bulge / 127.0;
            var chord = Geometry.Distance(position, target);
            var included = 4.0 * Math.Atan(b);
            var radius = chord / (2.0 * Math.Sin(Math.Abs(included) / 2.0));

            var mid = (position + target) * 0.5;
            // The sagitta b·chord/2 is the apex's distance from the chord midpoint along the
            // chord's right-hand normal. For the chord (0,0) to (10,0) with b = 1 the apex is
            // (5,-5) and the center (5,0), and the positive sweep runs from π through 3π/2 to 2π,
            // counterclockwise.
            var sagitta = b * chord / 2.0;
            var baseAngle = Math.Atan2(target.Y - position.Y, target.X - position.X);
            var apex = mid + new CadPoint(
                Math.Sin(baseAngle),
                -Math.Cos(baseAngle)) * sagitta;
            // Start, apex and target fix the circle; if they are nearly collinear the midpoint
            // stands in as center.
            var center = CircleCenter(position, apex, target) ?? mid;

            var startAngle = Math.Atan2(position.Y - center.Y, position.X - center.X);
            Arc(center, Math.Abs(radius), startAngle, included);
            // Snapping to the exact target keeps later relative moves from inheriting rounding
            // from the last computed arc point.
            position = target;
        }

        // Circumcenter of three points; d is twice the signed triangle area, so near zero means
        // the points are collinear and no circle passes through them.
        CadPoint? CircleCenter(CadPoint a, CadPoint b, CadPoint c)
        {
            var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-12)
            {
                return null;
            }

            var a2 = a.X * a.X + a.Y * a.Y;
            var b2 = b.X * b.X + b.Y * b.Y;
            var c2 = c.X * c.X + c.Y * c.Y;
            return new CadPoint(
                (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
                (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
        }

        var definition = _shapes[number];
        var unicode = IsUnicode;
        var i = 0;
        // Set by code 14 so that the following instruction is consumed but leaves no effect.
        var skipNext = false;
        while (i < definition.Length)
        {
            var code = definition[i++];
            var thisSkip = skipNext;
            skipNext = false;
            // State is saved before every instruction so that a skipped one can be rolled back
            // afterwards.
            var savedPen = penDown;
            var savedPos = position;
            var savedScale = scale;
            var savedCurrent = current;
            if (thisSkip)
            {
                penDown = false;
                current = null;
            }

            // Bytes 0 to 14 are commands and larger bytes are vectors: 0x34 moves 3 units in
            // direction 4, straight up, times the current scale.
            if (code > 14)
            {
                // Direction vector: 4-bit length, 4-bit compass code.
                var length = code >> 4;
                var (dx, dy) = Directions[code & 15];
                MoveTo(position + new CadPoint(dx * length * scale, dy * length * scale));
            }
            else
            {
                switch (code)
                {
                    // Code 0 ends the program, even when it is the skipped instruction.
                    case 0:
                        i = definition.Length;
                        break;
                    case 1:
                        penDown = true;
                        break;
                    case 2:
                        penDown = false;
                        current = null;
                        break;
                    // Codes 3 and 4 divide or multiply the scale by the next byte, so 3,2 turns a
                    // scale of 1 into 0.5; a zero divisor is ignored.
                    case 3:
                        if (i < definition.Length)
                        {
                            var divisor = definition[i++];
                            if (divisor > 0)
                            {
                                scale /= divisor;
                            }
                        }

                        break;
                    case 4:
                        if (i < definition.Length)
                        {
                            scale *= definition[i++];
                        }

                        break;
                    // The position stack holds at most four entries; further pushes are ignored,
                    // and a pop on an empty stack does nothing.
                    case 5:
                        if (stack.Count < 4)
                        {
                            stack.Push(position);
                        }

                        break;
                    case 6:
                        if (stack.Count > 0)
                        {
                            // Popping also breaks the stroke, so the next drawn move starts at the
                            // restored position instead of joining to it.
                            position = stack.Pop();
                            current = null;
                        }

                        break;
                    case 7:
                    {
                        // Subshape: unified fonts use a 16-bit code, big fonts 8-bit.
                        int sub;
                        if (unicode)
                        {
                            if (i + 1 >= definition.Length)
                            {
                                i = definition.Length;
                                break;
                            }

                            sub = (definition[i] << 8) | definition[i + 1];
                            i += 2;
                        }
                        else if (IsBigFont && i < definition.Length && definition[i] == 0)
                        {
                            if (i + 6 >= definition.Length)
                            {
                                i = definition.Length;
                                break;
                            }

                            sub = (definition[i + 1] << 8) | definition[i + 2];
                            i += 7;
                        }
                        else
                        {
                            if (i >= definition.Length)
                            {
                                break;
                            }

                            sub = definition[i++];
                        }

                        // Skipped, self-referencing, unknown or more than eight levels deep: the
                        // operand is consumed and nothing is drawn.
                        if (thisSkip || depth >= 8 || sub == number || !_shapes.ContainsKey(sub))
                        {
                            break;
                        }

                        // The subshape decodes on its own at unit scale from the origin. Its
                        // points and advance are then scaled and placed at the current pen, which
                        // moves to the subshape's end. It is decoded afresh, not taken from the
                        // cache.
                        var nested = Decode(sub, depth + 1);
                        var origin = position;
                        foreach (var stroke in nested.Strokes)
                        {
                            strokes.Add(stroke.Select(p => origin + p * scale).ToList());
                        }

                        position = origin + nested.Advance * scale;
                        current = null;
                        break;
                    }
                    case 8:
                        // Code 8 is one displacement pair of signed bytes from -128 to 127, times
                        // the scale.
                        if (i + 1 >= definition.Length)
                        {
                            break;
                        }

                        MoveTo(position + new CadPoint(
                            (sbyte)definition[i] * scale,
                            (sbyte)definition[i + 1] * scale));
                        i += 2;
                        break;
                    // Code 9 repeats displacement pairs until a (0,0) pair or the end of the
                    // program; when skipped it still consumes them but does not move.
                    case 9:
                        while (i + 1 < definition.Length)
                        {
                            var dx = (sbyte)definition[i];
                            var dy = (sbyte)definition[i + 1];
                            i += 2;
                            if (dx == 0 && dy == 0)
                            {
                                break;
                            }

                            if (!thisSkip)
                            {
                                MoveTo(position + new CadPoint(dx * scale, dy * scale));
                            }
                        }

                        break;
                    case 10:
                    {
                        if (i + 1 >= definition.Length)
                        {
                            break;
                        }

                        // Code 10 is an octant arc: a radius byte, then a flags byte with bit 7
                        // for clockwise, bits 4 to 6 for the start octant and bits 0 to 2 for the
                        // octant count, where 0 means a full circle.
                        var radius = definition[i] * scale;
                        var flags = definition[i + 1];
                        i += 2;
                        var clockwise = (flags & 0x80) != 0;
                        var startOct = (flags >> 4) & 0x07;
                        var sweepOct = flags & 0x07;
                        if (sweepOct == 0)
                        {
                            sweepOct = 8;
                        }

                        var start = startOct * Math.PI / 4.0;
                        var sweep = sweepOct * Math.PI / 4.0 * (clockwise ? -1 : 1);
                        // The center is placed so the current pen lies on the circle at the start
                        // angle; flags 0x12 with radius 2 start at 45° and sweep 90°
                        // counterclockwise to 135°.
                        var center = position - new CadPoint(
                            Math.Cos(start) * radius,
                            Math.Sin(start) * radius);
                        if (!thisSkip)
                        {
                            Arc(center, radius, start, sweep);
                        }

                        break;
                    }
                    case 11:
                    {
                        // Code 11 needs five operand bytes: start offset, end offset, a big-endian
                        // 16-bit radius and flags laid out as for code 10.
                        if (i + 4 >= definition.Length)
                        {
                            break;
                        }

                        var startOffset = definition[i];
                        var endOffset = definition[i + 1];
                        var arcRadius = ((definition[i + 2] << 8) | definition[i + 3]) * scale;
                        var flags = definition[i + 4];
                        i += 5;

                        var clockwise = (flags & 0x80) != 0;
                        var startOct = (flags >> 4) & 0x07;
                        var sweepOct = flags & 0x07;
                        if (sweepOct == 0)
                        {
                            sweepOct = 8;
                        }

                        // Offsets are a fraction of an octant in 256ths. A zero
                        // end offset denotes a full-octant sweep.
                        const double octant = Math.PI / 4.0;
                        var sign = clockwise ? -1.0 : 1.0;
                        var start = (startOct + sign * startOffset / 256.0) * octant;
                        // With start octant 0, no start offset, two octants counterclockwise and
                        // end offset 128, start is 0 and the sweep is 2 octants minus half an
                        // octant, 67.5°.
                        var sweep = ((startOct + sign * sweepOct) * octant)
                            - (endOffset == 0
                                ? 0
                                : sign * (octant - endOffset / 256.0 * octant)) - start;

                        var center = position - new CadPoint(
                            Math.Cos(start) * arcRadius,
                            Math.Sin(start) * arcRadius);
                        if (!thisSkip)
                        {
                            Arc(center, arcRadius, start, sweep);
                        }

                        break;
                    }
                    case 12:
                        // Code 12 is one bulge arc: signed dx and dy, then a bulge from -127 to
                        // 127, where 0 draws a straight line.
                        if (i + 2 >= definition.Length)
                        {
                            break;
                        }

                        {
                            var x = (sbyte)definition[i];
                            var y = (sbyte)definition[i + 1];
                            var bulge = (sbyte)definition[i + 2];
                            i += 3;
                            if (!thisSkip)
                            {
                                BulgeTo(x, y, bulge);
                            }
                        }

                        break;
                    case 13:
                        // Code 13 is a run of bulge arcs ended by a (0,0) pair, which carries no
                        // bulge byte.
                        while (i + 1 < definition.Length)
                        {
                            var x = (sbyte)definition[i];
                            var y = (sbyte)definition[i + 1];
                            i += 2;
                            if ((x == 0 && y == 0) || i >= definition.Length)
                            {
                                break;
                            }

                            var bulge = (sbyte)definition[i++];
                            if (!thisSkip)
                            {
                                BulgeTo(x, y, bulge);
                            }
                        }

                        break;
                    // Code 14 only flags the next instruction; the skipping itself is done by the
                    // save and restore around that instruction.
                    case 14:
                        skipNext = true;
                        break;
                }
            }

            // Restoring pen, position, scale and stroke undoes whatever the skipped instruction
            // did, so vectors and code 8 moves, which have no skip check of their own, leave no
            // trace.
            if (thisSkip)
            {
                penDown = savedPen;
                position = savedPos;
                scale = savedScale;
                current = savedCurrent;
            }
        }

        // Strokes with a single point are dropped, and the final pen position becomes the advance.
        return new CadShxGlyph(strokes.Where(s => s.Count >= 2).ToList(), position);
    }
}
