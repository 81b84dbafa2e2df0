/*
 * Text services a host provides to the editor: multiline text editing, glyph outlines for a text
 * run, and spell checking. The default members build on EditMText. EditText56 sends MText requests
 * through EditMTextObject and other kinds straight to EditMText, returns null when the edit
 * returns null, and otherwise keeps the request's columns unchanged.
 */
namespace MitaNia.Core;

public interface ICadTextHost
{
    string EditMText(string contents, double height, string style);
    System.Collections.Generic.List<System.Collections.Generic.List<CadPoint>> Outlines(CadTextRun run);
    System.Collections.Generic.IReadOnlyList<(int Word, int Suggestion, System.Collections.Generic.IReadOnlyList<string> Alternatives)> CheckSpelling(string text, string language);

    (string Contents, CadMTextColumns Columns)? EditMTextObject(string contents, double height, string style, CadMTextColumns columns, double width)
    { string text = EditMText(contents, height, style); return text is null ? null : (text, columns); }
    (string Contents, CadMTextColumns Columns)? EditText56(CadTextEditRequest56 request) => request.Kind == CadTextEditKind56.MText
        ? EditMTextObject(request.Contents, request.Height, request.Style, request.Columns, request.Width) : EditMText(request.Contents, request.Height, request.Style) is { } text ? (text, request.Columns) : null;
    bool EditsInPlace => false;
}
