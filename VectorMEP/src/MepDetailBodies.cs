using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// The detailed 3D bodies of the ventilation and piping parts that are not plain runs: air
/// terminals, radiators, in-run components, equipment and sanitary fixtures, and boxes. Each
/// builder draws in the local frame its <see cref="MepDetail"/> spec places (see the size records
/// there for the axes), as <see cref="MepDetailElectricalBodies"/> does for electrical devices.
/// </summary>
internal static class MepDetailBodies
{
    /// <summary>
    /// An air terminal: x and y across the face (half sizes Hw, Hh), z from the duct connection
    /// into the room. The neck carries the duct section up to Neck; the face fills Neck … Front.
    /// </summary>
    public static void Terminal(MepDetailKit kit, MepDetail.TerminalSize t)
    {
        // The neck keeps the duct's own section, turned as the duct is.
        using (kit.Paint(MepDetailKit.Galvanised))
            if (t.Section.Rectangular)
                using (kit.RotateZ(t.Turn))
                    kit.RectLoft([(t.Section.Width / 2, t.Section.Height / 2, 0), (t.Section.Width / 2, t.Section.Height / 2, t.Neck)]);
            else
                kit.Cylinder(t.R, 0, t.Neck, false);

        string face = t.Extract ? MepDetailKit.Light : MepDetailKit.White;
        switch (t.Style)
        {
            case MepDetail.TerminalStyle.DiscValve:
                // A collar and a disc standing off the face.
                using (kit.Paint(face))
                {
                    kit.Revolve([(t.R, t.Neck), (t.Hw, t.Neck), (t.Hw, t.Neck + 4), (t.R + 2, t.Front - 6)], sharp: [true, true, true, true]);
                    kit.Cylinder(t.Hw * 0.8, t.Front - 3, t.Front);
                }
                break;
            case MepDetail.TerminalStyle.CeilingDiffuser:
            case MepDetail.TerminalStyle.VavDiffuser:
            case MepDetail.TerminalStyle.FloorDiffuser:
                // A plenum box and a face of stepped cones (round) or frames (square).
                using (kit.Paint(MepDetailKit.Galvanised))
                    Face(kit, t, t.Neck, t.Front - 6, 0.75);
                using (kit.Paint(face))
                {
                    Face(kit, t, t.Front - 6, t.Front, 1);
                    for (int ring = 1; ring <= 3; ring++)
                        Face(kit, t, t.Front, t.Front + 2 * ring, 1 - 0.22 * ring);
                }
                if (t.Style == MepDetail.TerminalStyle.VavDiffuser)
                    using (kit.Paint(MepDetailKit.Dark))
                        kit.BoxAt(0, t.Hh * 0.75 + 30, 40, 30, t.Neck * 0.3, t.Neck * 0.3 + 60);
                break;
            case MepDetail.TerminalStyle.Louvre:
                // A frame with inclined blades across it.
                using (kit.Paint(MepDetailKit.Grey))
                {
                    kit.Frame(t.Hw, t.Hh, t.Hw - 25, t.Hh - 25, t.Neck, t.Front);
                    Blades(kit, t, 40, 45);
                }
                break;
            default:
                // Grilles: a flanged frame with vertical blades; a VAV grille carries a box behind.
                using (kit.Paint(face))
                {
                    kit.Frame(t.Hw, t.Hh, t.Hw - 20, t.Hh - 20, t.Front - 8, t.Front);
                    Blades(kit, t, 25, 0);
                }
                if (t.Style == MepDetail.TerminalStyle.VavGrille)
                    using (kit.Paint(MepDetailKit.Galvanised))
                        kit.BoxAt(0, 0, t.Hw - 20, t.Hh - 20, t.Neck, t.Front - 8);
                break;
        }
    }

    // The face outline at the given scale between z0 and z1: a disc for a round face, else a box.
    private static void Face(MepDetailKit kit, MepDetail.TerminalSize t, double z0, double z1, double scale)
    {
        if (t.RoundFace) kit.Cylinder(t.Hw * scale, z0, z1);
        else kit.BoxAt(0, 0, t.Hw * scale, t.Hh * scale, z0, z1);
    }

    // Blades across the opening, spaced apart and tilted about their long axis.
    private static void Blades(MepDetailKit kit, MepDetail.TerminalSize t, double spacing, double tilt)
    {
        double inner = t.Hw - 25, depth = Math.Max(t.Face - 8, 4);
        for (double x = -inner + spacing / 2; x < inner; x += spacing)
            using (kit.Move(x, 0, t.Front - depth / 2 - 4))
            using (kit.RotateY(tilt))
                kit.BoxAt(0, 0, 1, t.Hh - 25, -depth / 2, depth / 2);
    }

    /// <summary>
    /// A panel radiator: x along its length from the flow connection, y away from the wall side
    /// (the body lies from −Gap to −(Gap + Depth)), z up from the connections.
    /// </summary>
    public static void Radiator(MepDetailKit kit, MepDetail.RadiatorSize r)
    {
        double near = -r.Gap, far = -r.Gap - r.Depth;
        double panel = Math.Min(r.Depth * 0.25, 12);
        using (kit.Paint(MepDetailKit.White))
        {
            // Two panels with the convector between them, and a top grille.
            kit.Box(0, near - panel, 0, r.Length, near, r.Height);
            kit.Box(0, far, 0, r.Length, far + panel, r.Height);
            kit.Box(0, far + panel, r.Height - 4, r.Length, near - panel, r.Height);
        }
        using (kit.Paint(MepDetailKit.Light))
            for (double x = 15; x < r.Length - 10; x += 25)
                kit.Box(x, far + panel, 20, x + 1, near - panel, r.Height - 20);
        // The connections run from the pipe ends into the bottom of the body, with a valve head
        // on the flow side.
        double radius = Math.Max(r.Pipe / 2, 5);
        using (kit.Paint(MepDetailKit.Copper))
            foreach (double x in new[] { 0.0, r.Length })
                kit.Pipe([new CadPoint(x, 0, 0), new CadPoint(x, near - panel / 2, 0), new CadPoint(x, near - panel / 2, 30)], radius);
        using (kit.Paint(MepDetailKit.White))
        using (kit.Move(0, near / 2, 0))
            kit.Cylinder(radius + 8, 0, 45);
    }

    /// <summary>
    /// An in-run component between its two connections: z along the run from 0 to Length, x and
    /// y across it, the body on the run's section.
    /// </summary>
    public static void Component(MepDetailKit kit, MepDetail.ComponentSize c)
    {
        double hw = c.Section.Rectangular ? c.Section.Width / 2 : c.Section.Diameter / 2;
        double hh = c.Section.Rectangular ? c.Section.Height / 2 : c.Section.Diameter / 2;
        void Body(double grow, double z0, double z1)
        {
            if (c.Section.Rectangular) kit.BoxAt(0, 0, hw + grow, hh + grow, z0, z1);
            else kit.Cylinder(hw + grow, z0, z1);
        }
        switch (c.Style)
        {
            case MepDetail.ComponentStyle.Silencer:
            case MepDetail.ComponentStyle.Filter:
                // A casing wider than the duct with tapered ends.
                double grow = Math.Max(hw, hh) * (c.Style == MepDetail.ComponentStyle.Silencer ? 0.5 : 0.3);
                using (kit.Paint(MepDetailKit.Galvanised))
                {
                    Body(0, 0, 30);
                    Body(grow, 30, c.Length - 30);
                    Body(0, c.Length - 30, c.Length);
                }
                if (c.Style == MepDetail.ComponentStyle.Filter)
                    using (kit.Paint(MepDetailKit.Dark)) kit.BoxAt(0, hh + grow, 20, 4, c.Length / 2 - 30, c.Length / 2 + 30);
                break;
            case MepDetail.ComponentStyle.Valve:
            case MepDetail.ComponentStyle.Pump:
                // A body on the pipe with flanged ends; a handle, or a motor for a pump.
                using (kit.Paint(c.Heating ? MepDetailKit.Red : MepDetailKit.Blue))
                {
                    Body(hw * 0.3, 0, c.Length * 0.15);
                    Body(hw * 0.3, c.Length * 0.85, c.Length);
                    if (c.Ball) kit.Sphere(hw * 1.4, c.Length / 2);
                    else Body(hw * 0.15, c.Length * 0.15, c.Length * 0.85);
                }
                using (kit.Paint(c.Style == MepDetail.ComponentStyle.Pump ? MepDetailKit.Green : MepDetailKit.Dark))
                using (kit.Move(0, 0, c.Length / 2))
                using (kit.RotateX(-90))
                    if (c.Style == MepDetail.ComponentStyle.Pump || c.Motorised) kit.Cylinder(hw * 1.2, hh, hh + hw * 3);
                    else { kit.Cylinder(hw * 0.2, hh, hh + hw * 1.5); kit.BoxAt(hw, 0, hw * 1.2, hw * 0.15, hh + hw * 1.5, hh + hw * 1.7); }
                break;
            default:
                // Dampers: a short casing with a flange each side, the blade shaft and an
                // actuator or a quadrant handle.
                bool fire = c.Style == MepDetail.ComponentStyle.FireDamper;
                using (kit.Paint(fire ? MepDetailKit.Red : MepDetailKit.Galvanised))
                {
                    Body(0, 0, c.Length);
                    Body(20, 0, 8);
                    Body(20, c.Length - 8, c.Length);
                }
                using (kit.Paint(c.Motorised || fire ? MepDetailKit.Dark : MepDetailKit.Grey))
                    kit.BoxAt(hw + 40, 0, 40, c.Motorised || fire ? 60 : 10, c.Length / 2 - 40, c.Length / 2 + 40);
                break;
        }
    }

    /// <summary>
    /// A piece of equipment or a sanitary fixture: x along its length, y across, z up from its
    /// underside; the spigots stand out of it in the same frame.
    /// </summary>
    public static void Device(MepDetailKit kit, MepDetail.DeviceSize d)
    {
        double a = d.Length / 2, b = d.Width / 2, h = d.Height;
        switch (d.Style)
        {
            case MepDetail.DeviceStyle.AirHandlingUnit:
                // Sections along the casing with a door on each and a base frame.
                using (kit.Paint(MepDetailKit.Light)) kit.BoxAt(0, 0, a, b, 60, h);
                using (kit.Paint(MepDetailKit.Dark)) kit.BoxAt(0, 0, a, b, 0, 60);
                using (kit.Paint(MepDetailKit.Grey))
                    for (int k = 1; k < 4; k++)
                        kit.BoxAt(-a + d.Length * k / 4, -b - 1, 3, 1, 60, h);
                break;
            case MepDetail.DeviceStyle.RoofFan:
                using (kit.Paint(MepDetailKit.Galvanised))
                {
                    kit.BoxAt(0, 0, a, b, 0, h * 0.3);
                    kit.Frustum(Math.Min(a, b), Math.Min(a, b) * 0.6, h * 0.3, h);
                }
                break;
            case MepDetail.DeviceStyle.Boiler:
                using (kit.Paint(MepDetailKit.White)) kit.Loft([MepDetailKit.Section.Box(a, b, 0, corner: 10), MepDetailKit.Section.Box(a, b, h, corner: 10)], false, true, true);
                using (kit.Paint(MepDetailKit.Dark)) kit.BoxAt(0, -b - 1, a * 0.6, 1, h * 0.6, h * 0.8);
                break;
            case MepDetail.DeviceStyle.WcWall:
            case MepDetail.DeviceStyle.WcFloor:
                using (kit.Paint(MepDetailKit.White))
                {
                    // The cistern at the back, the bowl in front of it.
                    kit.BoxAt(-a + d.Length * 0.15, 0, d.Length * 0.15, b, d.Style == MepDetail.DeviceStyle.WcFloor ? 0 : h * 0.4, h);
                    using (kit.Move(d.Length * 0.15, 0, d.Style == MepDetail.DeviceStyle.WcFloor ? 0 : h * 0.3))
                        kit.Revolve([(0, 0), (b * 0.55, 0), (b * 0.9, h * 0.45), (b * 0.9, h * 0.5), (0, h * 0.5)], sharp: [false, true, true, true, false]);
                }
                break;
            case MepDetail.DeviceStyle.Washbasin:
                using (kit.Paint(MepDetailKit.White))
                {
                    kit.BoxAt(0, 0, a, b, h - 40, h);
                    kit.Cylinder(30, 0, h - 40);
                }
                using (kit.Paint(MepDetailKit.Light)) kit.Cylinder(25, h, h + 120);
                break;
            case MepDetail.DeviceStyle.Shower:
            case MepDetail.DeviceStyle.Bathtub:
                using (kit.Paint(MepDetailKit.White))
                    kit.Frame(a, b, a - 30, b - 30, 0, Math.Max(h, 40), 20);
                using (kit.Paint(MepDetailKit.White)) kit.BoxAt(0, 0, a - 30, b - 30, 0, 20);
                break;
            case MepDetail.DeviceStyle.FloorDrain:
            case MepDetail.DeviceStyle.LinearDrain:
            case MepDetail.DeviceStyle.Gully:
                using (kit.Paint(MepDetailKit.Grey)) kit.BoxAt(0, 0, a, b, 0, h);
                using (kit.Paint(MepDetailKit.Galvanised))
                    for (double x = -a + 10; x < a - 5; x += 12)
                        kit.BoxAt(x, 0, 2, b - 5, h, h + 2);
                break;
            default:
                using (kit.Paint(d.Heating ? MepDetailKit.Red : MepDetailKit.Light)) kit.BoxAt(0, 0, a, b, 0, h);
                break;
        }

        Spigots(kit, d.Spigots, d.Heating);
    }

    /// <summary>
    /// A distribution box: z along its length from the inlet end, x across (half width Hw) and
    /// y across the other way (half height Hh); the inlet on the start face and the spigots.
    /// </summary>
    public static void Box(MepDetailKit kit, MepDetail.BoxSize b)
    {
        using (kit.Paint(MepDetailKit.Galvanised))
        {
            kit.BoxAt(0, 0, b.Hw, b.Hh, 0, b.Length);
            // Stiffening beads round the casing.
            foreach (double z in new[] { b.Length * 0.33, b.Length * 0.66 })
                kit.Frame(b.Hw + 2, b.Hh + 2, b.Hw, b.Hh, z - 4, z + 4);
        }
        using (kit.Paint(MepDetailKit.Grey))
            if (b.Inlet.Rectangular) kit.BoxAt(0, 0, b.Inlet.Width / 2 + 15, b.Inlet.Height / 2 + 15, -8, 0);
            else kit.Cylinder(b.Inlet.Diameter / 2 + 15, -8, 0);
        Spigots(kit, b.Spigots, false);
    }

    // Round spigots, each a short pipe from its position along its direction with a bead.
    private static void Spigots(MepDetailKit kit, IReadOnlyList<MepDetail.Spigot> spigots, bool heating)
    {
        using (kit.Paint(heating ? MepDetailKit.Copper : MepDetailKit.Galvanised))
            foreach (var s in spigots)
                using (kit.Along(s.At, s.Direction))
                {
                    kit.Cylinder(s.Radius, 0, s.Length, false);
                    kit.Torus(s.Radius, Math.Max(s.Radius * 0.06, 1));
                }
    }
}
