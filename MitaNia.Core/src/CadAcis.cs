/*
 * Parses ACIS model data, either SAT text or the tagged binary form, into a flat list of typed
 * records whose fields are doubles, strings, pointers, booleans, points and nested subtypes. Read
 * picks the format from the first 15 bytes. Both readers walk the data once and fill Records in
 * file order, so an AcisPointer index refers to a position in Records. Subtype groups are
 * collected both inside their parent field list and in Subtypes; after parsing, Subtypes keeps
 * only those whose first field is not the string "ref".
 */
using System.Globalization;
using System.Text;

namespace MitaNia.Core;

/// <summary>
/// Record index reference; negative values such as $-1 count as null.
/// </summary>
public readonly record struct AcisPointer(int Index) { public bool IsNull => Index < 0; }
/// <summary>
/// Wraps a boolean field so it stays distinct from the numeric fields, which are all stored as
/// double.
/// </summary>
public readonly record struct AcisBool(bool Value);
/// <summary>
/// Field list of a nested group, delimited by braces in text or by SubtypeStart/SubtypeEnd tags in
/// binary.
/// </summary>
public sealed class AcisSubtype
{
    public AcisSubtype(List<object> fields){Fields=fields;}
    public List<object> Fields { get; }
}
public sealed class AcisRecord
{
    public AcisRecord(string type,List<object> fields){Type=type;Fields=fields;}
    public string Type{get;} public List<object> Fields{get;}
    /// <summary>
    /// Shows at most the first 12 fields.
    /// </summary>
    public override string ToString()=>Type+" "+string.Join(" ",Fields.Take(12));
}
public sealed class CadAcisFile
{
    private const byte Char = 2;
    private const byte Short = 3;
    private const byte Long = 4;
    private const byte Float = 5;
    private const byte Double = 6;
    private const byte Str = 7;
    private const byte Str2 = 8;
    private const byte Str4 = 9;
    private const byte True = 10;
    private const byte False = 11;
    private const byte Pointer = 12;
    private const byte EntityType = 13;
    private const byte EntityTypeEx = 14;
    private const byte SubtypeStart = 15;
    private const byte SubtypeEnd = 16;
    private const byte RecordEnd = 17;
    private const byte Literal = 18;
    private const byte Location = 19;
    private const byte Direction = 20;
    private const byte Enum = 21;
    private const byte Vector2 = 22;
    private const byte Long64 = 23;

    /// <summary>
    /// Splits text on whitespace and returns '{', '}' and '#' as single-character tokens even when
    /// they touch other text.
    /// </summary>
    private sealed class Tokenizer(string text,int pos)
    {
        private int _pos=pos;
        public string? Next()
        {
            while(_pos<text.Length && char.IsWhiteSpace(text[_pos])) _pos++;
            if(_pos>=text.Length)return null;
            if(text[_pos]is '{' or '}' or '#'){return text[_pos++].ToString();}
            var start=_pos; while(_pos<text.Length && !char.IsWhiteSpace(text[_pos]) && text[_pos] is not '#' and not '{' and not '}')_pos++;
            return text[start.._pos];
        }
        public string Chars(int length)
        {
            if(_pos<text.Length && text[_pos]==' ')_pos++;
            var end=Math.Min(text.Length,_pos+length); var result=text[_pos..end]; _pos=end; return result;
        }
    }
    public int Version { get; set; } = 700;
    public string Product { get; set; } = "VectorCAD";
    public double Units { get; set; } = 1;
    public double ResAbs { get; set; } = 1e-6;
    public List<AcisRecord> Records { get; } = [];
    public List<AcisSubtype> Subtypes { get; } = [];

    /// <summary>
    /// Returns 1 for versions below 700 and 3 from 700 up; the default 700 gives 3.
    /// </summary>
    public int FieldOffset => Version < 700 ? 1 : 3;
    public static CadAcisFile Read(byte[] data)
    {
        var header=Encoding.ASCII.GetString(data,0,Math.Min(15,data.Length));
        // Data with neither binary signature is decoded as Latin-1 text, so every byte maps to one
        // character.
        return header.StartsWith("ACIS BinaryFile",StringComparison.Ordinal)||header.StartsWith("ASM BinaryFile",StringComparison.Ordinal)?ReadBinary(data):ReadText(Encoding.Latin1.GetString(data));
    }
    public static CadAcisFile ReadText(string text)
    {
        // Line returns the text up to the next newline with any trailing carriage return removed,
        // and moves pos past the newline.
        var file=new CadAcisFile(); var pos=0; string Line(){int i=text.IndexOf('\n',pos);if(i<0)i=text.Length;var r=text[pos..i].TrimEnd('\r');pos=Math.Min(text.Length,i+1);return r;}
        // The first number on the first header line is the version; a missing or non-numeric value
        // rejects the input.
        var header=Line().Split(' ',StringSplitOptions.RemoveEmptyEntries); if(header.Length==0||!int.TryParse(header[0],out var v)) throw new InvalidDataException("Not an ACIS SAT file."); file.Version=v;
        // The second line is kept whole as the product, and the third supplies units and the
        // absolute resolution when present.
        file.Product=Line(); var scale=Line().Split(' ',StringSplitOptions.RemoveEmptyEntries); if(scale.Length>0)file.Units=double.Parse(scale[0],CultureInfo.InvariantCulture); if(scale.Length>1)file.ResAbs=double.Parse(scale[1],CultureInfo.InvariantCulture);
        var tokens=new Tokenizer(text,pos);
        while(true){
            string? t=tokens.Next(); if(t is null or "End-of-ACIS-data" or "End-of-ASM-data")break;
            // A leading negative integer before the type is skipped, and the token after it
            // becomes the record type.
            if(t.StartsWith('-') && int.TryParse(t,out _))t=tokens.Next()??"";
            var stack=new Stack<List<object>>();var current=new List<object>();
            // '#' ends the record; '{' starts a subtype that is added to the current list and
            // becomes the target, and '}' returns to the parent, an unmatched '}' being ignored.
            while(true){var token=tokens.Next(); if(token is null or "#")break; if(token=="{"){var st=new AcisSubtype([]);file.Subtypes.Add(st);current.Add(st);stack.Push(current);current=st.Fields;} else if(token=="}"){current=stack.Count>0?stack.Pop():current;} else current.Add(Parse(token,tokens));}
            while(stack.Count>0) current=stack.Pop();
            // Unclosed subtypes are unwound so the record always gets its top-level field list.
            file.Records.Add(new(t,current));
        }
        file.Subtypes.RemoveAll(s=>s.Fields.Count>0 && s.Fields[0] is "ref");
        return file;
    }
    private static object Parse(string token,Tokenizer tokens)
    {
        // "$n" becomes a pointer, "@n" a counted string, a number a double, and anything else the
        // raw token; "$-1" gives AcisPointer(-1), and "forward" stays a string.
        if(token.StartsWith('$') && int.TryParse(token.AsSpan(1),NumberStyles.Integer,CultureInfo.InvariantCulture,out var p))return new AcisPointer(p);
        if(token.StartsWith('@') && int.TryParse(token.AsSpan(1),NumberStyles.Integer,CultureInfo.InvariantCulture,out var n))return tokens.Chars(n);
        if(double.TryParse(token,NumberStyles.Float,CultureInfo.InvariantCulture,out var d))return d; return token;
    }

    public static CadAcisFile ReadBinary(byte[] data)
    {
        // Reading starts just past the "BinaryFile" marker.
        var file=new CadAcisFile(); var pos=System.MemoryExtensions.IndexOf(data.AsSpan(),"BinaryFile"u8)+10;
        // One byte of value 52 is skipped if present; the first 32-bit integer is the version and
        // the next three are read and discarded.
        if(pos<data.Length && data[pos]==52)pos++; file.Version=I(); I(); I(); I();
        // Up to six tagged header values; index 0 is the product, 3 the units and 4 the
        // resolution, each used only if it has the expected type.
        var header=new List<object>(); for(var i=0;i<6 && pos<data.Length;i++)header.Add(Value(out _));
        if(header.Count>0 && header[0] is string product)file.Product=product; if(header.Count>3 && header[3] is double u)file.Units=u; if(header.Count>4 && header[4] is double a)file.ResAbs=a;
        while(pos<data.Length){
            // A type split into EntityTypeEx parts is joined with '-', so parts "plane" then
            // EntityType "surface" give "plane-surface".
            var sb=new StringBuilder();var fields=Value(out var tag); while(tag==EntityTypeEx){sb.Append((string)fields!).Append('-');fields=Value(out tag);} if(tag!=EntityType) throw new InvalidDataException("ACIS binary record without a type."); sb.Append((string)fields!);
            var type=sb.ToString(); if(type is "End-of-ACIS-data" or "End-of-ASM-data" or "end-of-ACIS-data" or "End-of-ACIS-History-Section") break;
            var stack=new Stack<List<object>>(); var cur=new List<object>();
            // Fields are read until RecordEnd, with SubtypeStart/SubtypeEnd nesting handled as in
            // the text reader.
            while(pos<data.Length){var v=Value(out var t); if(t==RecordEnd)break; if(t==SubtypeStart){var st=new AcisSubtype([]);file.Subtypes.Add(st);cur.Add(st);stack.Push(cur);cur=st.Fields;} else if(t==SubtypeEnd)cur=stack.Count>0?stack.Pop():cur; else cur.Add(v);}
            while(stack.Count>0)cur=stack.Pop(); file.Records.Add(new(type,cur));
        }
        file.Subtypes.RemoveAll(s=>s.Fields.Count>0 && s.Fields[0] is "ref"); return file;
        // Reads a 32-bit integer at pos and advances by 4.
        int I(){var r=BitConverter.ToInt32(data,pos);pos+=4;return r;}
        // Decodes one tagged value and advances pos; all integer and float kinds become double,
        // strings carry a 1-, 2- or 4-byte length prefix, locations and directions are three
        // doubles, Vector2 gets Z 0, and structure tags return the tag itself so the caller can
        // test it.
        object Value(out byte tag){tag=data[pos++];switch(tag){case Char:return (double)(sbyte)data[pos++];case Short:{var v=BitConverter.ToInt16(data,pos);pos+=2;return (double)v;}case Long or Enum:{var v=BitConverter.ToInt32(data,pos);pos+=4;return (double)v;}case Long64:{var v=BitConverter.ToInt64(data,pos);pos+=8;return (double)v;}case Float:{var v=BitConverter.ToSingle(data,pos);pos+=4;return (double)v;}case Double:{var v=BitConverter.ToDouble(data,pos);pos+=8;return v;}case Str or EntityType or EntityTypeEx or Literal:{var n=data[pos++];var v=Encoding.Latin1.GetString(data,pos,n);pos+=n;return v;}case Str2:{var n=BitConverter.ToUInt16(data,pos);pos+=2;var v=Encoding.Latin1.GetString(data,pos,n);pos+=n;return v;}case Str4:{var n=BitConverter.ToInt32(data,pos);pos+=4;var v=Encoding.Latin1.GetString(data,pos,n);pos+=n;return v;}case True:return new AcisBool(true);case False:return new AcisBool(false);case Pointer:return new AcisPointer(I());case Location or Direction:{var p=new CadPoint(BitConverter.ToDouble(data,pos),BitConverter.ToDouble(data,pos+8),BitConverter.ToDouble(data,pos+16));pos+=24;return p;}case Vector2:{var p=new CadPoint(BitConverter.ToDouble(data,pos),BitConverter.ToDouble(data,pos+8),0);pos+=16;return p;}case SubtypeStart or SubtypeEnd or RecordEnd:return tag;default:throw new InvalidDataException($"Unknown ACIS binary tag {tag} at {pos-1}.");}}
    }
}
