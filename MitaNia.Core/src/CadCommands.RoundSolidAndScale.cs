/*
 * Runs two interactive commands: building a cylinder, cone or pyramid from a prompted base centre,
 * radius and height, and scaling selected objects about a base point. Each step awaits a prompt on
 * the command context, and any reply that is neither Ok nor a handled keyword ends the command
 * with nothing changed. RoundSolid draws live previews through RoundPreview while prompting, then
 * passes both a mesh and a parametric primitive to AddSolid. Scale loops so that the Copy keyword
 * or a rejected factor asks again, and it finishes once ApplyTransform returns a non-null result.
 */
using System.Numerics;
using System.Text.Json;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Only "PYRAMID" and "CYLINDER" are compared against kind, so any other value takes the cone
    /// path with a top radius of 0 unless the Top keyword is used.
    /// </summary>
    private static async Task RoundSolid(CadCommandContext c, string kind)
    {
        var pyramid = kind == "PYRAMID";
        // Pyramids start at 4 sides, while the other kinds take their side count from SolidSides.
        var sides = pyramid ? 4 : SolidSides(c);
        if (pyramid)
        {
            c.Message($"{sides} sides Circumscribed");
        }

        var baseResult = await c.GetPoint("Specify center point of base or", null, pyramid ? "Sides" : "3P 2P Ttr Elliptical");
        if (baseResult.IsKeyword("Sides"))
        {
            // The side count is limited to 3 through 32, and the base point is then asked for
            // again without keywords.
            var count = await c.GetInteger("Enter number of sides", 4, "", 3, 32);
            if (!count.Ok)
            {
                return;
            }

            sides = count.Integer;
            baseResult = await c.GetPoint("Specify center point of base");
        }

        if (!baseResult.Ok)
        {
            return;
        }

        var basePoint = baseResult.Point;
        // The preview uses the cursor's distance from the base as the radius and draws with zero
        // height.
        var radiusResult = await c.GetDistance("Specify base radius or [Diameter]", basePoint, null, "Diameter", false, false, false,
            point => RoundPreview(basePoint, CadVector.UnitZ, Geometry.Distance(basePoint, point), 0, 0, sides, pyramid), null);

        double r;
        if (radiusResult.IsKeyword("Diameter"))
        {
            // The cursor distance is halved here, so a cursor 10 units away previews a radius of
            // 5.
            var diameter = await c.GetDistance("Specify diameter", basePoint, null, "", false, false, false,
                point => RoundPreview(basePoint, CadVector.UnitZ, Geometry.Distance(basePoint, point) / 2, 0, 0, sides, pyramid), null);
            if (!diameter.Ok)
            {
                return;
            }

            r = diameter.Number / 2;
        }
        else if (radiusResult.Ok)
        {
            r = radiusResult.Number;
        }
        else
        {
            return;
        }

        // A cylinder's top radius equals its base radius, which is why Top is offered only for the
        // other kinds.
        var top = kind == "CYLINDER" ? r : 0;
        var heightResult = await c.GetDistance("Specify height or", basePoint, null, kind == "CYLINDER" ? "2Point Axis" : "2Point Axis Top", false, true, false,
            point => RoundPreview(basePoint, CadVector.UnitZ, r, top, Geometry.Distance(basePoint, point), sides, pyramid), CadVector.UnitZ);

        var axis = CadVector.UnitZ;
        if (heightResult.IsKeyword("Top"))
        {
            var topResult = await c.GetDistance("Specify top radius", basePoint, null, "", true, false, false, null, null);
            if (!topResult.Ok)
            {
                return;
            }

            top = topResult.Number;
            // Once the top radius is given, the height prompt has no keywords, so Axis and 2Point
            // are no longer reachable.
            heightResult = await c.GetDistance("Specify height", basePoint, null, "", false, true, false, null, null);
        }

        double height;
        if (heightResult.IsKeyword("Axis"))
        {
            var end = await c.GetPoint("Specify axis endpoint", basePoint);
            if (!end.Ok)
            {
                return;
            }

            // Axis sets both direction and height: a base at (0,0,0) and an endpoint at (0,3,4)
            // give height 5 along (0,0.6,0.8).
            axis = end.Point - basePoint;
            height = axis.Length3D;
            axis = CadVector.Normalize(axis);
        }
        else if (heightResult.IsKeyword("2Point"))
        {
            var first = await c.GetPoint("Specify first point");
            if (!first.Ok)
            {
                return;
            }

            var second = await c.GetPoint("Specify second point", first.Point);
            if (!second.Ok)
            {
                return;
            }

            // 2Point supplies only a length, so the axis stays along +Z.
            height = (second.Point - first.Point).Length3D;
        }
        else if (heightResult.Ok)
        {
            height = heightResult.Number;
        }
        else
        {
            return;
        }

        // A near-zero height ends the command instead of asking again.
        if (Math.Abs(height) < 1e-12)
        {
            c.Message("Value must be nonzero.");
            return;
        }

        // A negative height flips the axis and keeps the height positive, so the solid grows the
        // other way from the base.
        if (height < 0)
        {
            axis *= -1d;
            height = -height;
        }

        CadPoint xAxis, yAxis;
        // For the default Z axis the world X and Y axes are used, and any other axis gets a
        // perpendicular pair from ArbitraryAxes.
        if (axis == CadVector.UnitZ)
        {
            xAxis = CadVector.UnitX;
            yAxis = CadVector.UnitY;
        }
        else
        {
            (xAxis, yAxis) = CadVector.ArbitraryAxes(axis);
        }

        CadSolidPrimitive primitive;
        if (pyramid)
        {
            // The pyramid's reference direction is turned by π/sides from xAxis, which is 45°
            // between xAxis and yAxis for 4 sides.
            primitive = CadPrimitives96.Make(CadPrimitiveType.Pyramid, basePoint, axis, 0, 0, height, r, top, 0, sides,
                xAxis * Math.Cos(Math.PI / sides) + yAxis * Math.Sin(Math.PI / sides));
        }
        else
        {
            primitive = CadPrimitives96.Make(kind == "CYLINDER" ? CadPrimitiveType.Cylinder : CadPrimitiveType.Cone, basePoint, axis, 0, 0, height, r, top, 0, 0, xAxis);
        }

        AddSolid(c, RoundMesh(basePoint, axis, r, top, height, sides, pyramid), null, primitive);
    }

    private static async Task Scale(CadCommandContext c)
    {
        var objects = await c.SelectRequired("Select objects");
        // The copy flag persists across passes of the loop below once the Copy keyword sets it.
        var copy = false;
        var baseResult = await c.GetPoint("Specify base point");
        if (!baseResult.Ok)
        {
            return;
        }

        var center = baseResult.Point;
        while (true)
        {
            var r = await c.Request(new CadInputRequest
            {
                Kind = CadInputKind.Distance,
                BasePoint = center,
                Prompt = "Specify scale factor or",
                Keywords = ["Copy", "Reference"],
                AllowZero = false,
                AllowNegative = false,
                Preview = Preview
            });

            // The preview scales a copy of each selected object about the base point by the
            // cursor's distance from it.
            IEnumerable<CadEntity> Preview(CadPoint point) => objects.Select(source =>
                Geometry.Scale(Geometry.Copy(source, false), center, Geometry.Distance(center, point)));
            if (r.IsKeyword("Copy"))
            {
                copy = true;
                c.Message("Scaling a copy of the selected objects.");
                // Copy only switches copying on and then asks for the factor again, and nothing
                // here switches it off.
                continue;
            }

            double scale;
            if (r.IsKeyword("Reference"))
            {
                // The reference length defaults to 1.
                var length = await c.GetDistance("Specify reference length", null, 1);
                if (!length.Ok)
                {
                    return;
                }

                var reference = await c.Request(new CadInputRequest
                {
                    Kind = CadInputKind.Distance,
                    BasePoint = center,
                    Prompt = "Specify new length or",
                    Keywords = ["Points"],
                    Default = "1",
                    AllowZero = false,
                    AllowNegative = false,
                    Preview = Preview
                });
                if (reference.IsKeyword("Points"))
                {
                    var p1 = await c.GetPoint("Specify first point");
                    if (!p1.Ok)
                    {
                        return;
                    }

                    var p2 = await c.GetPoint("Specify second point", p1.Point);
                    if (!p2.Ok)
                    {
                        return;
                    }

                    // Points replaces the reply with an Ok result that carries the distance
                    // between the two picks, so the ratio below treats it like a typed length.
                    reference = reference with { Status = CadInputStatus.Ok, Number = Geometry.Distance(p1.Point, p2.Point) };
                }

                if (!reference.Ok)
                {
                    return;
                }

                // The factor is the new length over the reference length: a reference of 4 and a
                // new length of 10 give 2.5.
                scale = reference.Number / length.Number;
            }
            else if (r.Ok)
            {
                scale = r.Number;
            }
            else
            {
                return;
            }

            // This catches NaN, infinite or non-positive ratios, for example from a zero reference
            // length, and asks again.
            if (!double.IsFinite(scale) || scale <= 0)
            {
                c.Message("Value must be positive and nonzero.");
                continue;
            }
            // A null result means the transform did not go through, so the loop asks again, while
            // any other result ends the command.
            if (ApplyTransform(c, objects, item => Geometry.Scale(item, center, scale), copy) is null)
            {
                continue;
            }

            return;
        }
    }
}
