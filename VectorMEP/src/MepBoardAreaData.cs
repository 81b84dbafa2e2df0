/*
 * Stores a board's coverage area as key/value records in an entity's extended data, under one
 * application name and format tag, and reads it back. ToXData flattens the board name, the
 * comma-joined systems, the priority and the outline path into records, and Write attaches them to
 * the entity. Read parses those records back and rejects outlines with fewer than three points.
 * World maps the stored local points through the entity's world matrix, and Area and Inside accept
 * any outline, such as the one World returns.
 */
using System.Globalization;
using MitaNia.Core;
using static VectorMEP.MepKeyValues;

namespace VectorMEP;

/// <summary>
/// Coverage area. Outline is an XDATA polygon relative to the area entity, not a database object.
/// </summary>
public sealed class MepBoardAreaData
{
    public const string App = "VECTORMEPAREA";
    public const string Format = "VMA1";
    public List<CadPoint> Points { get; set; } = new();
    public string Board { get; set; } = "";
    public List<string> Systems { get; set; } = new();
    public int Priority { get; set; }

    public List<(int Code, string Value)> ToXData()
    {
        List<(string Key, string Value)> value = new()
        {
            ("Board", Board),
            ("Systems", string.Join(",", Systems))
        };
        // Invariant culture keeps the stored number free of locale-specific formatting.
        value.Add(("Priority", Priority.ToString(CultureInfo.InvariantCulture)));
        value.AddRange(MepKeyValues.Path(Points));
        return Records(Format, value);
    }

    public static MepBoardAreaData? Read(CadDocument document, CadEntity entity)
    {
        // A null here means the entity has no record for this application and format, and that
        // null is passed on to the caller.
        Dictionary<string, string>? v = MepKeyValues.Read(document, entity, App, Format);
        if (v is null)
        {
            return null;
        }

        MepBoardAreaData data = new()
        {
            Board = v.S("Board"),
            Systems = v.S("Systems").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Priority = (int)v.D("Priority", 0),
            Points = MepKeyValues.Path(v)
        };
        // Fewer than three points cannot enclose an area, so such a record is treated as absent.
        return data.Points.Count >= 3 ? data : null;
    }

    public void Write(CadDocument document, CadEntity entity) =>
        CadXData.Set(document, entity.Id, App, ToXData());

    public List<CadPoint> World(CadEntity entity)
    {
        // Without a native object the points are returned as stored.
        CadMatrix3D transform = entity.Native?.WorldMatrix ?? CadMatrix3D.Identity;
        return Points.Select(transform.Transform).ToList();
    }

    /// <summary>Area in m^2 by polygon shoelace. Vector units are mm.</summary>
    public static double Area(IReadOnlyList<CadPoint> outline)
    {
        double sum = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            CadPoint a = outline[i];
            CadPoint b = outline[(i + 1) % outline.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }

        // The shoelace sum is twice the area, and dividing by 2 and by 1,000,000 mm² per m² gives
        // m². A 1000 mm square gives a sum of 2,000,000, which is 1 m², and Abs makes the vertex
        // order irrelevant.
        return Math.Abs(sum) / 2_000_000d;
    }

    /// <summary>Ray casting test in the XY plane.</summary>
    public static bool Inside(IReadOnlyList<CadPoint> outline, CadPoint p)
    {
        bool inside = false;
        for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
        {
            CadPoint a = outline[i], b = outline[j];
            // An edge counts only when it straddles the horizontal line through p, which also
            // keeps b.Y - a.Y nonzero, and when the crossing lies right of p. An odd number of
            // crossings means inside, and Z is ignored.
            bool cross = a.Y > p.Y != b.Y > p.Y &&
                         p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X;
            if (cross)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
