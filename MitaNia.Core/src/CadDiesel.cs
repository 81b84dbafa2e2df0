/*
 * Expands `$(name,arg,...)` macro calls found anywhere in a string and leaves other text
 * unchanged. Expand finds each `$(`, uses Matching to locate its closing parenthesis, and splits
 * the inner text on top-level commas with Split. It expands every piece recursively and passes
 * them to Call, which dispatches on the lowercased first piece. Because arguments are expanded
 * before the function runs, both branches of `if` are already evaluated. Failures are written into
 * the output as ` $(...) ` marker text rather than thrown.
 */
using System.Globalization;
using System.Text;
namespace MitaNia.Core;
public static class CadDiesel
{
    /// <summary>
    /// Depth limit shared by nested calls and `eval`, which bounds the recursion.
    /// </summary>
    private const int MaximumDepth=64;
    public static string Evaluate(string? expression,Func<string,string> getVariable, System.DateTime? now=null)
        =>Expand(expression??"",getVariable,now??System.DateTime.Now,0);
    private static string Expand(string text, Func<string,string> getVariable, System.DateTime now, int depth)
    {
        // Past the limit, the nested text is replaced by a marker instead of being expanded.
        if(depth>MaximumDepth)return " $(++) ";
        var output=new StringBuilder();
        for(int i=0;i<text.Length;i++)
        {
            if(text[i]=='$'&&i+1<text.Length&&text[i+1]=='(')
            {
                int end=Matching(text,i+1);
                // With no closing parenthesis, a marker is written and the rest of the text is
                // discarded.
                if(end<0){output.Append(" $(?) ");break;}
                // For "$(+,1,2)" the inner text "+,1,2" splits into ["+","1","2"]; each piece is
                // expanded one level deeper, so nested macros resolve first.
                var arguments=Split(text[(i+2)..end]).Select(a=>Expand(a,getVariable,now,depth+1)).ToArray();
                output.Append(Call(arguments,getVariable,now,depth));
                // The loop's increment then resumes just past the closing parenthesis.
                i=end;
            }
            else output.Append(text[i]);
        }
        return output.ToString();
    }
    private static int Matching(string text,int open)
    {
        int depth=0;bool quoted=false;
        for(int i=open;i<text.Length;i++)
        {
            // A double quote toggles quoting, so parentheses inside quotes do not change the depth
            // count.
            if(text[i]=='"')quoted=!quoted;
            else if(!quoted&&text[i]=='(')depth++;
            else if(!quoted&&text[i]==')'&&--depth==0)return i;
        }
        return -1;
    }
    private static List<string> Split(string inner)
    {
        var values=new List<string>();var current=new StringBuilder();int depth=0;bool quoted=false;
        // Only commas at depth 0 outside quotes separate arguments; quote characters themselves
        // are dropped, so "a,b" in quotes becomes the single argument a,b.
        foreach(var c in inner){if(c=='"')quoted=!quoted;else{if(!quoted&&c=='(')depth++;if(!quoted&&c==')')depth--;if(!quoted&&depth==0&&c==',')
        {values.Add(current.ToString());current.Clear();}else current.Append(c);}}
        // The list always has at least one element (empty input gives [""]), so Call can read
        // a[0].
        values.Add(current.ToString());return values;
    }
    private static string Call(string[] a,Func<string,string> getVariable,System.DateTime now,int depth)
    {
        string Arg(int i)=>i<a.Length?a[i]:"";
        // Missing or unparseable arguments read as 0, parsed with the invariant culture after
        // trimming.
        double Number(int i)=>double.TryParse(Arg(i).Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)?v:0;
        // Function names are case-insensitive, but argument text is only trimmed where Trim is
        // called.
        var name=a[0].Trim().ToLowerInvariant();
        return name switch
        {
            "getvar"=>getVariable(Arg(1).Trim())??"",
            "getenv"=>Environment.GetEnvironmentVariable(Arg(1).Trim())??"",
            "edtime"=>EditTime(Arg(1).Trim()=="0"?now:FromJulian(Number(1)),Arg(2)),
            "if"=>Number(1)!=0?Arg(2):Arg(3),
            "eq"=>(Arg(1)==Arg(2))?"1":"0",
            "="or"!="or"<"or">"or"<="or">="=>Compare(name,Number(1),Number(2))?"1":"0",
            "+"=>Formats(Enumerable.Range(1,a.Length-1).Select(Number).Sum()),
            "*"=>Formats(Enumerable.Range(1,a.Length-1).Aggregate(1.0,(p,i)=>p*Number(i))),
            "-"=>Formats(Enumerable.Range(2,Math.Max(0,a.Length-2)).Aggregate(Number(1),(p,i)=>p-Number(i))),
            "/"=>Enumerable.Range(2,Math.Max(0,a.Length-2)).Any(i=>Number(i)==0)?" $(/,??) ":Formats(Enumerable.Range(2,Math.Max(0,a.Length-2)).Aggregate(Number(1),(p,i)=>p/Number(i))),
            "and"=>Formats(Enumerable.Range(1,a.Length-1).Aggregate(-1L,(p,i)=>p&(long)Number(i))),
            "or"=>Formats(Enumerable.Range(1,a.Length-1).Aggregate(0L,(p,i)=>p|(long)Number(i))),
            "xor"=>Formats(Enumerable.Range(1,a.Length-1).Aggregate(0L,(p,i)=>p^(long)Number(i))),
            "fix"=>Formats(Math.Truncate(Number(1))),
            "rtos"=>Number(1).ToString("F"+((int)(a.Length>3?Number(3):4)).ToString(),CultureInfo.InvariantCulture),
            "angtos"=>(Number(1)*180/Math.PI).ToString("F"+((int)(a.Length>3?Number(3):0)).ToString(),CultureInfo.InvariantCulture),
            "upper"=>Arg(1).ToUpperInvariant(),
            "strlen"=>Arg(1).Length.ToString(CultureInfo.InvariantCulture),
            "substr"=>Substring(Arg(1),(int)Number(2),a.Length>3?(int)Number(3):null),
            "nth"=>Nth((int)Number(1),a),
            "index"=>Index(Arg(2),(int)Number(1)),
            "eval"=>Expand(Arg(1),getVariable,now,depth+1),
            "linelen"=>"80",
            _=>" $("+name+",??) "
        };
    }
    /// <summary>
    /// Subtracting 2400000.5 gives days since 1858-11-17; non-positive or out-of-range values fall
    /// back to the local now.
    /// </summary>
    private static DateTime FromJulian(double julian)=>julian>0&&julian-2400000.5>=(DateTime.MinValue-new DateTime(1858,11,17)).TotalDays&&julian-2400000.5<=(DateTime.MaxValue.Date-new DateTime(1858,11,17)).TotalDays?new DateTime(1858,11,17).AddDays(julian-2400000.5):DateTime.Now;
    private static string EditTime(DateTime time,string picture)
    {
        // Longer tokens come first so that FirstOrDefault prefers MONTH over MON, MO and M. Letter
        // tokens ignore case, while slash tokens match case exactly so the lowercase form yields
        // lowercase am/pm. MO is month and MM is minutes.
        string[] tokens={"MONTH","YYYY","DDDD","MSEC","AM/PM","am/pm","DDD","MON","A/P","a/p","DD","MO","YY","HH","MM","SS","D","M","H"};
        var output=new StringBuilder();
        for(int i=0;i<picture.Length;){
        var match=tokens.FirstOrDefault(t=>string.Compare(picture,i,t,0,t.Length,t.Contains('/')?StringComparison.Ordinal:StringComparison.OrdinalIgnoreCase)==0);
        if(match==null)output.Append(picture[i++]);
        else{var culture=CultureInfo.InvariantCulture;output.Append(match.ToUpperInvariant() switch
        {
        "MONTH"=>time.ToString("MMMM",culture),"YYYY"=>time.ToString("yyyy",culture),"DDDD"=>time.ToString("dddd",culture),
        "MSEC"=>time.ToString("fff",culture),"AM/PM"=>match=="am/pm"?time.ToString("tt",culture).ToLowerInvariant():time.ToString("tt",culture),
        "DDD"=>time.ToString("ddd",culture),"MON"=>time.ToString("MMM",culture),"A/P"=>match=="a/p"?time.ToString("tt",culture).Substring(0,1).ToLowerInvariant():time.ToString("tt",culture).Substring(0,1),
        "DD"=>time.ToString("dd",culture),"MO"=>time.ToString("MM",culture),"YY"=>time.ToString("yy",culture),"HH"=>time.ToString("HH",culture),
        "MM"=>time.ToString("mm",culture),"SS"=>time.ToString("ss",culture),"D"=>time.Day.ToString(culture),"M"=>time.Month.ToString(culture),_=>time.Hour.ToString(culture)});i+=match.Length;}}
        return output.ToString();
    }
    /// <summary>
    /// Prints up to eight decimals with trailing zeros dropped, e.g. 2.5 gives "2.5".
    /// </summary>
    internal static string Formats(double v)=>v.ToString("0.########",CultureInfo.InvariantCulture);
    internal static string Nth(int i,string[] a)=>i<0||i+2>=a.Length?"":a[i+2];
    internal static string Index(string list,int i){var l=list.Split(',');return i<0||i>=l.Length?"":l[i];}
    internal static string Bool(bool b)=>b?"1":"0";
    private static string Substring(string value,int start,int? count)
    {
        // Start is 1-based and values below 1 clamp to the first character; ("abcdef",2,3) gives
        // "bcd", and a negative count gives "".
        int index=Math.Max(1,start)-1;if(index>=value.Length)return "";
        int length=count.HasValue?Math.Clamp(count.Value,0,value.Length-index):value.Length-index;return value.Substring(index,length);
    }
    /// <summary>
    /// Any operator other than the first five falls through to &gt;=.
    /// </summary>
    private static bool Compare(string op,double a,double b)=>op switch{"="=>a==b,"!="=>a!=b,"<"=>a<b,">"=>a>b,"<="=>a<=b,_=>a>=b};
}
