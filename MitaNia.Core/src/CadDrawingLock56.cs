using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace MitaNia.Core;

/// A live claim on one drawing: a hidden sidecar beside the drawing carrying who holds it, since when,
/// and a heartbeat that keeps it current. On the same machine a claim counts as abandoned once its
/// process is gone; from another machine, once its heartbeat (restamped every two minutes) has been
/// silent for ten. MitaNia writes its own file rather than AutoCAD's DWL, and only reads the DWL.
public sealed class CadDrawingLock56 : IDisposable
{
    public const string Extension = ".vcl";
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);
    private readonly object _gate = new();
    private readonly string _token;
    private bool _released;

    public string DrawingPath { get; }
    public string LockPath { get; }

    private CadDrawingLock56(string drawing, string lockPath, string token)
    {
        DrawingPath = drawing;
        LockPath = lockPath;
        _token = token;
        // The first beat is due one interval after acquiring; Acquire already stamped the initial
        // heartbeat.
        _heartbeat = new Timer(_ => Rewrite(root => root.SetElementValue("heartbeat", Now())), null, HeartbeatInterval, HeartbeatInterval);
    }
    private static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: C:\d\plan.dwg gives C:\d\plan.vcl, so drawings differing only by extension share
    /// one sidecar.
    /// </summary>
    public static string LockPathOf(string drawing) => Path.ChangeExtension(Path.GetFullPath(drawing), Extension);

    /// Null when the drawing is unclaimed, our own, or its claim is stale.
    public static CadDrawingLockOwner56 ActiveOwner(string drawing)
    {
        var owner = ReadOwner(drawing);
        // Stale claims and claims carrying this session's own identity are both treated as nobody
        // holding it.
        return owner is { Stale: false, IsThisSession: false } ? owner : null;
    }

    /// Who holds the drawing's claim, whether MitaNia or AutoCAD wrote it.
    public static CadDrawingLockOwner56 ReadOwner(string drawing)
    {
        var path = Path.GetFullPath(drawing);
        try
        {
            var ours = LockPathOf(path);
            if (File.Exists(ours))
            {
                var root = XDocument.Load(ours).Root;
                // Failed parses leave defaults: pid 0 (reported dead on this machine) and MinValue
                // timestamps.
                int.TryParse(Element(root, "processid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid);
                DateTime.TryParse(Element(root, "opened"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var opened);
                DateTime.TryParse(Element(root, "processstart"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var processStarted);
                DateTime.TryParse(Element(root, "recoverysaved"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var recoverySaved);
                var machine = Element(root, "machinename");
                // Same machine judges by the process; another machine cannot see our processes, so
                // it judges by heartbeat age. A missing or unparsable heartbeat counts as stale,
                // and an empty machine name never matches this one.
                var stale = machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    ? !ProcessAlive(pid, processStarted)
                    : !(DateTime.TryParse(Element(root, "heartbeat"), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var beat)
                        && DateTime.UtcNow - beat.ToUniversalTime() <= StaleAfter);
                // A stale sidecar does not settle it: if the drawing is still held open, another
                // program's DWL (when present) names the holder.
                var held = stale && FileLocked(path);
                if (!held || !(File.Exists(Path.ChangeExtension(path, ".dwl2")) || File.Exists(Path.ChangeExtension(path, ".dwl"))))
                    // Opened is shown in local time; an unparsed value stays MinValue.
                    return new CadDrawingLockOwner56(Element(root, "username"), machine, opened.ToLocalTime(), pid, Element(root, "application"), stale && !held)
                    {
                        RecoveryPath = Element(root, "recovery") is { Length: > 0 } checkpoint ? checkpoint : null,
                        RecoverySavedUtc = recoverySaved.ToUniversalTime()
                    };
            }
            // AutoCAD's claim. Whether it is still live is decided by the FileLocked probe below;
            // this path never writes theirs.
            var dwl2 = Path.ChangeExtension(path, ".dwl2");
            var dwl = Path.ChangeExtension(path, ".dwl");
            if (File.Exists(dwl2) || File.Exists(dwl))
            {
                // A DWL can outlive the session that wrote it. Whether somebody actually holds the
                // drawing is answered by the drawing itself: their open handle denies ours.
                var stampedAt = File.GetLastWriteTime(File.Exists(dwl2) ? dwl2 : dwl);
                string who = "", from = "";
                if (File.Exists(dwl2))
                {
                    var xml = XDocument.Load(dwl2);
                    who = Tag(xml, "username");
                    from = Tag(xml, "machinename");
                }
                else
                {
                    // The plain DWL is read as Latin-1 text: user on the first line, machine on
                    // the second; missing lines leave them empty.
                    var lines = File.ReadAllLines(dwl, System.Text.Encoding.Latin1);
                    who = lines.Length > 0 ? lines[0].Trim() : "";
                    from = lines.Length > 1 ? lines[1].Trim() : "";
                }
                // No process id is known for AutoCAD's claim, so staleness rests only on whether
                // the drawing itself is held open.
                return new CadDrawingLockOwner56(who, from, stampedAt, 0, "AutoCAD", !FileLocked(path));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { }
        return null;
    }

    /// Claims the drawing for this session, or returns null when the sidecar cannot be written.
    public static CadDrawingLock56 Acquire(string drawing, string application)
    {
        var path = Path.GetFullPath(drawing);
        var lockPath = LockPathOf(path);
        // The token identifies this claim, so later rewrites and the delete can tell whether the
        // sidecar is still ours.
        var token = Guid.NewGuid().ToString("N");
        var processStarted = DateTime.MinValue;
        try { processStarted = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        var doc = new XDocument(new XElement("vcl",
            new XElement("username", Environment.UserName),
            new XElement("machinename", Environment.MachineName),
            new XElement("processid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture)),
            new XElement("processstart", processStarted.ToString("O", CultureInfo.InvariantCulture)),
            new XElement("opened", Now()),
            new XElement("heartbeat", Now()),
            new XElement("application", application),
            new XElement("drawing", Path.GetFileName(path)),
            new XElement("token", token)));
        try
        {
            // An existing hidden sidecar, ours or a stale one, is unhidden so Save can overwrite
            // it; any earlier claim is replaced without checking its owner.
            if (File.Exists(lockPath))
                File.SetAttributes(lockPath, FileAttributes.Normal);
            doc.Save(lockPath);
            File.SetAttributes(lockPath, FileAttributes.Hidden);
            return new CadDrawingLock56(path, lockPath, token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read-only location leaves the drawing unclaimed.
            return null;
        }
    }

    /// The crash-recovery half of the claim: after each checkpoint save, record WHERE the latest
    /// recoverable state is, so a session that dies leaves the next one able to offer it. Passing
    /// null clears it on a clean close.
    public void SetRecovery(string checkpoint, DateTime savedUtc)
        => Rewrite(root =>
        {
            root.SetElementValue("recovery", checkpoint);
            // Passing null removes both elements, since SetElementValue with null deletes the
            // element.
            root.SetElementValue("recoverysaved", checkpoint is null ? (object)null : savedUtc.ToString("O", CultureInfo.InvariantCulture));
            root.SetElementValue("heartbeat", Now());
        });

    private void Rewrite(Action<XElement> change)
    {
        lock (_gate)
        {
            // After Dispose the timer may still fire once; this stops it from recreating or
            // restamping a released claim.
            if (_released) return;
            try
            {
                if (!File.Exists(LockPath)) return;
                var doc = XDocument.Load(LockPath);
                var root = doc.Root;
                // A mismatched token means another session rewrote the sidecar; touching it would
                // clobber their claim.
                if (root is null || root.Element("token")?.Value != _token) return; // taken over from under us
                change(root);
                // The Hidden attribute is cleared before saving and restored after, since writing
                // over a hidden file can be refused.
                File.SetAttributes(LockPath, FileAttributes.Normal);
                doc.Save(LockPath);
                File.SetAttributes(LockPath, FileAttributes.Hidden);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { }
        }
    }

    public void Dispose()
    {
        // Stopped before taking the gate so no new heartbeat starts; one already running finishes
        // first because it holds the gate.
        _heartbeat.Dispose();
        lock (_gate)
        {
            if (_released) return;
            _released = true;
            try
            {
                if (!File.Exists(LockPath)) return;
                // The sidecar is deleted only while it still carries our token, leaving a newer
                // owner's claim in place.
                if (XDocument.Load(LockPath).Root?.Element("token")?.Value != _token) return; // taken over since; leave theirs
                File.SetAttributes(LockPath, FileAttributes.Normal);
                File.Delete(LockPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { }
        }
    }

    private readonly Timer _heartbeat;

    private static string Element(XElement root, string name) => root?.Element(name)?.Value ?? "";

    /// First element anywhere in the document whose local name matches, ignoring case and namespace.
    private static string Tag(XDocument doc, string name)
        => doc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";

    private static bool ProcessAlive(int pid, DateTime startedUtc)
    {
        if (pid <= 0) return false;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            if (process.HasExited) return false;
            // A recycled PID would otherwise keep a dead session's claim alive for good.
            return startedUtc == DateTime.MinValue || Math.Abs((process.StartTime.ToUniversalTime() - startedUtc).TotalSeconds) < 2;
        }
        catch (ArgumentException) { return false; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
    }

    /// Whether somebody still holds the drawing open: their open handle denies ours, so a probe
    /// open that fails on sharing means the file is in use.
    private static bool FileLocked(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            // Exclusive share mode fails with a sharing IOException while any other handle is
            // open.
            using var _ = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
