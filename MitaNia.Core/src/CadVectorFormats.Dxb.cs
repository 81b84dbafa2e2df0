using System.Globalization;

namespace MitaNia.Core;

// AutoCAD's DXB (drawing interchange binary): one-byte opcodes over 16-bit coordinates
// times the file's scale (doubles once the floats opcode turns them on), layers announced
// by name and colours by index. Arcs run counter-clockwise from their start.
static partial class CadVectorFormats
{
    public static List<CadEntity> ReadDxb(byte[] data)
    {
        // The header is the 17-byte text, a control byte and a NUL: 19 bytes.
        byte[] signature = "AutoCAD DXB 1.0\r\n"u8.ToArray();
        if (data.Length < 19 || !data.AsSpan(0, signature.Length).SequenceEqual(signature))
            throw new InvalidDataException("Not a DXB file.");

        List<CadEntity> items = [];
        int at = 19;                       // past the header
        bool floats = false;
        double scale = 1;
        double N()
        {
            // Once floats are on, coordinates are raw doubles and the scale is not applied.
            if (floats) { double d = BitConverter.ToDouble(data, at); at += 8; return d; }
            short s = BitConverter.ToInt16(data, at); at += 2; return s * scale;
        }
        CadPoint P() { double x = N(), y = N(); return new(x, y, 0); }
        // An angle (degrees) is no coordinate, so the scale does not apply: in integer mode it is
        // a 32-bit long in millionths of a degree, in float mode a double.
        double A() { if (floats) return N(); int v = BitConverter.ToInt32(data, at); at += 4; return v / 1e6; }

        string layer = "0";
        string? color = null;
        List<CadPoint>? run = null;
        bool closed = false;
        CadPoint last = default;
        while (at < data.Length)
        {
            byte code = data[at++];
            // BitConverter throws an ArgumentException when a value runs past the end,
            // ending the read with what was gathered.
            try
            {
                switch (code)
                {
                case 0x00: return items;                        // end of file
                case 0x01:
                    {
                        var a = P(); var b = P();
                        items.Add(new CadEntity { Kind = EntityKind.Line, Points = [a, b],
                            Layer = layer, Color = color });
                        last = b;
                        break;
                    }
                case 0x02:           // a point
                    {
                        var p = P();
                        items.Add(new CadEntity { Kind = EntityKind.Point, Points = [p],
                            Center = p, Layer = layer, Color = color });
                        break;
                    }
                case 0x03:
                    {
                        var c = P(); double r = N();
                        items.Add(new CadEntity { Kind = EntityKind.Circle, Center = c, Radius = r,
                            Layer = layer, Color = color });
                        break;
                    }
                case 0x08:           // arc: centre, radius, start and end angles (degrees)
                    {
                        var c = P(); double r = N();
                        double from = A() * Math.PI / 180, to = A() * Math.PI / 180;
                        items.Add(new CadEntity { Kind = EntityKind.Arc, Center = c, Radius = r,
                            StartAngle = from, EndAngle = to, Layer = layer, Color = color });
                        break;
                    }
                case 0x05:           // solid: four corners, the last two swapped into
                case 0x0B:           // outline order
                    {
                        var a = P(); var b = P();
                        var box = new[] { a, b, P(), P() }.ToList();
                        // The stored corner order zig-zags; swapping the last two gives a loop
                        // around the edge.
                        items.Add(new CadEntity { Kind = EntityKind.Hatch, HatchLoops = [[box[0], box[1], box[3], box[2]]],
                            HatchPattern = "SOLID", Layer = layer, Color = color });
                        break;
                    }
                case 0x13:           // polyline start: its closed flag
                    // In float mode the flag is a double; otherwise it is a word read without N,
                    // so the scale does not apply.
                    closed = (floats ? (int)N() : BitConverter.ToInt16(data, at)) != 0;
                    if (!floats) at += 2;
                    run = [];
                    break;
                case 0x14:           // polyline vertex
                    run?.Add(P());
                    break;
                case 0x11:           // end of polyline: the buffered vertices, as one run
                    if (run is { Count: >= 2 })
                        items.Add(new CadEntity { Kind = EntityKind.Polyline, Points = [.. run], Closed = closed,
                            Layer = layer, Color = color });
                    run = null;
                    break;
                // The new line starts where the previous line or vector ended; the first one
                // starts at the origin.
                case 0x0C:           // vector to a new point (continues the previous line)
                    {
                        var p = P();
                        items.Add(new CadEntity { Kind = EntityKind.Line, Points = [last, p],
                            Layer = layer, Color = color });
                        last = p;
                        break;
                    }
                case 0x80:           // scale factor (a double) for subsequent integer words
                    scale = BitConverter.ToDouble(data, at);
                    at += 8;
                    break;
                case 0x81:           // layer name, NUL terminated
                    {
                        // IndexOf returns -1 with no NUL, making the length negative and throwing
                        // out of the loop.
                        int end = Array.IndexOf(data, (byte)0, at);
                        layer = System.Text.Encoding.Latin1.GetString(data, at, end - at);
                        at = end + 1;
                        break;
                    }
                case 0x87:
                    // A nonzero word switches later coordinates to doubles.
                    floats = BitConverter.ToInt16(data, at) != 0;
                    at += 2;
                    break;
                case 0x88:           // colour index
                    color = (floats ? BitConverter.ToInt16(data, at) : BitConverter.ToInt16(data, at))
                        .ToString(CultureInfo.InvariantCulture);
                    at += 2;
                    break;
                default:
                    // An unknown opcode has an unknown length, so reading stops rather than
                    // misread what follows.
                    return items;
                    }
            }
            catch (ArgumentException)
            {
                return items;          // a truncated tail: keep what was read before it
            }
        }
        return items;
    }
}
