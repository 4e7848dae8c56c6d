/*
 * Parses JSON text into plain .NET values and writes such values back as indented JSON. Value, Str
 * and Ws share one ref cursor, and each advances it past what it consumes; Value dispatches on the
 * next character and recurses into objects and arrays. Results are Dictionary<string, object>,
 * List<object>, string, double for every number, bool or null. Write walks such a tree through W
 * and quotes strings with Q.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxtaTix
{
    /// <summary>Минимальный разбор и запись JSON.</summary>
    public static class MiniJson
    {
        /// <summary>
        /// Reading starts at index 0 and stops after the first complete value; text after it is not
        /// examined.
        /// </summary>
        public static object Parse(string s) { int i = 0; return Value(s, ref i); }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: неожиданный конец");
            char c = s[i];
            if (c == '{')
            {
                var obj = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return obj; }
                while (true)
                {
                    Ws(s, ref i);
                    var key = Str(s, ref i);
                    Ws(s, ref i);
                    if (s[i] != ':') throw new FormatException("JSON: ожидалось «:»");
                    i++;
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    obj[key] = Value(s, ref i);
                    Ws(s, ref i);
                    // Any character other than a comma ends the member list, and the check below
                    // then requires the closing brace.
                    if (s[i] != ',') break;
                    i++;
                }
                if (s[i] == '}') { i++; return obj; }
                throw new FormatException("JSON: ожидалось «,» или «}»");
            }
            if (c == '[')
            {
                var arr = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return arr; }
                while (true)
                {
                    arr.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (s[i] != ',') break;
                    i++;
                }
                if (s[i] == ']') { i++; return arr; }
                throw new FormatException("JSON: ожидалось «,» или «]»");
            }
            if (c == '"') return Str(s, ref i);
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // Anything else is read as a number. The longest run of sign, digit, dot and exponent
            // characters goes to double.Parse, so an unrecognised character yields an empty token
            // and a FormatException.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("JSON: ожидалась строка");
            i++;
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash takes the next character as an escape. Letters outside the cases
                // below are appended as themselves, so \", \\ and \/ decode to the bare character.
                char esc = s[i++];
                switch (esc)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: sb.Append(esc); break;
                }
            }
            i++;
            return sb.ToString();
        }

        public static string Write(object o, int indent = 0)
        {
            var sb = new StringBuilder();
            W(sb, o, indent);
            return sb.ToString();
        }

        static void W(StringBuilder sb, object o, int ind)
        {
            // Nested content is padded two spaces deeper than the current level, and the closing
            // bracket returns to that level. For {"a":[1]} at indent 0, "a" sits after two spaces,
            // 1 after four, ] after two and } at column zero, each on its own line.
            string pad = new string(' ', ind + 2), end = new string(' ', ind);
            switch (o)
            {
                case null: sb.Append("null"); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case string str: Q(sb, str); return;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); return;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); return;
                // IDictionary is tested before IEnumerable because every dictionary is also
                // enumerable and would otherwise be written as an array. String is caught earlier
                // for the same reason.
                case IDictionary dict:
                    if (dict.Count == 0) { sb.Append("{}"); return; }
                    sb.Append("{\n");
                    bool first = true;
                    foreach (DictionaryEntry kv in dict)
                    {
                        if (!first) sb.Append(",\n");
                        first = false;
                        sb.Append(pad);
                        Q(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                        sb.Append(": ");
                        W(sb, kv.Value, ind + 2);
                    }
                    sb.Append('\n').Append(end).Append('}');
                    return;
                case IEnumerable seq:
                    var items = seq.Cast<object>().ToList();
                    if (items.Count == 0) { sb.Append("[]"); return; }
                    sb.Append("[\n");
                    for (int k = 0; k < items.Count; k++)
                    {
                        if (k > 0) sb.Append(",\n");
                        sb.Append(pad);
                        W(sb, items[k], ind + 2);
                    }
                    sb.Append('\n').Append(end).Append(']');
                    return;
                // Any other type, such as float or decimal, falls back to its invariant string
                // form and is written as a quoted JSON string, not as a number.
                default:
                    Q(sb, Convert.ToString(o, CultureInfo.InvariantCulture));
                    return;
            }
        }

        static void Q(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                }
                if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
