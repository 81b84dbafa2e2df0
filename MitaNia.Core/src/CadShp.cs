using System.Globalization;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// Shape source (.shp) files: compiling them to the classic compiled form that
/// <see cref="CadShxFont.Read"/> reads, writing a compiled font back as source, and encoding
/// polylines on a grid as shape vector codes (MKSHAPE).
/// </summary>
public static class CadShp
{
    /// <summary>The grid cell of a drawing point: its offset from the base point in whole cells.</summary>
    public static (int X, int Y) Cell(CadPoint point, CadPoint basePoint, double unit)
        => ((int)Math.Round((point.X - basePoint.X) / unit), (int)Math.Round((point.Y - basePoint.Y) / unit));

    /// <summary>
    /// Shape bytes drawing the polylines: pen up, a move to each polyline's first cell, pen down,
    /// then one displacement per vertex. Displacements beyond one byte's range (-127..127) are split
    /// into several. The terminating zero is not included.
    /// </summary>
    public static List<int> Encode(List<List<(int X, int Y)>> polylines)
    {
        var values = new List<int>();
        var at = (X: 0, Y: 0);
        void Displace((int X, int Y) to, bool draw)
        {
            int dx = to.X - at.X, dy = to.Y - at.Y;
            values.Add(draw ? 1 : 2);
            // Each code 8 moves at most 127 cells along each axis, so long moves take several steps.
            do
            {
                int stepX = Math.Clamp(dx, -127, 127), stepY = Math.Clamp(dy, -127, 127);
                values.AddRange([8, stepX, stepY]);
                dx -= stepX;
                dy -= stepY;
            }
            while (dx != 0 || dy != 0);
            at = to;
        }
        foreach (var polyline in polylines.Where(p => p.Count > 0))
        {
            Displace(polyline[0], false);
            foreach (var cell in polyline.Skip(1))
                if (cell != at) Displace(cell, true);
        }
        // The pen is lifted at the end so text or shapes after this one do not draw a connecting line.
        if (values.Count > 0) values.Add(2);
        return values;
    }

    /// <summary>
    /// Compiles shape source text. Each definition starts with <c>*number,bytes,NAME</c>; its bytes
    /// follow on the next lines, separated by commas, with parentheses ignored, a leading 0 marking
    /// a hexadecimal value and negative values stored as signed bytes. A definition listing fewer
    /// bytes than it declares is padded with zeros, so it always ends with the terminator.
    /// Text after a semicolon is a comment.
    /// </summary>
    public static byte[] Compile(string source)
    {
        var shapes = new List<(int Number, string Name, List<byte> Bytes, int Declared)>();
        foreach (var raw in source.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Split(';')[0].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('*'))
            {
                var header = line[1..].Split(',', 3);
                if (header.Length < 2 || !int.TryParse(header[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                    || !int.TryParse(header[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int declared))
                    throw new InvalidDataException("Bad shape header: " + line);
                shapes.Add((number, header.Length > 2 ? header[2].Trim() : "", [], declared));
                continue;
            }
            if (shapes.Count == 0) throw new InvalidDataException("Shape bytes before the first shape header: " + line);
            foreach (var token in line.Replace("(", "").Replace(")", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bool negative = token.StartsWith('-');
                string digits = negative ? token[1..] : token;
                int value = digits.Length > 1 && digits[0] == '0'
                    ? int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : int.Parse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture);
                if (value > 255) throw new OverflowException($"Shape byte {token} is out of range.");
                shapes[^1].Bytes.Add((byte)(negative ? -value : value));
            }
        }
        if (shapes.Count == 0) throw new InvalidDataException("The file holds no shape definitions.");
        var definitions = shapes.Select(shape =>
        {
            var bytes = shape.Bytes.ToList();
            while (bytes.Count < shape.Declared) bytes.Add(0);
            if (bytes.Count == 0 || bytes[^1] != 0) bytes.Add(0);
            return (shape.Number, Data: Encoding.ASCII.GetBytes(shape.Name).Append((byte)0).Concat(bytes).ToArray());
        }).ToList();
        var output = new List<byte>(Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n")) { 0x1a };
        void U16(int value) { output.Add((byte)(value & 0xff)); output.Add((byte)((value >> 8) & 0xff)); }
        U16(definitions.Min(d => d.Number));
        U16(definitions.Max(d => d.Number));
        U16(definitions.Count);
        foreach (var (number, data) in definitions) { U16(number); U16(data.Length); }
        foreach (var (_, data) in definitions) output.AddRange(data);
        return [.. output];
    }

    /// <summary>Writes a compiled font back as shape source in the classic layout, every byte in
    /// decimal, sixteen to a line; the header of the compiled file is kept as a comment.</summary>
    public static string Decompile(CadShxFont font, byte[] compiled)
    {
        int end = Array.IndexOf(compiled, (byte)0x1a);
        var text = new StringBuilder();
        text.Append(";; ").Append(Encoding.ASCII.GetString(compiled, 0, Math.Max(0, end)).Trim()).Append('\n');
        text.Append(CultureInfo.InvariantCulture, $"*0,4,{font.Name}\n{font.Above},{font.Below},{font.Modes},0\n");
        foreach (int number in font.Numbers.Order())
        {
            var bytes = font.Specification(number);
            text.Append(CultureInfo.InvariantCulture, $"\n*{number},{bytes.Length},{font.ShapeName(number)}\n");
            for (int i = 0; i < bytes.Length; i += 16)
                text.Append(string.Join(",", bytes.Skip(i).Take(16).Select(b => b.ToString(CultureInfo.InvariantCulture)))).Append('\n');
        }
        return text.ToString();
    }
}
