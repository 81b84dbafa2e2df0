/*
 * Expands field codes in text. Evaluate applies the Field regex over and over, replacing each
 * match with the string that Value builds for it, so nested fields resolve from the inside out.
 * Value strips a \f "format" clause from the body and chooses an answer by the field kind. Number
 * applies the %pr precision from that format.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MitaNia.Core;

/// <summary>Text fields: %&lt;\AcVar NAME \f "format"&gt;%, %&lt;\AcDiesel expression&gt;%,
/// %&lt;\AcObjProp Object(%&lt;\_ObjId id&gt;%).Area&gt;%, %&lt;\AcExpr (formula)&gt;%. Innermost fields
/// are evaluated first; a field that cannot be evaluated shows as ####.</summary>
public static class CadFields
{
    /// <summary>
    /// The body may contain neither "%&lt;" nor "&gt;%", so only a field with nothing nested inside
    /// it matches; the field around it can match on a later pass, once the inner one has been
    /// replaced.
    /// </summary>
    static readonly Regex Field = new(@"%<\\(?<kind>[A-Za-z_]+)\s*(?<body>(?:(?!%<|>%).)*)>%", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    static readonly Regex Format = new(@"\\f\s*""(?<format>[^""]*)""", RegexOptions.CultureInvariant);

    public static bool HasFields(string? text) => text is not null && Field.IsMatch(text);

    public static string Evaluate(CadEditor editor, string? code)
    {
        string text = code ?? "";
        // Each pass replaces the innermost fields, so an object id inside a property field is
        // resolved before the property.
        for (int pass = 0; pass < 16 && Field.IsMatch(text); pass++)
            text = Field.Replace(text, match => Value(editor, match.Groups["kind"].Value, match.Groups["body"].Value.Trim()));
        // After 16 passes, any field still unmatched stays in the returned text exactly as
        // written.
        return text;
    }

    static string Value(CadEditor editor, string kind, string body)
    {
        // The format comes from the first \f "..." clause and is empty when there is none; the
        // next line removes every such clause, leaving the bare name or expression.
        string format = Format.Match(body) is { Success: true } f ? f.Groups["format"].Value : "";
        string argument = Format.Replace(body, "").Trim();
        switch (kind.ToUpperInvariant())
        {
            // Returning the bare id turns Object(%<\_ObjId id>%) into Object(id), which an
            // AcObjProp field can parse on the next pass.
            case "_OBJID": return argument;
            case "ACDIESEL": return CadDiesel.Evaluate(argument, editor.Variables.Get);
            case "ACEXPR": return CadCalculator37.TryEvaluate(argument, out double result, out _) ? Number(result, format) : "####";
            case "ACOBJPROP":
                var property = Regex.Match(argument, @"Object\((?<id>[^)]*)\)\.(?<name>\w+)", RegexOptions.CultureInvariant);
                if (!property.Success || !Guid.TryParse(property.Groups["id"].Value, out Guid id)) return "####";
                // The search covers model entities first, then each layout's entities; the first
                // id that matches wins.
                var entity = editor.Document.Entities.Concat(editor.Document.Layouts.SelectMany(layout => layout.Entities)).FirstOrDefault(e => e.Id == id);
                if (entity is null) return "####";
                return property.Groups["name"].Value.ToUpperInvariant() switch
                {
                    "AREA" => Number(CadPropertyGrid.Area(entity), format),
                    "LENGTH" => Number(CadCurves.Length(entity), format),
                    _ => "####",
                };
            case "ACVAR":
                switch (argument.ToUpperInvariant())
                {
                    // All three names give the current local time; with no format the result looks
                    // like day.month.year, without leading zeros.
                    case "DATE" or "SAVEDATE" or "CREATEDATE": return DateTime.Now.ToString(format.Length > 0 ? format : "d.M.yyyy", CultureInfo.InvariantCulture);
                    case "FILENAME": return Path.GetFileName(editor.DrawingPath ?? editor.Document.Name ?? "");
                    case "LOGIN": return Environment.UserName;
                    case "AUTHOR" or "TITLE": return editor.Document.Variables.GetValueOrDefault(argument.ToUpperInvariant(), "");
                    // Any other name is looked up in the editor's variables.
                    default: return editor.Variables.Get(argument);
                }
            default: return "####";
        }
    }

    /// <summary>A number in the field format: "%lu2%prN" gives N decimals; otherwise four.</summary>
    static string Number(double value, string format)
    {
        // For example, format "%lu2%pr2" with 3.14159 gives "3.14", and a format with no %pr gives
        // four decimals; the clamp turns %pr12 into eight decimals.
        int decimals = Regex.Match(format, @"%pr(?<n>\d+)") is { Success: true } m ? int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 4;
        return value.ToString("F" + Math.Clamp(decimals, 0, 8), CultureInfo.InvariantCulture);
    }
}
