namespace MitaNia.Core;

/// <summary>
/// One extended-data value: its group code and text. <see cref="Convert"/> reads what the XDATA
/// command was typed: <c>\n</c> is a newline, <c>::</c> a colon, and <c>%1003:</c> or
/// <c>%1005:</c> in front makes the value a layer name or a handle.
/// </summary>
public sealed record XdataValue(int Code, string Text)
{
    public static XdataValue Convert(int code, string text)
    {
        if (text.StartsWith("%1003:", StringComparison.Ordinal) || text.StartsWith("%1005:", StringComparison.Ordinal))
        {
            code = text[4] == '3' ? 1003 : 1005;
            text = text[6..];
        }
        return new XdataValue(code, text.Replace("\\n", "\n").Replace("::", ":"));
    }
}
