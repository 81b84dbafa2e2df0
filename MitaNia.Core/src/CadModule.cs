/*
 * Keeps one process-wide list of extension modules. Modules enter it through Add, or through
 * LoadFrom and Load, which create instances of the types named by assembly attributes. The
 * dispatch methods then pass each host hook to every loaded module in load order. Each call into
 * module code is wrapped, so a recoverable exception from one module is logged, reported or
 * ignored, and the loop goes on to the next module. Only Add takes a lock, so loading must finish
 * before dispatch starts. Load problems come back as status lines rather than as exceptions.
 */
using System.Reflection;

namespace MitaNia.Core;

/// <summary>
/// Register extension-table records from another assembly. That assembly
/// exports its <see cref="ICadModule"/> type with this attribute, and CAD
/// instantiates it when the module is loaded.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class CadModuleAttribute(Type moduleType) : Attribute
{
    public Type ModuleType { get; } = moduleType;
}

/// <summary>Finds, loads and coordinates the program's extension-table modules.</summary>
public static class CadModules
{
    /// <summary>
    /// Shared by every caller for the life of the process, and holds at most one instance per
    /// concrete module type.
    /// </summary>
    private static readonly List<ICadModule> _modules = [];
    /// <summary>
    /// Exposes the live list rather than a copy, so modules added later show up here.
    /// </summary>
    public static IReadOnlyList<ICadModule> Loaded => _modules;

    /// <summary>Add a module directly, for code compiled into the host program.</summary>
    public static void Add(ICadModule module)
    {
        lock (_modules)
        {
            // Duplicates are matched by exact runtime type. Loading the same assembly twice, or
            // adding a type by hand and again through its attribute, keeps the first instance. A
            // subclass counts as a different type.
            if (_modules.Any(m => m.GetType() == module.GetType()))
            {
                return;
            }

            _modules.Add(module);
        }
    }

    /// <summary>
    /// Search the program folder for every file named <c>*.Module.dll</c> or
    /// <c>&lt;folder&gt;/&lt;folder&gt;.dll</c> and use their export lists.
    /// </summary>
    public static List<string> LoadFrom(string directory)
    {
        List<string> loaded = [];
        if (!Directory.Exists(directory))
        {
            return loaded;
        }

        // Candidates are top-level *.Module.dll files first, then a DLL named after each subfolder
        // (folder Plots gives Plots/Plots.dll). A subfolder without that file is skipped.
        foreach (string path in Directory.EnumerateFiles(directory, "*.Module.dll").Concat(
                     Directory.EnumerateDirectories(directory)
                         .Select(d => Path.Combine(d, Path.GetFileName(d) + ".dll"))
                         .Where(File.Exists)))
        {
            try
            {
                // A file that fails to load adds a status line, and the loop continues with the
                // next path.
                loaded.AddRange(Load(Assembly.LoadFrom(path)));
            }
            catch (Exception error) when (Recoverable(error))
            {
                loaded.Add($"Module {Path.GetFileName(path)} not loaded: {Reason(error)}");
            }
        }

        return loaded;
    }

    public static List<string> Load(Assembly assembly)
    {
        List<string> status = [];
        foreach (CadModuleAttribute entry in assembly.GetCustomAttributes<CadModuleAttribute>())
        {
            try
            {
                // CreateInstance needs a public parameterless constructor. An exception thrown
                // inside that constructor arrives wrapped in TargetInvocationException, which
                // Reason unwraps.
                if (Activator.CreateInstance(entry.ModuleType) is ICadModule module)
                {
                    Add(module);
                    status.Add($"Module {module.Name} loaded.");
                }
                else
                {
                    status.Add($"Module type {entry.ModuleType.FullName} is not an {nameof(ICadModule)}.");
                }
            }
            catch (Exception error) when (Recoverable(error))
            {
                status.Add($"Module type {entry.ModuleType.FullName} not loaded: {Reason(error)}");
            }
        }

        return status;
    }

    // A module fault is caught where it happens, so one broken module is reported and skipped
    // while CAD and every other module keep running. Only errors that no catch-and-continue
    // could survive are left to propagate.
    internal static bool Recoverable(Exception error) =>
        error is not OutOfMemoryException and not InsufficientExecutionStackException
            and not AccessViolationException;

    /// <summary>
    /// Unwraps one level, so the message comes from the module's own code rather than from the
    /// reflection wrapper.
    /// </summary>
    private static string Reason(Exception error) =>
        (error is TargetInvocationException { InnerException: { } inner } ? inner : error).Message;

    internal static void RegisterAll(CadCommandRegistry registry)
    {
        foreach (ICadModule module in _modules)
        {
            try
            {
                module.Register(registry);
            }
            catch (Exception error) when (Recoverable(error))
            {
                CadSessionLog.Write("Modules", Name(module) + ": commands not registered: " + Reason(error), null);
            }
        }
    }

    private static string Name(ICadModule module)
    {
        try
        {
            return module.Name;
        }
        catch (Exception error) when (Recoverable(error))
        {
            // Name is module code and can throw, so the type name is used in the log line instead.
            return module.GetType().FullName ?? nameof(module);
        }
    }

    internal static string? TypeName(CadEntity entity)
    {
        foreach (ICadModule module in _modules)
        {
            try
            {
                // The first module that returns a non-null name wins. A module that throws is
                // skipped silently, and the next one is asked.
                if (module.TypeName(entity) is { } name)
                {
                    return name;
                }
            }
            catch (Exception error) when (Recoverable(error))
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first module, in load order, whose categories include the given one, or null if
    /// none does.
    /// </summary>
    internal static ICadModule? OwnerOf(string category) =>
        _modules.FirstOrDefault(m => m.PropertyCategories.Contains(category));

    internal static IEnumerable<CadPropertyRow> PropertyRows(CadDocument document, IReadOnlyList<CadEntity> entities)
    {
        foreach (ICadModule module in _modules)
        {
            IReadOnlyList<CadPropertyRow> rows;
            try
            {
                rows = module.PropertyRows(document, entities);
            }
            catch (Exception error) when (Recoverable(error))
            {
                // A failing module contributes no rows, but the other modules still contribute
                // theirs. Because this is an iterator, nothing runs until the caller enumerates
                // it.
                rows = [];
            }

            foreach (CadPropertyRow row in rows)
            {
                yield return row;
            }
        }
    }

    internal static void BeforeCommand(CadEditor editor)
    {
        foreach (ICadModule module in _modules)
        {
            try
            {
                module.BeforeCommand(editor);
            }
            catch (Exception error) when (Recoverable(error))
            {
                // The log gets the full exception text with its stack trace, while the editor
                // shows only the message.
                CadSessionLog.Write("Modules", Name(module) + ": " + error, null);
                editor.Report(Name(module) + ": " + error.Message);
            }
        }
    }

    internal static void AfterEdit(CadCommandContext context, Action<string> report)
    {
        foreach (ICadModule module in _modules)
        {
            try
            {
                // Every module sees the same context, in load order. Errors go to the caller's
                // report delegate rather than to an editor.
                module.AfterEdit(context);
            }
            catch (Exception error) when (Recoverable(error))
            {
                CadSessionLog.Write("Modules", Name(module) + ": " + error, null);
                report(Name(module) + ": " + error.Message);
            }
        }
    }
}
