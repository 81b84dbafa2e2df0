using MitaNia.Core;

namespace MitaNia;

/// <summary>A console stand-in for the dialog window that start_dialog shows (no window opens on the
/// console): it prints the dialog's tiles, then reads input lines until the dialog is done. A line
/// <c>key=value</c> sets that tile and runs its action; a bare <c>key</c> presses that button
/// (accept and cancel included).</summary>
public static class ConsoleDialog
{
    public static int Show(CadDclSession session, CancellationToken token)
    {
        Console.WriteLine($"Dialog {session.Definition.Attributes.GetValueOrDefault("label")}: type key=value to set a tile, or a key to press its button.");
        foreach (var tile in session.Tiles.Values)
            Console.WriteLine($"  {tile.Key} ({tile.Definition.Type}) {tile.Definition.Attributes.GetValueOrDefault("label")} = \"{tile.Value}\"");
        while (!session.IsDone && Console.ReadLine() is { } line)
        {
            string[] parts = line.Split('=', 2);
            try { session.Raise(parts[0].Trim(), parts.Length == 2 ? parts[1] : session.Tile(parts[0].Trim()).Value, 1); }
            catch (CadLispException error) { Console.WriteLine(error.Message); }
        }
        return session.Result;
    }
}
