/*
 * Parses dialog-definition source text into a CadDclDocument of named dialog tile trees, enforcing
 * limits on size, nesting depth, tile count and dialog count along the way. The static entry point
 * creates a private Reader that moves a single character cursor through the text. The lexing
 * helpers Skip, Identifier, Scalar, Need and Peek each advance that shared offset, while ReadTile
 * recurses over nested tiles and a running tile counter spans the whole document. The applications
 * flag enables a more permissive mode with extra tile types, aliases, named prototypes, more
 * button-row macros and a larger tile limit, and it drops or keeps raw any invalid attributes
 * instead of rejecting them.
 */
namespace MitaNia.Core;

/// <summary>
/// Reads the supported subset of DCL.
/// </summary>
public static class CadDclParser
{
    /// <summary>
    /// Limits for input length, tiles per document in strict mode, nesting depth, and dialogs in
    /// strict mode; applications mode raises the tile and dialog limits inside Reader.
    /// </summary>
    public const int MaximumSourceCharacters = 262_144;
    public const int MaximumTiles = 512;
    public const int MaximumDepth = 32;
    public const int MaximumDialogs = 32;

    /// <summary>
    /// Strict-mode overload: applications mode stays off.
    /// </summary>
    public static CadDclDocument Parse(string source, CancellationToken cancellationToken = default) => Parse(source, cancellationToken, false);

    public static CadDclDocument Parse(string source, CancellationToken cancellationToken, bool applications)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Each call uses a fresh Reader, so the cursor, tile count and prototypes never carry over
        // between parses.
        return new Reader(source, cancellationToken, applications).Parse();
    }

    /// <summary>
    /// Tile types accepted in both modes; Containers lists the ones allowed to hold child tiles,
    /// and Common lists attributes that any type may carry.
    /// </summary>
    internal static readonly HashSet<string> Types = new(StringComparer.Ordinal)
        {"dialog", "row", "column", "boxed_row", "boxed_column", "text", "edit_box", "toggle", "button", "list_box", "popup_list", "image", "spacer"};
    private static readonly HashSet<string> Containers = new(StringComparer.Ordinal)
        { "dialog", "row", "column", "boxed_row", "boxed_column" };
    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
        { "key", "width", "height", "fixed_width", "fixed_height", "alignment" };
    /// <summary>
    /// Active holds the extra attributes for interactive tiles, and Booleans lists attributes whose
    /// value must be exactly true or false.
    /// </summary>
    private static readonly HashSet<string> Active = new(StringComparer.Ordinal)
        { "is_enabled", "is_tab_stop", "action" };
    private static readonly HashSet<string> Booleans = new(StringComparer.Ordinal)
        { "fixed_width", "fixed_height", "is_enabled", "is_tab_stop", "is_default", "is_cancel", "multiple_select", "is_bold" };
    /// <summary>
    /// Consulted only in applications mode: these types become known, and the radio clusters also
    /// count as containers.
    /// </summary>
    internal static readonly HashSet<string> ApplicationTypes = new(StringComparer.Ordinal)
    {
        "radio_button", "radio_row", "radio_column", "boxed_radio_row",
        "boxed_radio_column", "slider", "image_button",
    };
    internal static readonly HashSet<string> RadioClusters = new(StringComparer.Ordinal)
        { "radio_row", "radio_column", "boxed_radio_row", "boxed_radio_column" };
    /// <summary>
    /// Applications mode only: alternative type names resolved to a core type before validation,
    /// e.g. a tile declared as paragraph is stored as a column.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["paragraph"] = "column", ["concatenation"] = "row", ["text_part"] = "text", ["text_25"] = "text",
        ["spacer_0"] = "spacer", ["spacer_1"] = "spacer", ["edit_box_12"] = "edit_box", ["edit12_box"] = "edit_box",
        ["retirement_button"] = "button", ["image_block"] = "image",
    };

    private sealed class Reader
    {
        private string text;
        private readonly CancellationToken cancellation;
        private readonly bool applications;
        /// <summary>
        /// offset is the shared read cursor into text; tiles counts every tile parsed or inherited
        /// across the whole document, not per dialog, so prototypes and earlier dialogs use up the
        /// same budget.
        /// </summary>
        private int offset, tiles;
        /// <summary>
        /// Named tiles declared at top level in applications mode; a later tile whose type names
        /// one inherits its type, attributes and children.
        /// </summary>
        private readonly Dictionary<string, CadDclTile> prototypes;

        public Reader(string source, CancellationToken token, bool applications)
        { text = source; cancellation = token; this.applications = applications; prototypes = new(StringComparer.Ordinal); }
        /// <summary>
        /// Applications mode allows 4096 tiles instead of MaximumTiles.
        /// </summary>
        private int TileLimit => applications ? 4096 : MaximumTiles;
        /// <summary>
        /// A type is known if it is a core type or, in applications mode, one of the extra types.
        /// </summary>
        private bool Known(string type) => Types.Contains(type) || applications && ApplicationTypes.Contains(type);
        private bool Container(string type) => Containers.Contains(type) || applications && RadioClusters.Contains(type);

        /// <summary>
        /// Positions are reported one-based: an error raised at offset 0 reports character 1.
        /// </summary>
        private CadLispException Error(string reason)
            => new($"DCL at character {offset + 1}: {reason}");

        private void Check() => cancellation.ThrowIfCancellationRequested();

        internal CadDclDocument Parse()
        {
            // Checked before any reading, so oversize input fails without being scanned.
            if (text.Length > MaximumSourceCharacters)
                throw Error("The source exceeds the 262144-character limit.");

            var dialogs = new Dictionary<string, CadDclTile>(StringComparer.Ordinal);
            Skip();
            while (offset < text.Length)
            {
                Check();
                // Applications mode consumes an at-sign directive, its identifier and one value,
                // and then ignores it.
                if (applications && Peek('@'))
                {
                    offset++;
                    Identifier();
                    Scalar();
                    Skip();
                    continue;
                }
                string name = Identifier();
                Need(':');
                string type = Identifier();
                // A definition is a dialog if its type is dialog or, in applications mode, a
                // prototype whose resolved type is dialog; anything else becomes a prototype or an
                // error.
                if (type != "dialog" && !(applications && prototypes.GetValueOrDefault(type)?.Type == "dialog"))
                {
                    if (!applications)
                        throw Error("Root definitions must be dialogs; prototypes are not supported.");
                    // Definitions of unrecognised types are skipped as a balanced block rather
                    // than rejected.
                    if (!Known(type) && !prototypes.ContainsKey(type)
                        && !Aliases.ContainsKey(type) && type != "errtile")
                    { SkipBlock(); continue; }
                    // Redeclaring a prototype name replaces the earlier one, though both still
                    // count against the tile limit.
                    prototypes[name] = ReadTile(type, 0);
                    Skip();
                    if (Peek(';')) offset++;
                    Skip();
                    continue;
                }
                // Strict mode allows 32 dialogs, applications mode four times as many.
                if (dialogs.Count >= (applications ? MaximumDialogs * 4 : MaximumDialogs)) throw Error("The limit of 32 dialog definitions was reached.");
                var root = ReadTile(type, 0);
                // In applications mode a repeated dialog name replaces the earlier tree; strict
                // mode rejects it.
                if (!dialogs.TryAdd(name, root))
                {
                    if (applications)
                    {
                        dialogs[name] = root;
                    }
                    else
                    {
                        throw Error("Dialog duplicat: " + name + ".");
                    }
                }
                // Keys are checked per dialog; prototypes are never checked on their own, only
                // once inherited into a dialog.
                ValidateKeys(root);
                Skip();
                if (Peek(';')) offset++;
                Skip();
            }
            // Prototypes alone are not enough; at least one dialog must be defined.
            if (dialogs.Count == 0) throw Error("The source defines no dialog.");
            return new CadDclDocument(dialogs, text.Length);
        }

        /// <summary>
        /// Reads one tile after its type name has been consumed: either a bare semicolon or a
        /// braced body of attributes, child tiles and macros. Depth starts at 0 for the dialog, so
        /// a tile may sit up to 32 levels below it.
        /// </summary>
        private CadDclTile ReadTile(string type, int depth)
        {
            Check();
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            var children = new List<CadDclTile>();
            if (applications)
            {
                // Inherited children are already built, so Charge walks them to count them against
                // the tile and depth limits; the prototype's attributes are copied first so that
                // the body can override them.
                if (prototypes.TryGetValue(type, out var prototype))
                {
                    type = prototype.Type;
                    foreach (var pair in prototype.Attributes) attributes[pair.Key] = pair.Value;
                    foreach (var inherited in prototype.Children) Charge(inherited, depth + 1);
                    children.AddRange(prototype.Children);
                }
                else if (type == "errtile")
                {
                    // errtile provides an empty message field keyed "error".
                    type = "text"; attributes["key"] = "error"; attributes["label"] = "";
                }
                else if (Aliases.TryGetValue(type, out var alias)) type = alias;
            }
            // Resolution happens before this check, so an alias or prototype is validated by its
            // resolved type.
            if (!Known(type)) throw Error("Element DCL nesuportat: " + type + ".");
            // Each tile increments the shared counter; with strict limits the 513th tile in the
            // document fails.
            if (depth > MaximumDepth || ++tiles > TileLimit)
                throw Error("The DCL depth/tile limit was exceeded.");

            Skip();
            // A tile written as a type followed by a semicolon has no body and keeps only
            // inherited content.
            if (Peek(';'))
            {
                offset++;
                return new CadDclTile(type, attributes, children);
            }
            Need('{');
            while (true)
            {
                Check();
                Skip();
                if (Peek('}'))
                {
                    offset++;
                    break;
                }
                // Reached only when the text ends before the closing brace.
                if (offset >= text.Length) throw Error("Tile without a closing brace.");
                // The colon-type form declares an anonymous child; only container tiles accept it,
                // and a dialog can never be nested.
                if (Peek(':'))
                {
                    offset++;
                    string childType = Identifier();
                    if (!Container(type) || childType == "dialog")
                        throw Error("This tile cannot contain child tiles.");
                    children.Add(ReadTile(childType, depth + 1));
                    continue;
                }
                string name = Identifier();
                Skip();
                if (Peek('='))
                {
                    offset++;
                    string value = Scalar();
                    Need(';');
                    // Strict mode keeps the normalised value and rejects a repeated attribute
                    // below; applications mode lets a later assignment overwrite an earlier or
                    // inherited one.
                    if (!applications) value = ValidateAttribute(type, name, value);
                    else
                    {
                        try { attributes[name] = ValidateAttribute(type, name, value); }
                        catch (CadLispException)
                        {
                            // An invalid value is kept unvalidated only for these names, and any
                            // other invalid attribute is silently dropped: a label on a row keeps
                            // its raw text, while width = 900 on a button disappears.
                            if (name is "key" or "label" or "value" or "list"
                                or "action" or "layout" or "min_value" or "max_value" or "small_increment"
                                or "big_increment" or "mnemonic") attributes[name] = value;
                        }
                        continue;
                    }
                    if (!attributes.TryAdd(name, value)) throw Error("Duplicate attribute: " + name + ".");
                    continue;
                }
                // A bare name not followed by an equals sign is a child reference: it is tried
                // first as a macro, and otherwise read as a tile of that type.
                if (!Container(type)) throw Error("The tile cannot contain children.");
                var macro = Macro(name);
                if (macro is not null)
                {
                    Need(';');
                    // A macro is charged a fixed six tiles however many it expands to, and its
                    // children add no depth.
                    tiles += 6;
                    if (tiles > TileLimit) throw Error("The macro exceeds the DCL tile limit.");
                    children.AddRange(macro);
                }
                else
                {
                    children.Add(ReadTile(name, depth + 1));
                }
            }
            // Image dimensions are checked again after the body is read: width, height and
            // aspect_ratio must be positive, and height at most 256; applications mode removes an
            // offending value, while strict mode fails.
            if (type == "image")
            {
                foreach (string dimension in new[] { "width", "height", "aspect_ratio" })
                    if (attributes.TryGetValue(dimension, out string? raw)
                        && (double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture) <= 0
                            || dimension == "height" && double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture) > 256))
                    {
                        if (applications) attributes.Remove(dimension);
                        else throw Error("Image dimensions and aspect_ratio must be positive; height ≤ 256 keeps the 4096 virtual pixel limit.");
                    }
            }
            return new CadDclTile(type, attributes, children);
        }

        /// <summary>
        /// Counts an inherited tile and its descendants exactly as ReadTile counts parsed ones,
        /// with the same depth and tile checks.
        /// </summary>
        private void Charge(CadDclTile tile, int depth)
        {
            Check();
            if (depth > MaximumDepth || ++tiles > TileLimit)
                throw Error("The DCL depth/tile limit was exceeded.");
            foreach (var child in tile.Children) Charge(child, depth + 1);
        }

        /// <summary>
        /// Returns the tiles a named macro expands to, or null when the name is not a macro so that
        /// the caller reads it as a tile. ok_cancel works in both modes, the other names only in
        /// applications mode, and each call builds new tile objects.
        /// </summary>
        private List<CadDclTile>? Macro(string name)
        {
            // Normal DCL macros; local productivity aliases below stay
            // available behind the same explicit Applications-mode boundary.
            if (name == "ok_cancel")
                return new() { Row(Button("accept", "OK", "is_default"), Button("cancel", "Cancel", "is_cancel")) };
            if (!applications) return null;
            return name switch
            {
                "ok_only" => new() { Row(Button("accept", "OK", "is_default")) },
                "ok_cancel_help" => new() { Row(Button("accept", "OK", "is_default"), Button("cancel", "Cancel", "is_cancel"), Button("help", "Help")) },
                "ok_cancel_help_info" => new() { Row(Button("accept", "OK", "is_default"), Button("cancel", "Cancel", "is_cancel"), Button("help", "Help"), Button("info", "Info…")) },
                "ok_cancel_help_errtile" => new() { Row(Button("accept", "OK", "is_default"), Button("cancel", "Cancel", "is_cancel"), Button("help", "Help")), ErrorTile() },
                "errtile" => new() { ErrorTile() },
                _ => null,
            };
        }

        /// <summary>
        /// Builds a text tile keyed error with an empty label, the same shape that errtile resolves
        /// to in ReadTile.
        /// </summary>
        private static CadDclTile ErrorTile()
            => new("text", new Dictionary<string, string>
            {
                ["key"] = "error",
                ["label"] = "",
            }, new List<CadDclTile>());

        /// <summary>
        /// Walks a whole dialog tree: every key must be 1 to 128 characters, contain no control
        /// characters and be unique within the dialog. The key rules apply in both modes, but the
        /// default/cancel count and the initial_focus check apply only in strict mode.
        /// </summary>
        private void ValidateKeys(CadDclTile root)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            int defaults = 0, cancels = 0;
            void Walk(CadDclTile tile)
            {
                Check();
                if (tile.Key is { } key && (key.Length == 0 || key.Length > 128
                    || key.Any(char.IsControl) || !keys.Add(key)))
                    throw Error("Empty, invalid or duplicate key: " + key + ".");
                // Only the literal value true counts, so is_default = false is not a second
                // default.
                if (tile.Attributes.GetValueOrDefault("is_default") == "true") defaults++;
                if (tile.Attributes.GetValueOrDefault("is_cancel") == "true") cancels++;
                foreach (var child in tile.Children) Walk(child);
            }
            Walk(root);
            if (defaults > 1 || cancels > 1)
            {
                if (!applications)
                    throw Error("At most one default button and one Cancel button are allowed.");
            }
            // initial_focus is compared against keys collected from the whole tree, so it may name
            // any tile in the dialog.
            if (root.Attributes.TryGetValue("initial_focus", out string? focus) && !keys.Contains(focus) && !applications)
                throw Error("initial_focus does not name an existing key.");
        }

        /// <summary>
        /// Decides first whether the attribute is allowed on the type, then checks the form of its
        /// value; the value is returned unchanged except for color names.
        /// </summary>
        private string ValidateAttribute(string type, string name, string value)
        {
            bool editLike = type is "edit_box" or "toggle" or "button" or "list_box" or "popup_list";
            if (!Common.Contains(name) && !(editLike && Active.Contains(name))
                && !(name == "label"
                    && type is not ("row" or "column" or "image" or "spacer"))
                && !(name == "value" && type is "text" or "edit_box" or "toggle" or "list_box" or "popup_list")
                && !(name == "initial_focus" && type == "dialog")
                && !((name is "is_default" or "is_cancel") && type == "button")
                && !((name is "password_char" or "edit_limit") && type == "edit_box")
                && !(name == "edit_width" && type is "edit_box" or "popup_list")
                && !(name == "multiple_select" && type == "list_box")
                && !(name == "list" && type is "list_box" or "popup_list")
                && !((name == "color" || name == "aspect_ratio") && type is "image" or "image_button")
                && !(name == "is_bold" && type == "text"))
                throw Error($"Unsupported attribute for {type}: {name}.");
            if (value.Length > 65536) throw Error("The attribute value exceeds 65536 characters.");
            if (Booleans.Contains(name) && value is not ("true" or "false")) throw Error(name + " needs true or false.");
            // Sizes are parsed with the invariant culture and accept exponents, so 1e2 passes as
            // 100, while 600, NaN or infinity fail.
            if ((name == "width" || name == "height" || name == "edit_width" || name == "aspect_ratio")
                && (!double.TryParse(value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out double size) || !double.IsFinite(size) || size < 0 || size > 512))
                throw Error(name + " needs a finite size between 0 and 512.");
            // NumberStyles.None rejects signs and spaces, so +5 and a space-led 5 fail, as do 0
            // and 70000.
            if (name == "edit_limit"
                && (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int limit) || limit is < 1 or > 65536))
                throw Error("edit_limit needs an integer between 1 and 65536.");
            if (name == "password_char" && value.Length != 1)
                throw Error("password_char needs a single character.");
            if (name == "alignment" && value is not ("left" or "right" or "centered" or "top" or "bottom"))
                throw Error("alignment nesuportat.");
            if (type == "toggle" && name == "value" && value is not ("0" or "1"))
                throw Error("The toggle value must be 0 or 1.");
            // Named colours are rewritten to their numeric form before the range check, so color =
            // red is stored as 1.
            if (name == "color")
            {
                value = value switch
                {
                    "black" => "0",
                    "red" => "1",
                    "yellow" => "2",
                    "green" => "3",
                    "cyan" => "4",
                    "blue" => "5",
                    "magenta" => "6",
                    "white" or "graphics_foreground" => "7",
                    "graphics_background" => "-2",
                    "dialog_background" => "-15",
                    "dialog_foreground" => "-16",
                    "dialog_line" => "-18",
                    _ => value,
                };
                if (!int.TryParse(
                        value,
                        System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int color) || !CadDclSession.IsColor(color))
                    throw Error("Unsupported image color; use ACI 0–255 or -2/-15/-16/-18.");
            }
            return value;
        }

        /// <summary>
        /// Reads one attribute value: either a quoted string with backslash escapes, or an unquoted
        /// run that ends at whitespace or at a colon, semicolon, brace or equals sign. In
        /// applications mode an unknown escape yields the escaped character itself, so a backslash
        /// before q gives q.
        /// </summary>
        private string Scalar()
        {
            Skip();
            if (offset >= text.Length) throw Error("Missing attribute value.");
            if (Peek('"'))
            {
                offset++;
                var value = new System.Text.StringBuilder();
                while (offset < text.Length)
                {
                    Check();
                    char c = text[offset++];
                    if (c == '"') return value.ToString();
                    if (c == '\\')
                    {
                        if (offset >= text.Length) throw Error("Escape incomplet.");
                        char escaped = text[offset++];
                        c = escaped switch
                        {
                            'n' => '\n', 'r' => '\r', 't' => '\t', '\\' => '\\', '"' => '"',
                            _ when applications => escaped,
                            _ => throw Error("Escape DCL nesuportat."),
                        };
                    }
                    value.Append(c);
                    // The limit counts decoded characters, so escapes count as one character each.
                    if (value.Length > 65536) throw Error("The DCL string is too long.");
                }
                throw Error("Unclosed DCL string.");
            }
            int start = offset;
            while (offset < text.Length && !char.IsWhiteSpace(text[offset]) && text[offset] is not (':' or ';' or '{' or '}' or '='))
            {
                Check();
                offset++;
            }
            // An empty unquoted run, such as width = ; with nothing in between, is an error.
            if (start == offset) throw Error("Invalid attribute value.");
            return text[start..offset];
        }

        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits and underscores, where
        /// char.IsLetter admits any Unicode letter; a run over 128 characters fails only after it
        /// has been fully consumed.
        /// </summary>
        private string Identifier()
        {
            Skip();
            int start = offset;
            if (offset >= text.Length || (!char.IsLetter(text[offset]) && text[offset] != '_'))
                throw Error("Identificator DCL invalid.");
            offset++;
            while (offset < text.Length && (char.IsLetterOrDigit(text[offset]) || text[offset] == '_')) offset++;
            if (offset - start > 128) throw Error("Identificator DCL prea lung.");
            return text[start..offset];
        }

        /// <summary>
        /// Skips an unsupported definition, either a name and type ended by a semicolon or a braced
        /// body matched by depth, where braces inside quoted strings are ignored and a backslash
        /// skips the next character. A trailing semicolon is also consumed.
        /// </summary>
        private void SkipBlock()
        {
            Skip();
            if (Peek(';')) { offset++; Skip(); return; }
            Need('{');
            int depth = 1;
            while (offset < text.Length && depth > 0)
            {
                Check();
                char c = text[offset++];
                if (c == '"')
                {
                    while (offset < text.Length && text[offset] != '"')
                    {
                        if (text[offset] == '\\') offset++;
                        offset++;
                    }
                    offset++;
                }
                else if (c == '{') depth++;
                else if (c == '}') depth--;
            }
            if (depth > 0) throw Error("Tile without a closing brace.");
            Skip();
            if (Peek(';')) offset++;
            Skip();
        }

        private bool Peek(char character) => offset < text.Length && text[offset] == character;
        /// <summary>
        /// Skips whitespace and comments before requiring the character, unlike Peek, which looks
        /// only at the current position.
        /// </summary>
        private void Need(char character)
        {
            Skip();
            if (!Peek(character)) throw Error($"'{character}' expected.");
            offset++;
        }

        /// <summary>
        /// Advances past whitespace, line comments and block comments in any mix; an unclosed block
        /// comment fails.
        /// </summary>
        private void Skip()
        {
            while (offset < text.Length)
            {
                Check();
                if (char.IsWhiteSpace(text[offset])) { offset++; continue; }
                if (offset + 1 < text.Length && text[offset] == '/' && text[offset + 1] == '/')
                {
                    offset += 2;
                    while (offset < text.Length && text[offset] is not ('\n' or '\r')) { Check(); offset++; }
                    continue;
                }
                if (offset + 1 < text.Length && text[offset] == '/' && text[offset + 1] == '*')
                {
                    offset += 2;
                    while (offset + 1 < text.Length && (text[offset] != '*' || text[offset + 1] != '/')) { Check(); offset++; }
                    if (offset + 1 >= text.Length) throw Error("Unclosed DCL comment.");
                    offset += 2;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// role names a boolean attribute, such as is_default, which is set to true.
        /// </summary>
        internal static CadDclTile Button(
            string key, string label, string? role = null)
        {
            var attributes = new Dictionary<string, string>
            {
                ["key"] = key,
                ["label"] = label,
            };
            if (role is not null) attributes[role] = "true";
            return new CadDclTile("button", attributes, new List<CadDclTile>());
        }
        /// <summary>
        /// Wraps the given buttons in a row that has no attributes.
        /// </summary>
        internal static CadDclTile Row(params CadDclTile[] buttons)
            => new("row", new Dictionary<string, string>(), buttons.ToList());
    }
}
