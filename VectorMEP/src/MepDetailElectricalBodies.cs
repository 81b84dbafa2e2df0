/*
 * Builds the 3D body of an electrical fitting from a MepDetail.ElectricalSize by drawing
 * primitives through a shared MepDetailKit. Build optionally adds a stand below the body, then
 * lifts the kit by the stand height e.S and calls one style helper. Each helper draws from z = 0
 * up to the depth e.D, using e.A and e.B as the width and length centred on the origin. Colour and
 * placement are applied through nested using scopes from Paint, Move, RotateX/RotateZ and At, so a
 * primitive only takes the scopes that enclose it. The kit's Round value is shared state that
 * several helpers change between calls.
 */
using MitaNia.Core;

namespace VectorMEP;

internal static class MepDetailElectricalBodies
{
    /// <summary>
    /// Entry point. The stand is drawn before the Move to e.S, and the body is drawn inside that
    /// Move, so a stand height of 0 puts the body straight at the origin.
    /// </summary>
    public static void Build(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // A stand is only drawn when S exceeds 1, so an S of 0 or 1 draws the body with no posts.
        if (e.S > 1)
        {
            // Linear fittings get two posts at ±0.35A, for example ±70 when A = 200, so a long
            // fitting is held at both ends. Every other style gets a single post at x = 0.
            using (kit.Paint("#7E858B"))
                foreach (double x in e.Style == MepDetail.ElectricalStyle.Linear ? new[] { -e.A * .35, e.A * .35 } : [0.0])
                    using (kit.Move(x, 0, 0))
                    {
                        // Round is lowered to 8 only for the thin rod and its base disc, then set
                        // back to 32 so later round parts use the usual value.
                        kit.Round = 8;
                        kit.Cylinder(1.5, 0, e.S);
                        kit.Cylinder(25, -3, 0);
                        kit.Round = 32;
                    }
        }

        // Every case below runs inside this offset, so each helper can treat z = 0 as the top of
        // the stand.
        using (kit.Move(0, 0, e.S))
            switch (e.Style)
            {
                case MepDetail.ElectricalStyle.BoardWall: BoardWall(kit, e); break;
                case MepDetail.ElectricalStyle.BoardFloor: BoardFloor(kit, e); break;
                case MepDetail.ElectricalStyle.Panel: Panel(kit, e); break;
                case MepDetail.ElectricalStyle.Downlight: Downlight(kit, e); break;
                case MepDetail.ElectricalStyle.HighBay: HighBay(kit, e); break;
                case MepDetail.ElectricalStyle.Linear: Linear(kit, e); break;
                case MepDetail.ElectricalStyle.Emergency: Emergency(kit, e); break;
                // Sockets and switches share Plate as the faceplate and add inserts at the plate
                // face e.D. A double socket places its two inserts at ±A/4, for example ±20 when A
                // = 80.
                case MepDetail.ElectricalStyle.Socket: Plate(kit, e); SocketInsert(kit, 0, e.D); break;
                case MepDetail.ElectricalStyle.DoubleSocket: Plate(kit, e); SocketInsert(kit, -e.A / 4, e.D); SocketInsert(kit, e.A / 4, e.D); break;
                case MepDetail.ElectricalStyle.IndustrialSocket: Industrial(kit, e); break;
                case MepDetail.ElectricalStyle.Switch: Plate(kit, e); Rocker(kit, e, 1); break;
                case MepDetail.ElectricalStyle.Switch2: Plate(kit, e); Rocker(kit, e, 2); break;
                // The dimmer knob is a revolved profile that starts 2 below the plate face and
                // rises to 13 above it. The sharp flags mark the rim corners and leave the two
                // points on the axis smooth.
                case MepDetail.ElectricalStyle.Dimmer: Plate(kit, e); using (kit.Paint("#EEEEEA")) kit.Revolve([(0, e.D - 2), (17, e.D - 2), (17, e.D + 10), (14, e.D + 13), (0, e.D + 13)], sharp: [false, true, true, true, false]); break;
                case MepDetail.ElectricalStyle.Heater: Heater(kit, e); break;
                case MepDetail.ElectricalStyle.WaterHeater: WaterHeater(kit, e); break;
                case MepDetail.ElectricalStyle.Motor: Motor(kit, e); break;
                case MepDetail.ElectricalStyle.Smoke: Detector(kit, e, presence: false); break;
                case MepDetail.ElectricalStyle.Presence: Detector(kit, e, presence: true); break;
                case MepDetail.ElectricalStyle.Camera: Camera(kit, e); break;
                case MepDetail.ElectricalStyle.DataOutlet: Plate(kit, e); DataPorts(kit, e); break;
                case MepDetail.ElectricalStyle.TvOutlet: Plate(kit, e); TvPorts(kit, e); break;
                case MepDetail.ElectricalStyle.Rack: Rack(kit, e); break;
                case MepDetail.ElectricalStyle.ControlPanel: ControlPanel(kit, e); break;
                case MepDetail.ElectricalStyle.AccessPoint: AccessPoint(kit, e); break;
                // Any style without a case of its own falls back to a plain casing box.
                default: Consumer(kit, e); break;
            }
    }

    /// <summary>
    /// Shorthand for a rectangular loft section with half-width hw and half-height hh at height z.
    /// Sections are sharp unless the caller passes false.
    /// </summary>
    private static MepDetailKit.Section R(double hw, double hh, double z, double corner, bool sharp = true)
        => MepDetailKit.Section.Box(hw, hh, z, sharp, corner);

    /// <summary>
    /// Draws a bevelled box of height d. The first two sections hold the full footprint up to d -
    /// 4, and the top section is inset by 2 on every side. For example, a = 100 and d = 50 gives
    /// straight sides to z = 46 and a 96-wide top at z = 50.
    /// </summary>
    private static void Casing(MepDetailKit kit, double a, double b, double d, string color, double corner = 6)
    {
        using var _ = kit.Paint(color);
        kit.Loft(
        [
            R(a / 2, b / 2, 0, corner),
            R(a / 2, b / 2, d - 4, corner),
            R(a / 2 - 2, b / 2 - 2, d, corner),
        ]);
    }

    // ---------- table assemblies ----------

    private static void BoardWall(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        // The casing stops 6 below D, and the frame and door strip fill the last 6 to reach the
        // front face at D.
        Casing(kit, A, B, D - 6, "#C9CED2", 8);
        using (kit.Paint("#C9CED2")) kit.Frame(A / 2 - 6, B / 2 - 6, A / 2 - 40, B / 2 - 50, D - 6, D, 6);
        using (kit.Paint("#C9CED2")) kit.Box(-A / 2 + 40, -B / 2 + 6, D - 6, A / 2 - 40, -B / 2 + 50, D);
        using (kit.Paint("#5E7C8C")) kit.Box(-A / 2 + 40, -B / 2 + 50, D - 3, A / 2 - 40, B / 2 - 50, D - 2);

        // The number of breaker rows comes from the height left after 60 margins top and bottom,
        // at roughly 150 per row, and is never less than 1. For example, B = 600 gives (480 / 150)
        // = 3.2, so n = 3 and row = 160; B = 200 gives 0, which is raised to 1.
        int n = Math.Max(1, (int)((B - 120) / 150));
        double row = (B - 120) / n, gap = 18;
        for (int i = 0; i < n; i++)
        {
            // Rows are centred in their bands: with B = 600 and row = 160, row 0 sits at y = -300
            // + 60 + 80 = -160.
            double y = -B / 2 + 60 + row * (i + 0.5);
            using (kit.Paint("#A7AFB4")) kit.Box(-A / 2 + 45, y - 17, D - 30, A / 2 - 45, y + 17, D - 27);
            // Breakers are 18 wide with 0.5 of clearance on each side. A = 500 gives (390 / 18) =
            // 21 breakers per row, starting 55 in from the left edge.
            int per = (int)((A - 110) / gap);
            for (int j = 0; j < per; j++)
            {
                double x = -A / 2 + 55 + gap * (j + .5);
                using (kit.Paint("#EEEEEA")) kit.Box(x - gap / 2 + .5, y - 40, D - 27, x + gap / 2 - .5, y + 40, D - 12);
                // Every sixth breaker (j = 0, 6, 12, ...) gets the second colour, so a row of 21
                // has four of them.
                using (kit.Paint(j % 6 == 0 ? "#B8322A" : "#34383C")) kit.Box(x - 3, y - 4, D - 12, x + 3, y + 8, D - 8);
            }
        }
        // Two hinge pins sit 60 in from the top and bottom edges. Each is a 50-long cylinder laid
        // along y by AlongY, starting 25 below its hinge y so it is centred on it.
        using (kit.Paint("#7E858B"))
            foreach (double y in new[] { -B / 2 + 60, B / 2 - 60 })
                using (AlongY(kit, -A / 2 + 2, y - 25, D - 3)) kit.Cylinder(4, 0, 50);
        // The handle is a short cylinder with a crossbar, placed 22 in from the right edge on the
        // front face.
        using (kit.Paint("#1C1D1F")) using (kit.Move(A / 2 - 22, 0, D)) { kit.Cylinder(8, 0, 6); kit.Box(-2, -10, 6, 2, 10, 9); }
        using (kit.Paint("#EEEEEA")) kit.Box(-60, -B / 2 + 18, D, 60, -B / 2 + 40, D + 1);
    }

    private static void BoardFloor(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // The lower 100 (dock) is a recessed plinth, inset by 10 on each side, and the cabinet
        // body sits on it from dock up to D.
        double A = e.A, B = e.B, D = e.D, dock = 100;
        double y0 = -B / 2;
        using (kit.Paint("#34383C")) kit.Box(-A / 2 + 10, -B / 2 + 10, 0, A / 2 - 10, B / 2 - 10, dock);
        using (kit.Paint("#C9CED2")) kit.Box(-A / 2, -B / 2 + 4, dock, A / 2, B / 2, D);
        // Boards wider than 900 are split into two doors. For example, A = 1000 gives panel = 495,
        // doors from -495 to -4 and from 0 to 491, with a 4 gap.
        int panels = A > 900 ? 2 : 1;
        double panel = (A - 10) / panels;
        for (int i = 0; i < panels; i++)
        {
            double x0 = -A / 2 + 5 + panel * i, x1 = x0 + panel - 4;
            using (kit.Paint("#C9CED2")) kit.Box(x0, y0, dock + 8, x1, y0 + 4, D - 8);
            // The last door has its handle 40 in from its right edge and the others 40 in from
            // their left edge, so on two doors the handles sit at the outer edges.
            double sx = i == panels - 1 ? x1 - 40 : x0 + 40;
            using (kit.Paint("#1C1D1F"))
            {
                // Handles are centred at half the board height and stand out in front of y0, the
                // front face.
                kit.Box(sx - 12, y0 - 8, D * .5 - 70, sx + 12, y0, D * .5 + 70);
                kit.Box(sx - 6, y0 - 22, D * .5 - 10, sx + 6, y0 - 8, D * .5 + 60);
            }
            using (kit.Paint("#7E858B"))
                for (double y = dock + 60; y < dock + 260; y += 22) kit.Box(x0 + 60, y0 - 1.5, y, x1 - 60, y0, y + 10);
            using (kit.Paint("#7E858B"))
                for (double y = D - 240; y < D - 50; y += 22) kit.Box(x0 + 60, y0 - 1.5, y, x1 - 60, y0, y + 10);
        }
        using (kit.Paint("#EEEEEA")) kit.Box(-90, y0 - 1, D - 80, 90, y0, D - 40);
    }

    private static void Rack(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // bz is the front face y = -B/2. The door and perforations are placed relative to it.
        double A = e.A, B = e.B, D = e.D, bz = -B / 2;
        using (kit.Paint("#1C1D1F"))
        {
            kit.Box(-A / 2, -B / 2 + 4, 80, A / 2, B / 2, D);
            kit.Box(-A / 2 + 20, -B / 2 + 20, 0, A / 2 - 20, B / 2 - 20, 80);
            // Four feet sit 50 in from each corner, one per sign pair, hanging 15 below the
            // plinth.
            foreach (var (sx, sy) in new[] { (1, 1), (-1, 1), (-1, -1), (1, -1) })
                using (kit.Move(sx * (A / 2 - 50), sy * (B / 2 - 50), 0))
                    kit.Cylinder(20, -15, 0);
        }
        using (kit.Paint("#34383C")) kit.Box(-A / 2 + 10, bz, 100, A / 2 - 10, bz + 4, D - 20);
        // Perforations are laid out in a grid, 40 apart across the width and 60 apart up the
        // height, starting 60 in from the sides and at z = 160.
        using (kit.Paint("#1C1D1F"))
            for (double x = -A / 2 + 60; x < A / 2 - 60; x += 40)
                for (double z = 160; z < D - 80; z += 60) kit.Box(x - 12, bz - .8, z, x + 12, bz, z + 40);
        using (kit.Paint("#7E858B")) kit.Box(A / 2 - 50, bz - 20, D * .5 - 90, A / 2 - 36, bz, D * .5 + 90);
        using (kit.Paint("#7E858B"))
            foreach (double x in new[] { -A / 4, A / 4 })
                using (kit.Move(x, 0, D)) kit.Tube(70, 60, 0, 3);
    }

    private static void ControlPanel(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        // The cabinet uses the full depth D, with a panel plate from D - 1 to D + 1 and the
        // display and controls standing proud of it.
        Casing(kit, A, B, D, "#B8322A", 10);
        using (kit.Paint("#EEEEEA")) kit.Box(-A / 2 + 20, -B / 2 + 20, D - 1, A / 2 - 20, B / 2 - 20, D + 1);
        using (kit.Paint("#1C1D1F")) kit.Box(-A * .3, B * .1, D + 1, A * .3, B * .35, D + 3);
        using (kit.Paint("#3F8A4C")) kit.Box(-A * .28, B * .12, D + 3, A * .28, B * .33, D + 3.5);
        // Eight indicator lamps run from -0.3A to +0.3A in seven equal steps. Indices 0–1, 2–3 and
        // 4–7 take the three colours in turn.
        for (int i = 0; i < 8; i++)
            using (kit.Paint(i < 2 ? "#B8322A" : i < 4 ? "#B48E3C" : "#3F8A4C"))
                using (kit.Move(-A * .3 + i * A * .6 / 7, -B * .02, D + 1)) kit.Cylinder(4, 0, 3);
        // The keypad is 3 rows by 4 keys. Keys are spaced 0.4A / 3 apart starting at -0.2A, and
        // each row is 28 lower than the one above.
        using (kit.Paint("#7E858B"))
            for (int r = 0; r < 3; r++)
                for (int k = 0; k < 4; k++) kit.BoxAt(-A * .2 + k * A * .4 / 3, -B * .15 - r * 28, 10, 9, D + 1, D + 5);
        using (kit.Paint("#1C1D1F")) using (kit.Move(A * .3, -B * .3, D + 1)) kit.Cylinder(9, 0, 8);
    }

    // ---------- lighting ----------

    private static void Panel(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        using (kit.Paint("#EEEEEA"))
        {
            // The body is inset by 8 and stops 4 short of D, where the frame ring and the diffuser
            // plate form the front.
            kit.Box(-A / 2 + 8, -B / 2 + 8, 0, A / 2 - 8, B / 2 - 8, D - 4);
            kit.Frame(A / 2, B / 2, A / 2 - 12, B / 2 - 12, D - 6, D, 2);
        }
        using (kit.Paint("#C9CED2")) kit.Box(-A / 2 + 12, -B / 2 + 12, D - 5, A / 2 - 12, B / 2 - 12, D - 1.5);
        // The box from z = -25 to 0 hangs behind the panel.
        using (kit.Paint("#7E858B")) kit.Box(-A * .2, -B * .08, -25, A * .2, B * .08, 0);
    }

    private static void Downlight(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // Round is set to 48 and left at that value, so any later caller that wants another count
        // must set it.
        double r = e.A / 2, D = e.D;
        kit.Round = 48;
        using (kit.Paint("#EEEEEA"))
        {
            // The revolved ring forms the trim between 0.78r and r at the face, and the frustum
            // behind it is the can.
            kit.Revolve([
                (r * .78, D - 4), (r, D - 3), (r, D), (r * .78, D),
            ], true);
            kit.Frustum(r * .72, r * .6, 0, D - 4, true);
        }
        using (kit.Paint("#C9CED2"))
            kit.Revolve([(r * .76, D - 1), (r * .5, D - 18), (0, D - 20)], sharp: [true, false, false]);
        using (kit.Paint("#EEEEEA")) kit.Cylinder(r * .5, D - 21, D - 19);
        using (kit.Paint("#7E858B")) kit.Box(r * .75, -20, 0, r * .75 + 70, 20, 30);
        // With a = -1 and a = 1 the rotation is 0° and 180°, so the two spring clips sit on
        // opposite sides of the can.
        using (kit.Paint("#A7AFB4"))
            foreach (double a in new[] { -1.0, 1.0 })
                using (kit.RotateZ(90 + a * 90))
                    kit.Box(r * .72, -6, D * .2, r * .95, 6, D * .25);
    }

    private static void HighBay(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double r = e.A / 2, D = e.D;
        kit.Round = 48;
        using (kit.Paint("#34383C"))
        {
            kit.Cylinder(r * .42, D * .05, D * .45);
            // There are 24 cooling fins at 15° steps, a full 360° around the driver body.
            for (int i = 0; i < 24; i++)
                using (kit.RotateZ(15 * i)) kit.Box(r * .4, -1.5, D * .08, r * .62, 1.5, D * .45);
            using (kit.Move(0, 0, 0)) kit.Torus(r * .12, 6, 8);
        }
        using (kit.Paint("#C9CED2"))
            kit.Revolve([(r * .42, D * .45), (r * .6, D * .6), (r, D - 4), (r, D)],
                sharp: [true, false, true, true]);
        using (kit.Paint("#EEEEEA")) kit.Cylinder(r * .4, D * .45, D * .47);
    }

    private static void Linear(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        // The housing is inset 6 at each end, where the two end caps span the full length A and
        // stand out 1 on each side.
        using (kit.Paint("#C9CED2")) kit.Box(-A / 2 + 6, -B / 2, 0, A / 2 - 6, B / 2, D - 6);
        using (kit.Paint("#7E858B"))
        {
            kit.Box(-A / 2, -B / 2 - 1, 0, -A / 2 + 6, B / 2 + 1, D);
            kit.Box(A / 2 - 6, -B / 2 - 1, 0, A / 2, B / 2 + 1, D);
        }
        using (kit.Paint("#EEEEEA"))
        {
            kit.Box(-A / 2 + 6, -B / 2, D - 6, A / 2 - 6, -B / 2 + 2, D);
            kit.Box(-A / 2 + 6, B / 2 - 2, D - 6, A / 2 - 6, B / 2, D);
            // Cross baffles are spaced 40 apart from -A/2 + 30 while x < A/2 - 20. A = 200 gives
            // baffles at -70, -30, 10, 50.
            for (double x = -A / 2 + 30; x < A / 2 - 20; x += 40) kit.Box(x - 1, -B / 2 + 2, D - 10, x + 1, B / 2 - 2, D);
        }
        using (kit.Paint("#C9CED2")) kit.Box(-A / 2 + 6, -B / 2 + 2, D - 14, A / 2 - 6, B / 2 - 2, D - 12);
    }

    private static void Emergency(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        // The base height is capped at 40. D = 100 gives 25 and D = 200 gives 40, so deep signs
        // keep a fixed base with a blade rising to D.
        double glowTop = Math.Min(40, D * .25);
        using (kit.Paint("#EEEEEA")) { kit.Box(-A / 2, -B / 2, 0, A / 2, B / 2, glowTop); kit.Box(-A / 2 + 10, -4, glowTop, A / 2 - 10, 4, D); }
        using (kit.Paint("#3F8A4C"))
            foreach (double y in new[] { -4.5, 4.0 }) kit.Box(-A / 2 + 20, y, glowTop + 15, A / 2 - 20, y + .5, D - 12);
        using (kit.Paint("#EEEEEA"))
            foreach (double y in new[] { -5.0, 4.5 })
                kit.Box(-A * .08, y, glowTop + 30, A *.02, y + .5, D - 30);
    }

    // ---------- receptacles ----------

    private static void Plate(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // The plate narrows by 3 at the back and front sections, giving a chamfer of 2 at z = 0
        // and 4 at the face z = D.
        using (kit.Paint("#EEEEEA"))
            kit.Loft(
            [
                R(e.A / 2 - 3, e.B / 2 - 3, 0, 8),
                R(e.A / 2, e.B / 2, 2, 9),
                R(e.A / 2, e.B / 2, e.D - 4, 9),
                R(e.A / 2 - 3, e.B / 2 - 3, e.D, 7),
            ]);
    }

    /// <summary>
    /// x is the insert's centre along the plate and face is the plate's front z. Every part of the
    /// insert is positioned relative to face.
    /// </summary>
    private static void SocketInsert(MepDetailKit kit, double x, double face)
    {
        // Round is set here and not taken from the caller, because inserts follow plates whose
        // helpers may have left a different value.
        kit.Round = 32;
        using (kit.Move(x, 0, 0))
        {
            using (kit.Paint("#C9CED2"))
                kit.Revolve([
                    (0, face - 12), (19, face - 12), (19, face - 1),
                    (22, face + 1), (24, face + 1), (24, face - 1),
                ], sharp: [false, true, true, false, true, true]);
            // Despite the loop variable's name, these two offsets are applied to x, placing the
            // pin holes 9.5 either side of the insert centre.
            using (kit.Paint("#1C1D1F"))
                foreach (double y in new[] { -9.5, 9.5 })
                    using (kit.Move(y, 0, 0)) { kit.Round = 10; kit.Cylinder(2.6, face - 12, face - 11); kit.Round = 32; }
            using (kit.Paint("#A7AFB4"))
                foreach (double y in new[] { -17.0, 17.0 })
                    kit.Box(-4, y - 1, face - 12, 4, y + 1, face - 4);
        }
    }

    private static void Rocker(MepDetailKit kit, MepDetail.ElectricalSize e, int gangs)
    {
        // The rocker area is 0.62A wide, split evenly between gangs. For example, A = 80 with 2
        // gangs gives w = 24.8 and rockers centred at x = ±12.4.
        double w = e.A * .62 / gangs;
        for (int i = 0; i < gangs; i++)
        {
            double x = -e.A * .31 + w * (i + .5);
            using (kit.Paint("#EEEEEA"))
                using (kit.Move(x, 0, e.D - 1))
                    using (kit.RotateX(4))
                        kit.Loft([R(w / 2 - 1, e.B * .31, 0, 3), R(w / 2 - 1, e.B * .31, 7, 3)], false, false);
        }
        using (kit.Paint("#7E858B"))
            kit.Box(-e.A * .33, -e.B * .33, e.D - 2, e.A * .33, e.B * .33, e.D - 1);
    }

    private static void Industrial(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        Casing(kit, A, B, D * .5, "#C9CED2", 8);
        // The socket size scales with the smaller footprint side. A = 100 and B = 120 give face =
        // 32.
        double face = Math.Min(A, B) * .32;
        kit.Round = 32;
        using (kit.Move(0, -B * .08, 0))
        {
            using (kit.Paint("#B8322A"))
                kit.Revolve([
                    (0, D * .5), (face, D * .5), (face, D - 12), (face * .9, D - 10), (0, D - 10),
                ], sharp: [false, true, true, true, false]);
            using (kit.Paint("#1C1D1F"))
            {
                // Five contacts are spaced 72° apart, a full turn, on a circle of radius
                // 0.55·face.
                for (int i = 0; i < 5; i++)
                    using (kit.RotateZ(72 * i))
                        using (kit.Move(face * .55, 0, 0)) { kit.Round = 8; kit.Cylinder(3, D - 11, D - 9.5); kit.Round = 32; }
            }
            // The flip lid is hinged at the top edge of the face (y = face) and tilted back 25°.
            using (kit.Paint("#B8322A"))
                using (kit.Move(0, face, D - 10))
                    using (kit.RotateX(-25))
                        kit.Loft([
                            R(face, face * .95, 0, face * .5),
                            R(face, face * .95, 4, face * .5),
                        ]);
        }
    }

    // ---------- data / media ----------

    private static void DataPorts(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // Two ports sit at ±0.18A, each tilted 15° about x. Each port's parts are drawn in its own
        // tilted space starting just below the plate face.
        foreach (double x in new[] { -e.A * .18, e.A * .18 })
            using (kit.Move(x, 0, e.D - 2))
                using (kit.RotateX(-15))
                {
                    using (kit.Paint("#C9CED2")) kit.Box(-11, -12, -8, 11, 12, 2);
                    using (kit.Paint("#1C1D1F")) kit.Box(-7, -6, 2, 7, 6, 2.5);
                    using (kit.Paint("#7E858B")) kit.Box(-8, 7, 2, 8, 10, 3);
                }
    }

    private static void TvPorts(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        // Round is dropped to 16 for the three connectors and restored to 32 after the loop.
        kit.Round = 16;
        // The two upper connectors sit at ±0.18A, 0.12B up, and the third is centred 0.18B down.
        foreach (var (x, y) in new[] { (-e.A * .18, e.B * .12), (e.A * .18, e.B * .12), (0.0, -e.B * .18) })
            using (kit.Move(x, y, e.D - 1))
            {
                using (kit.Paint("#A7AFB4"))
                {
                    kit.Hexagon(11, 0, 4);
                    kit.Cylinder(4.5, 4, 12);
                }
                using (kit.Paint("#1C1D1F"))
                    kit.Cylinder(1, 12, 12.5);
            }
        kit.Round = 32;
    }

    // ---------- appliances ----------

    private static void Heater(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        using (kit.Paint("#EEEEEA"))
        {
            // The body starts 10 above the floor, where the two feet fill the gap at ±0.35A.
            kit.Loft([
                R(A / 2, B / 2, 10, 15),
                R(A / 2, B / 2, D, 15),
            ]);
            // Fins are 6 wide on a 12 pitch, kept 30 from each end. A = 600 gives 45 fins from x =
            // -270 to 258.
            for (double x = -A / 2 + 30; x < A / 2 - 30; x += 12)
                kit.Box(x, B / 2 - 1, 20, x + 6, B / 2 + 1, D - 10);
        }
        using (kit.Paint("#7E858B"))
            foreach (double x in new[] { -A * .35, A * .35 })
                kit.Box(x - 15, -B * .3, 0, x + 15, B * .3, 10);
        using (kit.Paint("#C9CED2")) using (kit.Move(A / 2 - 40, -B / 2 + 60, D)) kit.Cylinder(14, 0, 10);
    }

    private static void WaterHeater(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        // The tank radius is half the smaller of width and height, so the cylinder fits inside
        // both.
        double r = Math.Min(A, D) / 2;
        // This frame, built the same way as AlongY, turns the revolve axis so that the profile's
        // height range, 0 to B, spans the tank along y from -B/2. The tank's centre is raised to z
        // = r.
        using (kit.At(CadMatrix3D.FromFrame(new CadPoint(0, -B / 2, r), CadVector.UnitZ, CadVector.UnitX, CadVector.UnitY)))
        {
            kit.Round = 48;
            using (kit.Paint("#EEEEEA"))
                kit.Revolve([
                    (0, 0), (r * .7, 10), (r, 60), (r, B - 60), (r * .7, B - 10), (0, B),
                ], sharp: [false, false, true, true, false, false]);
            using (kit.Paint("#B8322A"))
                using (kit.Move(r * .35, 0, 0)) kit.Pipe([new CadPoint(0, 0, 0), new CadPoint(0, 0, -120)], 10, true);
            using (kit.Paint("#2F64A8"))
                using (kit.Move(-r * .35, 0, 0)) kit.Pipe([new CadPoint(0, 0, 0), new CadPoint(0, 0, -120)], 10, true);
        }
        // The thermostat dial sits on the top of the tank at z = 2r.
        using (kit.Paint("#1C1D1F")) using (kit.Move(0, -B * .2, 2 * r)) kit.Cylinder(25, 0, 8);
        using (kit.Paint("#7E858B")) kit.Box(-A / 2, B / 2 - 80, 0, A / 2, B / 2 - 40, 15);
    }

    private static void Motor(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double A = e.A, B = e.B, D = e.D;
        Casing(kit, A, B, D * .6, "#7E858B", 6);
        // The plate is drawn on top of the casing at 0.6D. The terminal block above it reaches
        // 0.6D + 2 + (0.4D - 2) = D, the full depth.
        using (kit.Paint("#B48E3C")) kit.Box(-A * .3, -B * .3, D * .6, A * .3, B * .3, D * .6 + 2);
        using (kit.Paint("#B8322A"))
            using (kit.Move(0, 0, D * .6 + 2))
            {
                kit.Cylinder(Math.Min(A, B) * .18, 0, 12);
                // Both red parts scale with the smaller footprint side, so a long, narrow motor
                // keeps them inside its width.
                kit.Box(-Math.Min(A, B) * .32, -10, 12, Math.Min(A, B) * .32, 10, D * .4 - 2);
            }
        using (kit.Paint("#1C1D1F"))
            foreach (double x in new[] { -A * .25, A * .25 })
                using (AlongY(kit, x, -B / 2 - 25, D * .3)) kit.Hexagon(24, 0, 25);
    }

    private static void Consumer(MepDetailKit kit, MepDetail.ElectricalSize e)
        => Casing(kit, e.A, e.B, e.D, "#C9CED2", 8);

    private static void Detector(MepDetailKit kit, MepDetail.ElectricalSize e, bool presence)
    {
        // The detectors are round, so only A sets their radius and B is not used.
        double r = e.A / 2, D = e.D;
        kit.Round = 48;
        using (kit.Paint("#EEEEEA"))
            kit.Revolve([
                (0, 0), (r, 0), (r, D * .25), (r * .92, D * .3), (0, D * .3),
            ], sharp: [false, true, true, true, false]);
        // The presence sensor draws a short cylinder and a sensing sphere. The smoke detector
        // instead draws a domed cover with 12 vent slots at 30° steps and an indicator.
        if (presence)
        {
            using (kit.Paint("#EEEEEA")) kit.Cylinder(r * .8, D * .3, D * .6);
            using (kit.Paint("#C9CED2")) kit.Sphere(r * .45, D * .6, 10);
        }
        else
        {
            using (kit.Paint("#EEEEEA"))
                kit.Revolve([
                    (r * .85, D * .3), (r * .82, D * .55), (r * .6, D * .85), (r * .25, D), (0, D),
                ], sharp: [true, false, false, false, false]);
            using (kit.Paint("#34383C"))
                for (int i = 0; i < 12; i++)
                    using (kit.RotateZ(30 * i)) kit.Box(r * .8, -4, D * .34, r * .84, 4, D * .52);
            using (kit.Paint("#B8322A"))
                using (kit.Move(r * .45, 0, 0)) kit.Sphere(2.5, D * .8, 6);
        }
    }

    private static void Camera(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double r = e.A / 2, D = e.D;
        kit.Round = 48;
        using (kit.Paint("#EEEEEA"))
            kit.Revolve([
                (0, 0), (r, 0), (r, D * .3), (r * .9, D * .35), (0, D * .35),
            ], sharp: [false, true, true, true, false]);
        using (kit.Paint("#5E7C8C"))
            kit.Revolve(Enumerable.Range(0, 9).Select(k =>
            {
                double a = Math.PI / 2 * k / 8;
                return (r * .85 * Math.Cos(a), D * .35 + D * .65 * Math.Sin(a));
            }).ToList(), sharp: Enumerable.Range(0, 9).Select(k => k == 0).ToList());
        // The lens is raised to 0.55D and tilted 35° about x so it points out of the dome.
        using (kit.Paint("#1C1D1F")) using (kit.Move(0, 0, D * .55)) using (kit.RotateX(35))
            kit.Cylinder(r * .22, 0, r * .35);
    }

    private static void AccessPoint(MepDetailKit kit, MepDetail.ElectricalSize e)
    {
        double r = e.A / 2, r2 = e.B / 2, D = e.D;
        // Corner radii follow the smaller half-size. For example, r = 100 and r2 = 80 give neck =
        // 28, so the top section uses a corner of 28 and the mount uses 14.
        double neck = Math.Min(r, r2) * .35;
        using (kit.Paint("#C9CED2"))
            kit.Loft([
                R(r * .55, r2 * .55, 0, neck * .5),
                R(r * .55, r2 * .55, D * .12, neck * .5),
            ], capStart: false, capEnd: false);
        using (kit.Paint("#EEEEEA"))
            kit.Loft([
                R(r * .92, r2 * .92, D * .12, neck * .9, false),
                R(r, r2, D * .3, neck, false),
                R(r, r2, D * .75, neck, false),
                R(r * .9, r2 * .9, D, neck * .85, false),
            ]);
        kit.Round = 16;
        // The status LED is at least 2 in radius even for small units, and sits 0.6·r2 toward -y
        // on the front face.
        using (kit.Paint("#34383C")) using (kit.Move(0, -r2 * .6, 0)) kit.Cylinder(Math.Max(2, r * .03), D - .5, D + .8);
    }

    /// <summary>
    /// Places x, y0, z as the local origin and uses the same axis construction as the water heater
    /// tank. Callers draw from local z = 0 to a length, and the result runs along y from y0.
    /// </summary>
    private static IDisposable AlongY(MepDetailKit kit, double x, double y0, double z)
        => kit.At(CadMatrix3D.FromFrame(new CadPoint(x, y0, z), CadVector.UnitZ, CadVector.UnitX, CadVector.UnitY));
}
