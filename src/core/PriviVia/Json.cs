/*
 * A small recursive JSON reader and writer, plus converters between the plan and result types and
 * plain dictionary and list trees. Parse returns Dictionary<string, object?> for objects,
 * List<object?> for arrays, double for every number, and string, bool or null otherwise. PlanFrom
 * and Config.Load cast to exactly those types. Write accepts those shapes along with any other
 * IDictionary or IEnumerable. PlanFrom reads the keys that PlanObj emits, while ResObj only
 * writes.
 */
using System.Collections;
using System.Globalization;
using System.Text;

namespace PriviVia;

/// <summary>Минимальный читатель/писатель JSON</summary>
public static class Json
{
    // ---------- чтение ----------
    public static object? Parse(string s) { int i = 0; return Value(s, ref i); }

    /// <summary>
    /// Advances `i` past any whitespace, and may stop at the end of the string.
    /// </summary>
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

    /// <summary>
    /// Chooses the kind of value from its first non-space character and leaves `i` just past the
    /// value it read.
    /// </summary>
    static object? Value(string s, ref int i)
    {
        Ws(s, ref i);
        if (i >= s.Length) throw new FormatException("JSON: неожиданный конец");
        char c = s[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object?>();
            i++; Ws(s, ref i);
            // Handles an empty object "{}" before the key loop, which expects a key.
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                // Keys must be quoted strings. Bare identifiers throw.
                Ws(s, ref i); var k = Str(s, ref i); Ws(s, ref i);
                if (s[i] != ':') throw new FormatException("JSON: ожидалось «:»"); i++;
                // When a key appears twice, the later value overwrites the earlier one.
                d[k] = Value(s, ref i); Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new FormatException("JSON: ожидалось «,» или «}»");
            }
        }
        if (c == '[')
        {
            var l = new List<object?>();
            i++; Ws(s, ref i);
            if (s[i] == ']') { i++; return l; }
            while (true) { l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } if (s[i] == ']') { i++; return l; } throw new FormatException("JSON: ожидалось «,» или «]»"); }
        }
        if (c == '"') return Str(s, ref i);
        // Literals are matched by their leading characters only, and whatever follows is left for
        // the caller to check.
        if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
        if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
        if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
        // Any run of sign, digit, dot or exponent characters is collected, and double.Parse then
        // validates it. So "3" gives 3.0, "1-2" throws, and an unknown token such as x gives an
        // empty run that also throws FormatException.
        int j = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        return double.Parse(s.Substring(j, i - j), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Expects `i` to be on the opening quote. It returns the unescaped text and leaves `i` past
    /// the closing quote.
    /// </summary>
    static string Str(string s, ref int i)
    {
        if (s[i] != '"') throw new FormatException("JSON: ожидалась строка"); i++;
        var sb = new StringBuilder();
        while (s[i] != '"')
        {
            char c = s[i++];
            if (c != '\\') { sb.Append(c); continue; }
            char e = s[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                // Escapes such as \", \\ and \/ append the escaped character itself.
                default: sb.Append(e); break;
            }
        }
        i++; return sb.ToString();
    }

    // ---------- запись ----------
    public static string Write(object? o, bool indent = false)
    {
        var sb = new StringBuilder();
        // An indent of -1 means compact output. Starting at 0 turns on pretty-printing for
        // objects.
        W(sb, o, indent ? 0 : -1);
        return sb.ToString();
    }

    static void W(StringBuilder sb, object? o, int ind)
    {
        // The order of cases matters: string must come before IEnumerable, because a string is
        // enumerable and would otherwise be written as an array of characters. IDictionary must
        // also precede IEnumerable.
        switch (o)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case string s: Q(sb, s); break;
            case double d: sb.Append(Fmt(d)); break;
            case float f: sb.Append(Fmt(f)); break;
            case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
            case long L: sb.Append(L.ToString(CultureInfo.InvariantCulture)); break;
            case IDictionary d:
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // With indenting on, each object entry starts on a new line indented two
                    // spaces deeper than its parent.
                    if (ind >= 0) { sb.Append('\n').Append(' ', ind + 2); }
                    Q(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture)!);
                    sb.Append(ind >= 0 ? ": " : ":");
                    W(sb, kv.Value, ind >= 0 ? ind + 2 : -1);
                }
                // The closing brace goes on its own line only when the object had entries, so an
                // empty object stays "{}".
                if (ind >= 0 && !first) sb.Append('\n').Append(' ', ind);
                sb.Append('}');
                break;
            case IEnumerable e:
                sb.Append('[');
                bool firstE = true;
                foreach (var it in e)
                {
                    if (!firstE) sb.Append(',');
                    firstE = false;
                    // Arrays are always written compact, and so are any objects nested inside
                    // them.
                    W(sb, it, -1);
                }
                sb.Append(']');
                break;
            default:
                // Any other type is written as a quoted string of its invariant-culture ToString.
                Q(sb, Convert.ToString(o, CultureInfo.InvariantCulture)!);
                break;
        }
    }

    /// <summary>
    /// JSON has no token for NaN or infinity, so they become null. Integral values below 1e15 drop
    /// the fraction, so 50.0 becomes "50". Other values use the round-trip format, so 0.1 becomes
    /// "0.1".
    /// </summary>
    static string Fmt(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    static void Q(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    // ---------- планы ----------
    static double R6(double v) => Math.Round(v, 6);

    /// <summary>
    /// Each point is written as a two-element list [x, y].
    /// </summary>
    static Dictionary<string, object?> CurveObj(CurveIn c) => new()
    {
        ["id"] = c.Id, ["kind"] = c.Kind, ["tol"] = R6(c.Tol), ["name"] = c.Name, ["width"] = R6(c.Width),
        ["pts"] = c.Pts.Select(p => new List<object?> { R6(p[0]), R6(p[1]) }).ToList(),
    };

    public static Dictionary<string, object?> PlanObj(PlanIn p) => new()
    {
        ["kind"] = p.Kind, ["scheme"] = p.Scheme, ["level"] = p.Level,
        ["scheme_id"] = p.SchemeId, ["level_id"] = p.LevelId, ["view_id"] = p.ViewId,
        ["wall_polys"] = p.WallPolys.Select(CurveObj).ToList(),
        ["lines"] = p.Lines.Select(CurveObj).ToList(),
        ["walls"] = p.Walls.Select(CurveObj).ToList(),
        ["areas"] = p.Areas.Select(a => (object?)new Dictionary<string, object?>
        {
            ["id"] = a.Id, ["number"] = a.Number, ["name"] = a.Name, ["area_m2"] = R6(a.AreaM2), ["placed"] = a.Placed,
            ["loc"] = a.Loc != null ? new List<object?> { R6(a.Loc[0]), R6(a.Loc[1]) } : null,
            ["loops"] = a.Loops.Select(l => l.Select(CurveObj).ToList()).ToList(),
        }).ToList(),
    };

    /// <summary>
    /// Readers for parsed values, with fallbacks for null: 0, -1 and the empty string. L converts
    /// through double, so an id written as 12.0 reads back as 12.
    /// </summary>
    static double D(object? o) => o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
    static long L(object? o) => o == null ? -1L : (long)Convert.ToDouble(o, CultureInfo.InvariantCulture);
    static string S(object? o) => o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture)!;

    /// <summary>
    /// The keys id, kind, tol and pts are required, and a missing one throws KeyNotFoundException.
    /// The keys name and width are optional.
    /// </summary>
    static CurveIn CurveFrom(object? o)
    {
        var d = (Dictionary<string, object?>)o!;
        object? ok, okKind;
        return new CurveIn
        {
            Id = L(d["id"]), Kind = S(d["kind"]), Tol = D(d["tol"]),
            Name = S(d.TryGetValue("name", out ok) ? ok : null),
            Width = D(d.TryGetValue("width", out okKind) ? okKind : null),
            Pts = ((List<object?>)d["pts"]!).Select(p => { var a = (List<object?>)p!; return new[] { D(a[0]), D(a[1]) }; }).ToList(),
        };
    }

    public static PlanIn PlanFrom(object? o)
    {
        var d = (Dictionary<string, object?>)o!;
        var p = new PlanIn { Scheme = S(d["scheme"]), Level = S(d["level"]), SchemeId = L(d["scheme_id"]), LevelId = L(d["level_id"]), ViewId = L(d["view_id"]) };
        p.Lines = ((List<object?>)d["lines"]!).Select(CurveFrom).ToList();
        p.Walls = ((List<object?>)d["walls"]!).Select(CurveFrom).ToList();
        // A missing or non-string "kind" defaults to "areas", and a missing "wall_polys" gives an
        // empty list, so plans written without those keys still load.
        p.Kind = (d.TryGetValue("kind", out var k) && k is string ks) ? ks : "areas";
        p.WallPolys = d.TryGetValue("wall_polys", out var wp) && wp is List<object?> wpl
            ? wpl.Select(CurveFrom).ToList() : new List<CurveIn>();
        foreach (var o2 in (List<object?>)d["areas"]!)
        {
            var ad = (Dictionary<string, object?>)o2!;
            // If "loc" is null or not a list, the area's Loc stays null.
            var loc = ad["loc"] as List<object?>;
            p.Areas.Add(new AreaIn
            {
                Id = L(ad["id"]), Number = S(ad["number"]), Name = S(ad["name"]), AreaM2 = D(ad["area_m2"]),
                Placed = ad["placed"] is bool b && b,
                Loc = loc == null ? null : new[] { D(loc[0]), D(loc[1]) },
                Loops = ((List<object?>)ad["loops"]!).Select(l => ((List<object?>)l!).Select(CurveFrom).ToList()).ToList(),
            });
        }
        return p;
    }

    // ---------- результат ----------
    static object PlaceObj(Place p) => new Dictionary<string, object?>
    {
        ["kinds"] = p.Kinds, ["texts"] = p.Texts, ["ids"] = p.Ids,
        ["x"] = Math.Round(p.X, 3), ["y"] = Math.Round(p.Y, 3),
        ["box"] = new List<object?> { Math.Round(p.X0, 3), Math.Round(p.Y0, 3), Math.Round(p.X1, 3), Math.Round(p.Y1, 3) },
    };

    public static Dictionary<string, object?> ResObj(PlanRes r) => new()
    {
        ["scheme"] = r.Plan.Scheme, ["level"] = r.Plan.Level,
        ["areas"] = r.Areas.Select(a => (object?)new Dictionary<string, object?>
        {
            ["id"] = a.Area.Id, ["number"] = a.Area.Number,
            ["places"] = a.Places.Select(PlaceObj).ToList(),
        }).ToList(),
        ["orphans"] = r.Orphans.Select(PlaceObj).ToList(),
    };
}
