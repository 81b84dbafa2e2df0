/*
 * Builds a mesh primitive interactively. It reports the current smoothness, asks which primitive
 * to build, and gathers points and distances through prompts. It then creates the mesh data with
 * CadMeshes, using division counts read from system variables. The SEttings branch changes the
 * smoothness variable or runs the tessellation options command, then restarts the command
 * recursively. A cancelled prompt or a flat base leaves data null, so nothing is added; otherwise
 * the result gets its smoothing level, is welded and is added.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MitaNia.Core;

public static partial class CadCommands
{
    [CadCommand("MPRIMNEW", "MESHEDITING", Icon = "meshprim32", RibbonText = "Mesh Primitives",
        Aliases = new[] { "MPRIM", "TSPRIM" })]
    public static async Task MeshPrimitiveCommand(CadCommandContext c)
    {
        c.Message($"Current smoothness level is set to : {c.Variables.GetInt("MESHPRIMSMOOTHLEV")}");
        var response = await c.GetKeyword("Enter an option", "Box Cone CYlinder Pyramid Sphere Wedge Torus SEttings",
            "Box");

        // Only a keyword result goes on; a cancel or an empty reply ends the command.
        if (response.Status != CadInputStatus.Keyword)
            return;

        if (response.IsKeyword("SEttings"))
        {
            // Smoothness is limited to 0 through 4, the same range that is later applied to
            // data.Smoothing.
            response = await c.GetInteger("Specify level of smoothness or [Tessellation]",
                c.Variables.GetInt("MESHPRIMSMOOTHLEV"), "Tessellation", 0,
                4, true);
            if (response.IsKeyword("Tessellation"))
            {
                // If no MESHPRIMITIVEOPTIONS command is registered, choosing Tessellation does
                // nothing and control falls through to the re-prompt.
                if (c.Editor.Commands.TryGet("MESHPRIMITIVEOPTIONS", out var command))
                    await command.Body(c);
            }
            else if (response.Ok)
            {
                // Stored with the invariant culture, so the integer text does not depend on the
                // current locale.
                c.Variables.Set("MESHPRIMSMOOTHLEV", response.Integer.ToString(CultureInfo.InvariantCulture));
            }

            // Re-enters the command so the user returns to the main option prompt after changing
            // settings; each visit to SEttings adds one level of recursion.
            await MeshPrimitiveCommand(c);
            return;
        }

        CadMeshData data = null;

        switch (response.Text)
        {
            case "Box":
            case "Wedge":
            {
                var first = await c.GetPoint("Specify first corner");
                if (!first.Ok) break;

                // The rubber-band preview draws two lines from the first corner: first to (first
                // X, cursor Y, 0), then from there to the cursor.
                var second = await c.GetPoint("Specify other corner", first.Point, "", false, p => new[]
                    { new CadEntity { Kind = EntityKind.Line, Points = [first.Point, new CadPoint(first.Point.X, p.Y, 0)] }, new CadEntity { Kind = EntityKind.Line, Points = [new CadPoint(first.Point.X, p.Y, 0), p] } });
                if (!second.Ok) break;

                var height = await c.GetDistance("Specify height", second.Point, null, "", false, true);
                if (!height.Ok) break;

                // The base is reduced to its minimum corner and absolute sizes, so the corners can
                // be picked in any order; for example, corners (5,8) and (2,3) give origin (2,3),
                // width 3 and length 5.
                var x = Math.Min(first.Point.X, second.Point.X);
                var y = Math.Min(first.Point.Y, second.Point.Y);
                var width = Math.Abs(second.Point.X - first.Point.X);
                var length = Math.Abs(second.Point.Y - first.Point.Y);
                // Equal X or equal Y coordinates give a flat base, which is rejected and leaves
                // data null.
                if (width <= 0 || length <= 0) { c.Message("The base must have a size."); break; }
                // A negative height lowers the origin so the solid lies below the first corner: a
                // first Z of 0 and a height of -5 give origin Z -5, and a height of 5 is passed
                // on.
                var z = first.Point.Z + Math.Min(0, height.Number);
                var origin = new CadPoint(x, y, z);
                data = response.Text == "Box"
                    ? CadMeshes.Box(origin, width, length, Math.Abs(height.Number),
                        (int)c.Variables.NoLessThan("DIVMESHBOXLENGTH", 1), (int)c.Variables.NoLessThan("DIVMESHBOXWIDTH", 1), (int)c.Variables.NoLessThan("DIVMESHBOXHEIGHT", 1))
                    : CadMeshes.Wedge(origin, width, length, Math.Abs(height.Number),
                        (int)c.Variables.NoLessThan("DIVMESHWDGLENGTH", 1), (int)c.Variables.NoLessThan("DIVMESHWDGWIDTH", 1), (int)c.Variables.NoLessThan("DIVMESHWDGHEIGHT", 1));
                break;
            }
            case "Cone":
            case "CYlinder":
            case "Pyramid":
            {
                var pyramid = response.Text == "Pyramid";
                // Pyramids start with four sides; cones and cylinders take their side count from
                // system variables, read with a floor of 3.
                var sides = pyramid ? 4 : response.Text == "Cone" ? (int)c.Variables.NoLessThan("DIVMESHCONEAXIS", 3) : (int)c.Variables.NoLessThan("DIVMESHCYLAXIS", 3);
                if (pyramid) c.Message($"{sides} sides Circumscribed");
                var center = await c.GetPoint(pyramid ? "Specify center point of base or [Sides]" : "Specify center point of base", default, pyramid ? "Sides" : "");
                // Only the pyramid prompt offers Sides; after a new count from 3 to 32 is entered,
                // the center is asked again without that keyword.
                if (center.IsKeyword("Sides"))
                {
                    var sidesResult = await c.GetInteger("Enter number of sides", 4, "", 3, 32);
                    if (!sidesResult.Ok) break;
                    sides = sidesResult.Integer;
                    center = await c.GetPoint("Specify center point of base");
                }
                if (!center.Ok) break;

                var radiusResult = await c.GetDistance("Specify base radius or [Diameter]", center.Point, keyword: "Diameter");
                var baseRadius = radiusResult.Number;
                if (radiusResult.IsKeyword("Diameter"))
                {
                    var diameter = await c.GetDistance("Specify diameter", center.Point);
                    if (!diameter.Ok) break;
                    baseRadius = diameter.Number / 2;
                }
                else if (!radiusResult.Ok) break;

                // A cylinder keeps the base radius on top and is not offered the Top keyword; a
                // cone or pyramid narrows to 0 unless a top radius is given.
                var topRadius = response.Text == "CYlinder" ? baseRadius : 0;
                var topResult = await c.GetDistance("Specify height or [Top radius]", center.Point, null, response.Text == "CYlinder" ? "" : "Top", false, true);
                if (topResult.IsKeyword("Top"))
                {
                    var topRadiusResult = await c.GetDistance("Specify top radius", center.Point, allowZero: true);
                    if (!topRadiusResult.Ok) break;
                    topRadius = topRadiusResult.Number;
                    var heightResult = await c.GetDistance("Specify height", center.Point, null, "", false, true);
                    if (!heightResult.Ok) break;
                    topResult = heightResult;
                }
                if (!topResult.Ok) break;

                var height = topResult.Number;
                // For a negative height the origin moves down and the radii swap, so the base
                // radius stays at the picked center: base 2, top 0 and height -3 give origin Z -3,
                // bottom 0 and top 2.
                var origin = height < 0 ? center.Point + new CadPoint(0, 0, height) : center.Point;
                var bottom = height < 0 ? topRadius : baseRadius;
                var top = height < 0 ? baseRadius : topRadius;
                // The pyramid passes one more argument, π divided by the side count, which is half
                // the angle between corners (π/4 for four sides). The cylinder passes baseRadius
                // for both ends, which equals the swapped values anyway.
                data = pyramid
                    ? CadMeshes.Frustum(origin, bottom, top, Math.Abs(height), sides,
                        (int)c.Variables.NoLessThan("DIVMESHPYRHEIGHT", 1),
                        (int)c.Variables.NoLessThan("DIVMESHPYRBASE", 1),
                        Math.PI / sides)
                    : response.Text == "Cone"
                        ? CadMeshes.Frustum(origin, bottom, top, Math.Abs(height), sides,
                            (int)c.Variables.NoLessThan("DIVMESHCONEHEIGHT", 1),
                            (int)c.Variables.NoLessThan("DIVMESHCONEBASE", 1))
                        : CadMeshes.Frustum(origin, baseRadius, baseRadius, Math.Abs(height), sides,
                            (int)c.Variables.NoLessThan("DIVMESHCYLHEIGHT", 1),
                            (int)c.Variables.NoLessThan("DIVMESHCYLBASE", 1));
                break;
            }
            case "Sphere":
            {
                var center = await c.GetPoint("Specify center point");
                if (!center.Ok) break;
                var radiusResult = await c.GetDistance("Specify radius or [Diameter]", center.Point, keyword: "Diameter");
                var radius = radiusResult.Number;
                if (radiusResult.IsKeyword("Diameter"))
                {
                    var diameter = await c.GetDistance("Specify diameter", center.Point);
                    if (!diameter.Ok) break;
                    radius = diameter.Number / 2;
                }
                else if (!radiusResult.Ok) break;
                // Sphere axis divisions have a floor of 3 and height divisions a floor of 1.
                data = CadMeshes.Sphere(center.Point, radius, (int)c.Variables.NoLessThan("DIVMESHSPHEREAXIS", 3),
                    (int)c.Variables.NoLessThan("DIVMESHSPHEREHEIGHT", 1));
                break;
            }
            case "Torus":
            {
                var center = await c.GetPoint("Specify center point");
                if (!center.Ok) break;
                var radius = await c.GetDistance("Specify radius", center.Point);
                if (!radius.Ok) break;
                var tube = await c.GetDistance("Specify tube radius", center.Point);
                if (!tube.Ok) break;
                data = CadMeshes.Torus(center.Point, radius.Number, tube.Number,
                    (int)c.Variables.NoLessThan("DIVMESHTORUSPATH", 1), (int)c.Variables.NoLessThan("DIVMESHTORUSSECTION", 1));
                break;
            }
        }

        // data stays null when any prompt was cancelled or the base was flat, so nothing is added.
        if (data is null) return;
        // The smoothness variable is clamped to 0 through 4 here even though the settings prompt
        // already limits it.
        data.Smoothing = Math.Clamp(c.Variables.GetInt("MESHPRIMSMOOTHLEV"), 0, 4);
        // AddMesh receives the result of welding with a 1e-9 tolerance rather than the raw
        // primitive data.
        AddMesh(c, CadMeshes.Weld(data, 1e-9));
    }
}
