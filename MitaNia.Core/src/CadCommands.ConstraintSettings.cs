/*
 * Commands that prompt the user through CadCommandContext and then store the answers in drawing
 * variables, constraint entities or editor state. Each command runs its prompts in order, and any
 * prompt that is cancelled or answered without a keyword skips the write that depends on it. Named
 * parameters live in two places: as constraint entities whose Constraint string is
 * "name=expression", or as document variables keyed "PARAM:name". ParametersAsync searches the
 * constraint entities first and then those variables. Every direct write to Document.Variables
 * here comes after a call to c.Touch(). GeometryCleanupAsync loops over a menu and shares the
 * editor's cleanup settings and its stored error list between the menu options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MitaNia.Core;

public static partial class CadCommands
{
    /// <summary>
    /// Stops at once unless RequireGeo passes, then asks for a marker point and a north angle
    /// measured from that point.
    /// </summary>
    public static async Task NorthSetupAsync(this CadCommandContext c)
    {
        if (!RequireGeo(c))
            return;
        var p = await c.GetPoint("Specify the new location of the marker");
        if (!p.Ok)
            return;
        // The current NORTHDIRECTION is in radians and is shown as the default in degrees, so
        // 1.5708 rad appears as about 90.
        var a = await c.GetAngle("Specify the north direction angle", p.Point, c.Variables.GetReal("NORTHDIRECTION") * 180.0 / Math.PI, "", true);
        c.Touch();
        // The design point is saved even when the angle prompt is then cancelled, because only the
        // NORTHDIRECTION write checks a.Ok.
        c.Document.Variables["GEO_DESIGNPOINT"] =
            CadSystemVariables.FormatPoint(p.Point, true);
        // The "R" format with the invariant culture writes a round-trip number, so the stored text
        // does not depend on the user's locale.
        if (a.Ok)
            c.Variables.Set(
                "NORTHDIRECTION",
                a.Number.ToString(
                    "R",
                    CultureInfo.InvariantCulture
                ));
    }

    /// <summary>
    /// The keyword list uses mixed-case spellings for some options, and the switch maps them to
    /// plain constraint names. For example, PArallel becomes Parallel, while Horizontal, Fix and
    /// the other single-word names pass through unchanged.
    /// </summary>
    public static async Task ConstraintTypeAsync(this CadCommandContext c)
    {
        var r = await c.GetKeyword(
            "Enter constraint type",
            "Horizontal Vertical Perpendicular PArallel Tangent "
                + "SMooth Coincident CONcentric COLlinear Symmetric Equal Fix",
            "Horizontal"
        );
        if (r.Status == CadInputStatus.Keyword)
            await AddGeometricConstraint(c,
                r.Text switch
                {
                    "PArallel" => "Parallel",
                    "SMooth" => "Smooth",
                    "CONcentric" => "Concentric",
                    "COLlinear" => "Collinear",
                    _ => r.Text,
                }
            );
    }

    /// <summary>
    /// Any keyword turns the bar flag on except Hideall, so Reset has the same effect as Showall
    /// here.
    /// </summary>
    public static async Task ConstraintSettingsAsync(this CadCommandContext c)
    {
        var v = await c.GetKeyword(
            "Enter an option",
            "Showall Hideall Reset",
            "Showall"
        );
        if (v.Status == CadInputStatus.Keyword)
        {
            c.Variables.Set(
                "CONSTRAINTBAR",
                v.IsKeyword("Hideall") ? "0" : "1"
            );
            // Redraws the display after the flag changes. If the prompt did not return a keyword,
            // neither the flag write nor this redraw happens.
            c.Ui("REGEN");
        }

        // The constraint listing runs even when the prompt is cancelled. It drops the first three
        // characters of each key, so every key must be at least three long, and pads the rest to
        // four columns.
        foreach (
            var k in CadGeometricConstraints.All(
                c.Document
            )
        )
            c.Message($"  {k.Key.Substring(3),-4} {k.Type}");
    }

    /// <summary>
    /// The two prompts are independent: cancelling the Yes/No prompt still leads to the name-format
    /// prompt.
    /// </summary>
    public static async Task ConstraintInferenceAsync(this CadCommandContext c)
    {
        var i = await c.GetKeyword(
            "Infer geometric constraints",
            "Yes No",
            c.Variables.GetFlag("CONSTRAINTINFER") ? "Yes" : "No"
        );
        if (i.Status == CadInputStatus.Keyword)
            c.Variables.Set(
                "CONSTRAINTINFER",
                i.IsKeyword("Yes") ? "1" : "0"
            );
        // The prompt bounds the answer to 0 through 2, and the current value is offered as the
        // default.
        var n = await c.GetInteger(
            "Dimension name format (0 name, 1 value, 2 name and expression)",
            c.Variables.GetInt("CONSTRAINTNAMEFORMAT"),
            "",
            min: 0,
            max: 2
        );
        if (n.Ok)
            c.Variables.Set(
                "CONSTRAINTNAMEFORMAT",
                n.Integer.ToString(
                    CultureInfo.InvariantCulture
                )
            );
    }

    /// <summary>
    /// The keyword defaults to "?", which lists the parameters. Cons holds the constraint entities,
    /// snapshotted once before any option runs.
    /// </summary>
    public static async Task ParametersAsync(this CadCommandContext c)
    {
        var o = await c.GetKeyword("Enter an option", "New Edit Rename Delete ?", "?");
        var cons = c.Document.Entities.Where(
            CadConstraints.IsConstraint
        ).ToList();
        switch (o.Text)
        {
            case "?":
                // Constraints first, then the PARAM: variables, each with its current value.
                var all = CadTools56.Parameters(c.Document);
                if (all.Count == 0)
                    c.Message("No dimensional constraints.");
                else
                    foreach (var p in all)
                    {
                        c.Message(
                            $"  {p.Name} = {p.Expression}  ("
                                + c.Number(p.Value)
                                + ")"
                        );
                    }

                break;
            case "Edit":
            {
                var f =
                    await c.GetString(
                        "Enter name of parameter to edit"
                    );
                if (!f.Ok)
                    break;
                // Only the first constraint with a matching name is used. A constraint wins over a
                // PARAM: variable that has the same name.
                var e = cons.FirstOrDefault(e =>
                    CadConstraints.Split(e.Constraint).Name == f.Text.Trim()
                );
                // A name no constraint has may be a parameter that New kept as a PARAM: variable.
                var key = $"PARAM:{f.Text.Trim()}";
                if (e == null && !c.Document.Variables.ContainsKey(key))
                {
                    c.Message($"Unknown parameter \"{f.Text.Trim()
                    }\".");
                    break;
                }
                // The current expression is offered as the default, taken from the variable or
                // from the expression part of the constraint.
                var x =
                    await c.GetString(
                        "Enter expression",
                        e == null ? c.Document.Variables[key] : CadConstraints.Split(
                            e.Constraint
                        ).Expression
                    );
                if (!x.Ok)
                    break;
                // Nothing is changed unless the new text evaluates. The parameter's own name is
                // passed along with the document for that evaluation.
                if (
                    !CadConstraints.TryEvaluate(
                        c.Document,
                        x.Text,
                        out var v,
                        f.Text.Trim()
                    )
                )
                {
                    c.Message("Invalid expression.");
                    break;
                }
                // A variable-only parameter just has its trimmed expression text replaced. No
                // value is driven.
                if (e == null)
                {
                    c.Touch();
                    c.Document.Variables[key] = x.Text.Trim();
                    break;
                }

                // Rebuilds the constraint string from its existing name and the new expression,
                // for example "d1" with "w/2" becomes "d1=w/2".
                c.Modify(
                    e,
                    e2 => { e2.Constraint = CadConstraints.Split(e2.Constraint).Name + "=" + x.Text.Trim(); return true; }
                );
                // The entity is fetched again by its Id instead of reusing e, so the drive acts on
                // whatever entity holds that Id after Modify.
                DriveConstraint(c, c.Find(e.Id), v);
                break;
            }
            case "Rename":
            {
                var f =
                    await c.GetString(
                        "Enter name of parameter to rename"
                    );
                if (!f.Ok)
                    break;
                var e = cons.FirstOrDefault(e =>
                    CadConstraints.Split(e.Constraint).Name == f.Text.Trim()
                );
                var key = $"PARAM:{f.Text.Trim()}";
                if (e == null && !c.Document.Variables.ContainsKey(key))
                {
                    c.Message($"Unknown parameter \"{f.Text.Trim()
                    }\".");
                    break;
                }
                var x =
                    await c.GetString(
                        "Enter new name"
                    );
                // An empty or blank new name is rejected before anything changes.
                if (!x.Ok || x.Text.Trim().Length == 0)
                    break;
                if (e == null)
                {
                    c.Touch();
                    // Moves the stored expression to the new key. If a variable with the new name
                    // already exists, the indexer assignment overwrites it.
                    c.Document.Variables.Remove(key, out var expression);
                    c.Document.Variables[$"PARAM:{x.Text.Trim()}"] = expression!;
                    break;
                }
                // Renames only the first matching constraint. It keeps the expression and resets
                // the displayed text to "newname=<>".
                c.Modify(
                    e,
                    e2 => { e2.Constraint = x.Text.Trim() + "=" + CadConstraints.Split(e2.Constraint).Expression; e2.Text = x.Text.Trim() + "=<>"; return true; }
                );
                break;
            }
            case "Delete":
            {
                var f =
                    await c.GetString(
                        "Enter name of parameter to delete"
                    );
                if (!f.Ok)
                    break;
                // Every constraint with the name is removed, not just the first one. A name that
                // matches nothing removes nothing and prints no message.
                c.Remove(
                    cons.Where(e =>
                        CadConstraints.Split(
                            e.Constraint
                        ).Name == f.Text.Trim()
                    )
                );
                // The variable is removed as well, so a name used by both a constraint and a
                // PARAM: variable loses both.
                if (c.Document.Variables.ContainsKey($"PARAM:{f.Text.Trim()}"))
                {
                    c.Touch();
                    c.Document.Variables.Remove($"PARAM:{f.Text.Trim()}");
                }
                break;
            }
            case "New":
            {
                var f =
                    await c.GetString(
                        "Enter name of new parameter"
                    );
                if (!f.Ok || f.Text.Trim().Length == 0)
                    break;
                var e =
                    await c.GetString(
                        "Enter expression"
                    );
                if (!e.Ok)
                    break;
                // The expression must evaluate before it is stored. No parameter name is passed
                // here.
                if (
                    !CadConstraints.TryEvaluate(
                        c.Document,
                        e.Text,
                        out var x
                    )
                )
                {
                    c.Message("Invalid expression.");
                    break;
                }

                c.Touch();
                // Stores the trimmed expression text, not the value computed from it. An existing
                // variable with the same name is replaced without warning.
                c.Document.Variables[
                    $"PARAM:{f
                            .Text.Trim()}"
                ] = e.Text.Trim();
                c.Message($"{f
                        .Text.Trim()} = {c.Number(
                        x
                    )}");
                break;
            }
        }
    }

    public static async Task GeometryCleanupAsync(
        this CadCommandContext c
    )
    {
        // Held in a local so Settings and Export work on the same object. Import replaces both
        // this local and the editor's copy.
        var settings = c.Editor.GeometryCleanupSettings;
        for (; ; )
        {
            var o = await c.GetKeyword(
                "Enter an option [Scan/Fix/List/Settings/Import/Export/eXit]",
                "Scan Fix List Settings Import Export eXit",
                "Scan"
            );
            // Cancelling the menu or choosing eXit ends the loop. Every other option returns to
            // the menu afterwards.
            if (
                o.Status != CadInputStatus.Keyword
                || o.IsKeyword("eXit")
            )
                break;
            if (o.IsKeyword("Scan"))
            {
                var s = await c.GetSelection(
                    "Select objects to scan or <All>",
                    e => e.Kind is not (EntityKind.Line
                        or EntityKind.Arc
                        or EntityKind.Polyline),
                    appendAll: true
                );
                // An empty selection gives a null scope, which asks ScanGeometry for the "<All>"
                // case the prompt offers.
                var scope =
                    s.Objects.Count == 0 ? null : (IReadOnlySet<Guid>)s.Objects
                        .Select(e => e.Id)
                        .ToHashSet();
                var found = c.Editor.ScanGeometry(scope);
                ReportGeometryErrors(c, found);
                // When the zoom flag is set, the view goes to the first error found.
                if (c.Variables.GetFlag("GEOMETRYCLEANUPZOOMPAN")
                    && found.Count > 0)
                    ZoomToGeometryError(c, found[0]);
            }
            else if (o.IsKeyword("List"))
                ReportGeometryErrors(
                    c,
                    c.Editor.GeometryErrors,
                    true
                );
            else if (o.IsKeyword("Fix"))
            {
                // Fix works on the error list kept by the last scan, so a scan has to run first.
                var errs = c.Editor.GeometryErrors;
                if (errs.Count == 0)
                {
                    c.Message(
                        "There are no errors to fix. Scan first."
                    );
                    continue;
                }

                var sel =
                    await c.GetString(
                        "Enter error numbers to fix (e.g. 1,3-5), a type [Gap/Overshoot/Undershoot/Absoluteangle/Relativeangle] or <All>",
                        "All",
                        true
                    );
                // Cancelling this prompt leaves the whole command, while an invalid list returns
                // to the menu.
                if (!sel.Ok)
                    break;
                var picked = ChooseGeometryErrors(errs, sel.Text);
                if (picked == null)
                {
                    c.Message("Invalid error list.");
                    continue;
                }

                // Only entities that pass c.IsEditable are offered for fixing. Changed receives
                // the number of errors that were fixed.
                var fixedCount = CadGeometryCleanup.FixAll(
                    c.Space.Where(c.IsEditable),
                    picked,
                    settings,
                    out var changed
                );
                // Each returned pair replaces the entity with that Id. Ids that no longer resolve
                // are skipped.
                foreach (
                    var (id, replacement) in fixedCount
                )
                {
                    var original = c.Find(id);
                    if (original != null)
                        c.Replace(original, replacement);
                }

                var remaining =
                    c.Editor.RescanGeometry();
                // The counts are picked minus fixed, then a fresh rescan. For example, 5 picked
                // and 3 fixed print "3 error(s) fixed, 2 need a manual fix".
                c.Message(
                    $"{changed
                        } error(s) fixed, {picked.Count - changed
                        } need a manual fix; {remaining.Count
                    } error(s) remain after rescan."
                );
            }
            else if (o.IsKeyword("Settings"))
                await GeometryCleanupSettingsPrompt(
                    c,
                    settings
                );
            else if (
                o.IsKeyword("Export") || o.IsKeyword("Import")
            )
            {
                // Export writes the current thresholds as XML, and Import parses a file into a new
                // settings object. A null path from AskFile returns to the menu.
                var export = o.IsKeyword("Export");
                var path =
                    await AskFile(
                        c,
                        export,
                        export
                            ? "Export Thresholds"
                            : "Import Thresholds",
                        "Geometry Cleanup settings (*.gcs)|*.gcs",
                        export
                            ? "Thresholds.gcs"
                            : null
                    );
                if (path == null)
                    continue;
                // Only I/O, access, format and XML errors are caught and reported. Any other
                // exception leaves the command.
                try
                {
                    if (export)
                    {
                        System.IO.File.WriteAllText(
                            path,
                            settings.ToXml()
                        );
                        c.Message(
                            $"Thresholds exported to {path}."
                        );
                    }
                    else
                    {
                        var imported =
                            CadGeometryCleanupSettings.FromXml(
                                System.IO.File.ReadAllText(
                                    path
                                )
                            );
                        // Assigning both the editor property and the local keeps later Fix and
                        // Settings choices on the imported thresholds.
                        c.Editor.GeometryCleanupSettings =
                            settings =
                                imported;
                        c.Message(
                            $"Thresholds imported from {path}."
                        );
                    }
                }
                catch (
                    Exception ex
                ) when (ex
                            is System.IO.IOException
                        or UnauthorizedAccessException
                        or FormatException
                        or System.Xml.XmlException
                )
                {
                    c.Message(
                        $"The thresholds file could not be {(export
                            ? "written"
                            : "read")}: {ex.Message
                        }"
                    );
                }
            }
        }
    }
}
