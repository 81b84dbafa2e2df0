/*
 * Reads, edits and writes a sheet set stored as XML that is byte-scrambled on disk. Load decodes
 * and checks the text, Create builds a minimal new tree, and every later read or edit works
 * directly on the one XDocument held in Xml, so changes show up at once in Sheets, Find and the
 * properties. Sheets walks the tree to produce CadSheet records that keep a reference to their
 * XElement, which Rename and AddSheet use to reach the live node. Nothing reaches disk until Save
 * encodes the whole tree again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MitaNia.Core
{
    /// <summary>
    /// One sheet in a sheet set: its number and title, the drawing file that holds it,
    /// and the layout tab inside that file.
    /// </summary>
    public sealed record CadSheet(
        string Subset, string Number, string Title, string Description,
        string File, string Layout, XElement Element);

    /// <summary>
    /// A sheet set (.dst/.dxx), kept as the Sheet Set Manager's XML.
    ///
    /// The file is encoded byte by byte on disk: 17 is added to each byte, which is
    /// then XORed with 0x9D. Saving bumps FileRevision.
    /// </summary>
    public sealed class CadSheetSet
    {
        /// <summary>
        /// Fixed clsid values stamped on new elements; Create, Subset and AddSheet copy the
        /// matching one onto each element kind they build.
        /// </summary>
        private const string SheetClass = "g16A07941-BC15-4D48-A880-9D5A211D5065";
        private const string SubsetClass = "g076D548F-B0F5-4FE1-B35D-7F7B73B8D322";
        private const string LayoutClass = "g94910E94-4FCA-427C-B6ED-2EC9E1C900C7";
        private const string ViewsClass = "gF40F931B-64BC-4B90-9FC8-A11A77D6815B";
        private const string DatabaseClass = "g2162C6B6-0CE4-40E8-912B-46F59DFDF826";
        private const string SetClass = "gB20534F2-0978-418C-8D14-2E6928A077ED";

        public XDocument Xml { get; }
        public string Path { get; set; }

        public CadSheetSet(XDocument xml, string path) { Xml = xml; Path = path; }

        /// <summary>The sheet set this drawing is linked to, if any.</summary>
        public static CadSheetSet? Current { get; set; }

        // -- encoding --

        public static byte[] Encode(string xml)
            => Encoding.UTF8.GetBytes(xml).Select(p => (byte)(((p + 17) & 0xFF) ^ 0x9D)).ToArray();

        /// <summary>
        /// Undoes Encode step by step in reverse order: XOR first, then subtract 17 modulo 256. For
        /// '&lt;' (0x3C), Encode gives 0x3C+17=0x4D, then 0x4D^0x9D=0xD0; Decode gives
        /// 0xD0^0x9D=0x4D, then 0x4D-17=0x3C.
        /// </summary>
        public static string Decode(byte[] data)
            => Encoding.UTF8.GetString(data.Select(c => (byte)(((c ^ 0x9D) - 17) & 0xFF)).ToArray());

        public static CadSheetSet Load(string path)
        {
            var text = Decode(File.ReadAllBytes(path));
            // Decoding never fails, so a file in another format comes out as garbage; this prefix
            // check, done after trimming leading whitespace, is what rejects it before XML
            // parsing.
            if (!text.TrimStart().StartsWith("<?xml", StringComparison.Ordinal)
                && !text.TrimStart().StartsWith("<AcSmDatabase", StringComparison.Ordinal))
                throw new InvalidDataException("Not a sheet set data file.");
            return new CadSheetSet(XDocument.Parse(text), path);
        }

        public void Save(string? path = null)
        {
            // Path is updated before writing, so a failed write still leaves the new path in
            // place.
            Path = path ?? Path;
            var revision = Xml.Root.Elements("AcSmProp").FirstOrDefault(p => (string?)p.Attribute("propname") == "FileRevision");
            // The revision goes up only when the property exists and holds an integer; otherwise
            // it is left as it was and the save still proceeds.
            if (revision is not null && int.TryParse(revision.Value, out var number))
                revision.Value = (number + 1).ToString(CultureInfo.InvariantCulture);
            // The declaration is prepended by hand because only the root is serialized, and
            // without formatting, so no whitespace text is added to the stored XML.
            var text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + Xml.Root!.ToString(SaveOptions.DisableFormatting);
            File.WriteAllBytes(Path, Encode(text));
        }

        // -- building --

        private static string Id() => "g" + Guid.NewGuid().ToString().ToUpperInvariant();

        private static XElement Prop(string name, string value, int vt = 8)
            => new("AcSmProp", new XAttribute("propname", name), new XAttribute("vt", vt), value);

        /// <summary>A new, empty sheet set with the given name and description.</summary>
        public static CadSheetSet Create(string path, string name, string description)
        {
            // FileRevision starts at "0", so the first Save writes "1".
            var set = new XElement("AcSmSheetSet",
                new XAttribute("clsid", SetClass), new XAttribute("ID", Id()),
                new XAttribute("propname", "SheetSet"), new XAttribute("vt", 13),
                Prop("Desc", description), Prop("Name", name));
            var root = new XElement("AcSmDatabase",
                new XAttribute("clsid", DatabaseClass), new XAttribute("ID", Id()),
                Prop("DbFingerPrint", Id()), Prop("DbVersion", "1.1"),
                Prop("FileRevision", "0", 3),
                set);
            return new CadSheetSet(new XDocument(root), path);
        }

        public XElement SetElement => Xml.Root!.Element("AcSmSheetSet")!;

        /// <summary>
        /// Returns the text of the first AcSmProp with this propname, or "" when the element is
        /// null or has no such property.
        /// </summary>
        private static string PropOf(XElement? e, string name)
            => e?.Elements("AcSmProp").FirstOrDefault(p => (string?)p.Attribute("propname") == name)?.Value ?? "";

        /// <summary>
        /// Adds a missing property with the default vt 8 rather than failing, so setters and Rename
        /// work on elements that lack it.
        /// </summary>
        private static void SetProp(XElement e, string name, string value)
        {
            var prop = e.Elements("AcSmProp").FirstOrDefault(x => (string?)x.Attribute("propname") == name);
            if (prop is null) e.Add(Prop(name, value));
            else prop.Value = value;
        }

        public string Name { get => PropOf(SetElement, "Name"); set => SetProp(SetElement, "Name", value); }
        public string Description { get => PropOf(SetElement, "Desc"); set => SetProp(SetElement, "Desc", value); }
        /// <summary>
        /// An empty stored value reads back as null, and assigning null stores "", so the two
        /// round-trip.
        /// </summary>
        public string? DefaultTemplate { get => PropOf(SetElement, "DefaultTemplate") is { Length: > 0 } t ? t : null; set => SetProp(SetElement, "DefaultTemplate", value ?? ""); }
        public string? ReferenceDrawing { get => PropOf(SetElement, "ReferenceDrawing") is { Length: > 0 } t ? t : null; set => SetProp(SetElement, "ReferenceDrawing", value ?? ""); }

        /// <summary>
        /// Descendants, not Elements, so nested subsets are included in this sequence and in
        /// Subset's name lookup.
        /// </summary>
        public IEnumerable<XElement> Subsets => SetElement.Descendants("AcSmSubset");
        public static string SubsetName(XElement subset) => PropOf(subset, "Name");

        /// <summary>
        /// Every sheet in the set, with the drawing file that holds it. Sheets nested in
        /// subsets keep the subset path as their <see cref="CadSheet.Subset" />.
        /// </summary>
        public List<CadSheet> Sheets()
        {
            var result = new List<CadSheet>();
            // Recursive walk that keeps document order and carries the subset path down, joined
            // with "/": a sheet in subset "Plans" inside "Arch" gets "Arch/Plans", and a sheet
            // directly under the set gets "".
            void Walk(XElement container, string subset)
            {
                foreach (var child in container.Elements())
                {
                    if (child.Name == "AcSmSheet")
                    {
                        var reference = child.Element("AcSmAcDbLayoutReference");
                        // A sheet without a layout reference still appears, with empty File and
                        // Layout.
                        var file = reference is null ? "" : ResolveFile(reference);
                        result.Add(new CadSheet(subset, PropOf(child, "Number"), PropOf(child, "Title"), PropOf(child, "Desc"),
                                                file, reference is null ? "" : PropOf(reference, "Name"), child));
                    }
                    else if (child.Name == "AcSmSubset")
                    {
                        Walk(child, subset.Length == 0 ? SubsetName(child) : subset + "/" + SubsetName(child));
                    }
                }
            }
            Walk(SetElement, "");
            return result;
        }

        /// <summary>
        /// Tries, in order: the stored absolute path; the relative path resolved against the set
        /// file's folder; the absolute path's file name in that folder. For FileName C:\old\a.dwg
        /// with the set now in D:\job, D:\job\a.dwg is found at the third step. If none exists, the
        /// unresolved absolute path, or else the relative one, is returned.
        /// </summary>
        private string ResolveFile(XElement reference)
        {
            var absolute = PropOf(reference, "FileName");
            var relative = PropOf(reference, "Relative_FileName");
            if (absolute.Length > 0 && System.IO.File.Exists(absolute)) return absolute;
            if (relative.Length > 0)
            {
                var beside = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? ".", relative));
                if (System.IO.File.Exists(beside)) return beside;
            }
            if (absolute.Length > 0)
            {
                var named = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? ".", System.IO.Path.GetFileName(absolute));
                if (System.IO.File.Exists(named)) return named;
            }
            return absolute.Length > 0 ? absolute : relative;
        }

        /// <summary>A sheet by number or by title.</summary>
        public CadSheet? Find(string numberOrTitle)
            => Sheets().FirstOrDefault(s => s.Number.Equals(numberOrTitle, StringComparison.OrdinalIgnoreCase))
               ?? Sheets().FirstOrDefault(s => s.Title.Equals(numberOrTitle, StringComparison.OrdinalIgnoreCase));

        /// <summary>The subset with this name, creating it if asked.</summary>
        public XElement Subset(string name, bool create)
        {
            // A blank name means the set itself, so sheets are added at top level.
            if (string.IsNullOrWhiteSpace(name)) return SetElement;
            var existing = Subsets.FirstOrDefault(s => SubsetName(s).Equals(name, StringComparison.OrdinalIgnoreCase));
            // The match is case-insensitive across nested subsets too; with create false and no
            // match, the set element is returned rather than null, whereas a new subset is always
            // added at top level.
            if (existing is not null || !create) return existing ?? SetElement;
            var added = new XElement("AcSmSubset",
                new XAttribute("clsid", SubsetClass), new XAttribute("ID", Id()),
                Prop("Desc", ""), Prop("Name", name));
            SetElement.Add(added);
            return added;
        }

        /// <summary>Adds a sheet that points at a layout in a drawing file.</summary>
        public CadSheet AddSheet(string subset, string number, string title, string file, string layout,
                                 string description = "")
        {
            // Both paths are made full first so a relative Path or file still gives a correct
            // result: set C:\p\a.dst and file C:\p\dwg\s1.dwg give "dwg\s1.dwg", which the next
            // line turns into ".\dwg\s1.dwg"; "..\x" paths already start with '.' and stay as they
            // are.
            var relative = System.IO.Path.GetRelativePath(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)) ?? ".", System.IO.Path.GetFullPath(file));
            if (!relative.StartsWith('.')) relative = ".\\" + relative;
            var element = new XElement("AcSmSheet",
                new XAttribute("clsid", SheetClass), new XAttribute("ID", Id()),
                new XElement("AcSmAcDbLayoutReference",
                    new XAttribute("clsid", LayoutClass), new XAttribute("ID", Id()),
                    new XAttribute("propname", "Layout"), new XAttribute("vt", 13),
                    Prop("AcDbHandle", ""), Prop("FileName", System.IO.Path.GetFullPath(file)), Prop("Name", layout),
                    Prop("Relative_FileName", relative)),
                Prop("Desc", description), Prop("Number", number),
                new XElement("AcSmSheetViews",
                    new XAttribute("clsid", ViewsClass), new XAttribute("ID", Id()),
                    new XAttribute("propname", "SheetViews"), new XAttribute("vt", 13)),
                Prop("Title", title));
            Subset(subset, true).Add(element);
            // Looks the new sheet up by node identity so the returned record carries the resolved
            // file and full subset path exactly as Sheets builds them.
            return Sheets().First(s => ReferenceEquals(s.Element, element));
        }

        /// <summary>
        /// A null argument leaves that field unchanged; the edit goes into the live XML through the
        /// record's Element and stays unsaved until Save.
        /// </summary>
        public static void Rename(CadSheet sheet, string? number, string? title)
        {
            if (number is not null) SetProp(sheet.Element, "Number", number);
            if (title is not null) SetProp(sheet.Element, "Title", title);
        }
    }
}
