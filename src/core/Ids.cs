/*
 * Reads IDS XML files into `IdsFile` objects holding specifications. It checks model elements
 * against those specifications and builds result records and report text. `Load` picks the file
 * encoding through `ReadText`, and `Parse` turns each specification's applicability and
 * requirement facets into `Facet`/`Matcher` objects, noting the facets it cannot check. `Run`
 * walks every specification against its models, keeps elements that pass `IsApplicable`, and
 * collects messages from `CheckFacet`. Both of those compare values through `MatchVal`, which
 * relies on the regex cache in `Rx`, shared behind a lock. `FmtM`, `Need`, `FmtApp`, `SpecTitle`
 * and `ElementText` turn matchers, specifications and collected errors into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace IxtaTix
{
    /* ==========================================================
       Ядро IxtaTix: разбор IDS, проверка моделей, отчёт
       ========================================================== */

    public static class Ids
    {
        /// <summary>
        /// Attribute facets are checked only for these names. An attribute facet whose name is not
        /// a simple value, or not in this list, is recorded as unsupported when parsed and is
        /// skipped by `CheckFacet` and `IsApplicable`.
        /// </summary>
        public static readonly string[] KnownAttrs = { "Name", "GlobalId", "PredefinedType", "Description", "ObjectType", "Tag", "LongName" };
        /// <summary>
        /// This is 30 × 1024 × 1024 = 31,457,280 bytes. `Load` compares the file length against it
        /// before reading any bytes.
        /// </summary>
        public const long MaxIdsBytes = 30L * 1024 * 1024;
        /// <summary>
        /// Using the invariant culture makes parsing and formatting of numbers such as "1.5" the
        /// same whatever the system locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /* ---------- маленькие помощники ---------- */

        static readonly Dictionary<string, Func<string, bool>> rxCache = new Dictionary<string, Func<string, bool>>();

        /// <summary>Регулярное выражение с привязкой ко всей строке и защитой от долгих вычислений. null — шаблон не поддерживается.</summary>
        static Func<string, bool> Rx(string pattern, bool exact)
        {
            // `Rx` turns an IDS pattern into a whole-string match delegate and caches it in
            // `rxCache`. The cache key prefixes the mode, so "[A-Z]+" is stored as "1[A-Z]+"
            // (case-sensitive) and "0[A-Z]+" (case-insensitive), and the two never share an entry.
            string k = (exact ? "1" : "0") + pattern;
            // The lock covers both the lookup and the insert, because the Dictionary is shared by
            // all callers and is never cleared.
            lock (rxCache)
            {
                Func<string, bool> f;
                if (rxCache.TryGetValue(k, out f)) return f;
                // Failures are cached too. A stored null makes later calls return null at once
                // without trying to compile again.
                f = null;
                // Patterns longer than 2000 characters are never compiled and stay null, so
                // `MatchVal` treats them as non-matching.
                if (pattern.Length <= 2000)
                {
                    try
                    {
                        // Exact mode is case-sensitive, and fuzzy mode adds `IgnoreCase`.
                        // `CultureInvariant` keeps case folding independent of the locale.
                        RegexOptions opt = RegexOptions.CultureInvariant | (exact ? RegexOptions.None : RegexOptions.IgnoreCase);
                        // The `\A(?:…)\z` wrapper forces a match of the whole string, so "[0-9]+"
                        // rejects "a12". The non-capturing group keeps an alternation like "a|b"
                        // from attaching to only one anchor. Each match may run for at most 250
                        // ms.
                        Regex rx = new Regex("\\A(?:" + pattern + ")\\z", opt, TimeSpan.FromMilliseconds(250));
                        f = delegate (string s)
                        {
                            // A timed-out match counts as no match instead of throwing to the
                            // caller.
                            try { return rx.IsMatch(s); } catch (RegexMatchTimeoutException) { return false; }
                        };
                    }
                    catch (ArgumentException) { f = null; }
                }
                // Both a working delegate and a null are remembered under the key.
                rxCache[k] = f;
                return f;
            }
        }

        /// <summary>
        /// `Num` converts boxed numeric types to double. Booleans are excluded explicitly and never
        /// count as numbers. Strings are parsed only when `strings` is true, so `Eq` can treat a
        /// text value as non-numeric.
        /// </summary>
        public static double? Num(object v, bool strings = false)
        {
            if (v is bool) return null;
            if (v is double d) return d;
            if (v is long l) return l;
            if (v is int i) return i;
            if (v is float f) return f;
            if (v is decimal m) return (double)m;
            if (strings && v is string str)
            {
                // Commas become dots and spaces are removed before parsing, so " 1 234,5 " becomes
                // "1234.5" and yields 1234.5.
                string s = str.Trim().Replace(",", ".").Replace(" ", "");
                // A string that is empty after trimming, or that does not parse, yields null
                // instead of zero.
                return s.Length > 0 && double.TryParse(s, NumberStyles.Float, Inv, out double parsed) ? parsed : null;
            }
            return null;
        }

        /// <summary>
        /// `ValStr` gives the canonical text of a value. It is used for comparisons, length checks
        /// and messages. Null becomes "" and booleans become lowercase "true"/"false".
        /// </summary>
        public static string ValStr(object v)
        {
            if (v is bool b) return b ? "true" : "false";
            if (v == null) return "";
            if (v is double d)
            {
                // Whole doubles below 1e15 print without a fraction (3.0 → "3"). Other values use
                // ten decimals with trailing zeros trimmed, so 2.5 → "2.5000000000" → "2.5".
                if (!double.IsInfinity(d) && !double.IsNaN(d) && d == Math.Floor(d) && Math.Abs(d) < 1e15)
                    return ((long)d).ToString(Inv);
                return d.ToString("F10", Inv).TrimEnd('0').TrimEnd('.');
            }
            if (v is long l) return l.ToString(Inv);
            if (v is int i) return i.ToString(Inv);
            // Any other type, including strings, goes through `Convert.ToString` with the
            // invariant culture.
            return Convert.ToString(v, Inv);
        }

        static string Lower(string s) { return s.ToLower(Inv); }

        /// <summary>
        /// Exact mode is plain ordinal string equality. Fuzzy mode first compares lowercased text,
        /// then numbers with a relative tolerance of 1e-6 (absolute 1e-6 when |expected| &lt; 1).
        /// For example, the value 2.5000001 against "2,5" differs by 1e-7 ≤ 2.5e-6 and matches. The
        /// numeric step applies only when `val` itself is a number, because `Num` is called with
        /// `strings=false`.
        /// </summary>
        static bool Eq(object val, string s, string expected, bool exact)
        {
            if (exact) return s == expected;
            if (Lower(s) == Lower(expected)) return true;
            double? x = Num(val, false), y = Num(expected, true);
            return x.HasValue && y.HasValue && Math.Abs(x.Value - y.Value) <= 1e-6 * Math.Max(1, Math.Abs(y.Value));
        }

        /// <summary>exact=true — точное сравнение, false — нечёткое: без регистра и сравнение чисел по допуску.</summary>
        public static bool MatchVal(object val, Matcher m, bool exact = false)
        {
            // A null matcher places no constraint, so even a null value passes. This is checked
            // before the null-value test below.
            if (m == null) return true;
            // A missing value fails every non-null matcher.
            if (val == null) return false;
            string s = ValStr(val);
            // The enumeration, pattern and length checks below all see at most the first 2000
            // characters.
            if (s.Length > 2000) s = s.Substring(0, 2000);   // защита от чрезмерно длинных значений
            // A simple value is a single equality test. The restriction groups below combine with
            // AND, while within a group any one enumeration value or any one pattern suffices.
            if (m.Simple) return Eq(val, s, m.V, exact);
            if (m.Enum.Count > 0 && !m.Enum.Any(delegate (string x) { return Eq(val, s, x, exact); })) return false;
            if (m.Pat.Count > 0)
            {
                bool ok = false;
                foreach (string p in m.Pat)
                {
                    // Patterns that `Rx` could not compile return null and are skipped. If every
                    // pattern is skipped, the pattern group fails.
                    Func<string, bool> f = Rx(p, exact);
                    if (f != null && f(s)) { ok = true; break; }
                }
                if (!ok) return false;
            }
            if (m.Bounds.Count > 0)
            {
                // Bounds also parse text values, so the string "12,5" satisfies a "≥ 10" bound.
                double? x = Num(val, true);
                if (!x.HasValue) return false;
                foreach (KeyValuePair<string, double> b in m.Bounds)
                {
                    double d = x.Value, e = b.Value;
                    // The comparisons are written negated, so a NaN value fails every bound.
                    if (b.Key == ">=" && !(d >= e)) return false;
                    if (b.Key == ">" && !(d > e)) return false;
                    if (b.Key == "<=" && !(d <= e)) return false;
                    if (b.Key == "<" && !(d < e)) return false;
                }
            }
            if (m.Len.Count > 0)
            {
                // Length counts code points of the possibly truncated text, so a surrogate pair
                // adds 1.
                int n = CodePoints(s);
                foreach (KeyValuePair<string, int> b in m.Len)
                {
                    if (b.Key == "=" && n != b.Value) return false;
                    if (b.Key == ">=" && n < b.Value) return false;
                    if (b.Key == "<=" && n > b.Value) return false;
                }
            }
            return true;
        }

        /// <summary>Длина строки в кодовых точках: суррогатная пара считается за один символ.</summary>
        static int CodePoints(string s) { return s.Count(delegate (char c) { return !char.IsLowSurrogate(c); }); }

        /// <summary>
        /// `Op` maps "&gt;=" and "&lt;=" to the symbols ≥ and ≤ for display. Other operators pass
        /// through unchanged.
        /// </summary>
        static string Op(string op) { return op == ">=" ? "≥" : (op == "<=" ? "≤" : op); }

        /// <summary>
        /// `FmtM` gives a compact form for tables. For example, enumeration A,B plus bound ≥ 1
        /// gives "\"A\" | \"B\", ≥ 1". Null or a restriction with no parts gives "(любое)".
        /// </summary>
        public static string FmtM(Matcher m)
        {
            if (m == null) return "(любое)";
            if (m.Simple) return "\"" + m.V + "\"";
            List<string> p = new List<string>();
            if (m.Enum.Count > 0) p.Add(string.Join(" | ", m.Enum.Select(delegate (string x) { return "\"" + x + "\""; })));
            if (m.Pat.Count > 0) p.Add(string.Join(" | ", m.Pat.Select(delegate (string x) { return "/" + x + "/"; })));
            foreach (KeyValuePair<string, double> b in m.Bounds) p.Add(Op(b.Key) + " " + ValStr(b.Value));
            foreach (KeyValuePair<string, int> b in m.Len) p.Add("длина " + Op(b.Key) + " " + b.Value.ToString(Inv));
            return p.Count > 0 ? string.Join(", ", p) : "(любое)";
        }

        /// <summary>
        /// `OpH` maps operators to Russian words for error text. Unknown operators are returned
        /// unchanged.
        /// </summary>
        static string OpH(string op)
        {
            switch (op) { case ">=": return "не меньше"; case "<=": return "не больше"; case ">": return "больше"; case "<": return "меньше"; case "=": return "ровно"; }
            return op;
        }

        /// <summary>То же, но по-русски, для текста ошибки.</summary>
        public static string Need(Matcher m)
        {
            // `Need` produces the same content as `FmtM`, worded as a phrase that can follow
            // "нужен/нужно" in error messages.
            if (m == null) return "любое значение";
            if (m.Simple) return "«" + m.V + "»";
            List<string> p = new List<string>();
            // A single enumeration value is shown alone. Longer lists show the first 8 plus a
            // count of the rest, so 11 values give 8 quoted items and "… ещё 3".
            if (m.Enum.Count == 1) p.Add("«" + m.Enum[0] + "»");
            else if (m.Enum.Count > 1) p.Add("одно из: " + string.Join(", ", m.Enum.Take(8).Select(delegate (string x) { return "«" + x + "»"; })) + (m.Enum.Count > 8 ? " … ещё " + (m.Enum.Count - 8) : ""));
            if (m.Pat.Count > 0) p.Add("по шаблону " + string.Join(" или ", m.Pat.Select(delegate (string x) { return "«" + x + "»"; })));
            foreach (KeyValuePair<string, double> b in m.Bounds) p.Add(OpH(b.Key) + " " + ValStr(b.Value));
            foreach (KeyValuePair<string, int> b in m.Len) p.Add("длиной " + OpH(b.Key) + " " + b.Value.ToString(Inv) + " симв.");
            return p.Count > 0 ? string.Join(", ", p) : "любое значение";
        }

        /// <summary>
        /// `MName` shows the bare value of a simple matcher (no quotes) and falls back to the
        /// `FmtM` form otherwise. It is used where a pset, property or class name is printed.
        /// </summary>
        public static string MName(Matcher m)
        {
            if (m == null || !m.Simple) return FmtM(m);
            return m.V;
        }

        /// <summary>
        /// `UpperM` uppercases the simple value or the enumeration members so entity names compare
        /// against the uppercased IFC class. Patterns, bounds and lengths are shared unchanged. A
        /// matcher with no enumeration is returned as is, and fuzzy patterns are already
        /// case-insensitive.
        /// </summary>
        static Matcher UpperM(Matcher m)
        {
            if (m == null || (!m.Simple && m.Enum.Count == 0)) return m;
            if (m.Simple) return new Matcher { Simple = true, V = m.V.ToUpperInvariant() };
            return new Matcher { Enum = m.Enum.Select(delegate (string x) { return x.ToUpperInvariant(); }).ToList(), Pat = m.Pat, Bounds = m.Bounds, Len = m.Len };
        }

        /* ---------- разбор IDS ---------- */

        static IEnumerable<XmlElement> Kids(XmlNode n, string name)
        {
            // A null parent yields an empty sequence, so chains like `Kids(Kid(root,
            // "specifications"), …)` work when the intermediate element is absent.
            if (n == null) return Enumerable.Empty<XmlElement>();
            // Elements are matched by local name only, so any namespace prefix or URI is accepted.
            return n.ChildNodes.OfType<XmlElement>().Where(delegate (XmlElement c) { return c.LocalName == name; });
        }

        static XmlElement Kid(XmlNode n, string name) { return Kids(n, name).FirstOrDefault(); }

        /// <summary>
        /// `Attr` matches attributes by local name as well and returns null when the element or the
        /// attribute is missing.
        /// </summary>
        static string Attr(XmlElement e, string name)
        {
            if (e == null) return null;
            foreach (XmlAttribute a in e.Attributes) if (a.LocalName == name) return a.Value;
            return null;
        }

        /// <summary>Непосредственный текст элемента (CDATA и пробельные узлы).</summary>
        static string OwnText(XmlElement e)
        {
            // `OwnText` takes only direct text, CDATA and whitespace children. Text inside nested
            // child elements is not included.
            StringBuilder sb = new StringBuilder();
            foreach (XmlNode c in e.ChildNodes)
                if (c.NodeType == XmlNodeType.Text || c.NodeType == XmlNodeType.CDATA || c.NodeType == XmlNodeType.SignificantWhitespace || c.NodeType == XmlNodeType.Whitespace)
                    sb.Append(c.Value);
            return sb.ToString();
        }

        /// <summary>
        /// `ParseMatcher` reads a facet child in one of three forms: `&lt;simpleValue&gt;`,
        /// `&lt;restriction&gt;`, or bare text. It returns null when the child is absent or empty,
        /// and `MatchVal` reads null as "any value".
        /// </summary>
        static Matcher ParseMatcher(XmlElement facet, string tag)
        {
            XmlElement node = Kid(facet, tag);
            if (node == null) return null;
            XmlElement simple = Kid(node, "simpleValue");
            // A simple value is trimmed, so surrounding whitespace or newlines in the XML do not
            // affect equality.
            if (simple != null) return new Matcher { Simple = true, V = OwnText(simple).Trim() };
            XmlElement restr = Kid(node, "restriction");
            if (restr == null)
            {
                // Bare text with no `simpleValue` wrapper is accepted as a simple value when it is
                // non-blank.
                string t = OwnText(node).Trim();
                return t.Length > 0 ? new Matcher { Simple = true, V = t } : null;
            }
            Matcher m = new Matcher();
            foreach (XmlElement c in restr.ChildNodes.OfType<XmlElement>())
            {
                // A restriction child without a value attribute contributes "".
                string val = Attr(c, "value") ?? "";
                switch (c.LocalName)
                {
                    case "enumeration":
                        m.Enum.Add(val);
                        break;
                    case "pattern":
                        m.Pat.Add(val);
                        break;
                    case "minInclusive":
                    case "minExclusive":
                    case "maxInclusive":
                    case "maxExclusive":
                        {
                            double? d = Num(val, true);
                            // A bound whose value does not parse is dropped. Here `continue` skips
                            // to the next restriction child.
                            if (!d.HasValue) continue;
                            // minInclusive → ">=", maxInclusive → "<=", minExclusive → ">",
                            // maxExclusive → "<".
                            string op = c.LocalName == "minInclusive" ? ">=" : (c.LocalName == "maxInclusive" ? "<=" : (c.LocalName == "minExclusive" ? ">" : "<"));
                            m.Bounds.Add(new KeyValuePair<string, double>(op, d.Value));
                            break;
                        }
                    case "length":
                    case "minLength":
                    case "maxLength":
                        {
                            int i;
                            // Length limits must be integers. A non-integer limit is ignored.
                            if (int.TryParse(val, NumberStyles.Integer, Inv, out i))
                                m.Len.Add(new KeyValuePair<string, int>(c.LocalName == "length" ? "=" : (c.LocalName == "minLength" ? ">=" : "<="), i));
                            break;
                        }
                }
            }
            // A restriction with no recognised children becomes null, which means no constraint at
            // all.
            return (m.Enum.Count == 0 && m.Pat.Count == 0 && m.Bounds.Count == 0 && m.Len.Count == 0) ? null : m;
        }

        /// <summary>
        /// `Cardinality` uses an explicit, recognised cardinality attribute first. Otherwise
        /// maxOccurs="0" means prohibited, minOccurs="0" means optional, and anything else means
        /// required.
        /// </summary>
        static string Cardinality(XmlElement n)
        {
            string c = Attr(n, "cardinality");
            if (c == "required" || c == "optional" || c == "prohibited") return c;
            string mx = Attr(n, "maxOccurs"), mn = Attr(n, "minOccurs");
            if (mx == "0") return "prohibited";
            if (mn == "0") return "optional";
            return "required";
        }

        static Facet ParseFacet(XmlElement n)
        {
            // The facet type is the element's local name. Unknown facet kinds return null below
            // and `Parse` drops them.
            Facet f = new Facet { Type = n.LocalName, C = Cardinality(n), Instr = Attr(n, "instructions") ?? "" };
            switch (n.LocalName)
            {
                case "entity":
                    f.Name = ParseMatcher(n, "name");
                    f.Pt = ParseMatcher(n, "predefinedType");
                    break;
                case "attribute":
                    f.Name = ParseMatcher(n, "name");
                    f.Value = ParseMatcher(n, "value");
                    break;
                case "property":
                    f.Pset = ParseMatcher(n, "propertySet");
                    // по стандарту IDS используется <baseName>;
                    // <name> принимаем тоже.
                    f.Prop = ParseMatcher(n, "baseName") ?? ParseMatcher(n, "name");
                    // For a property facet, a null `Pset` matches every set and a null `Prop`
                    // means only the set's presence is checked.
                    f.Value = ParseMatcher(n, "value");
                    f.Dt = Attr(n, "dataType") ?? "";
                    break;
                case "material":
                    f.Value = ParseMatcher(n, "value");
                    break;
                case "classification":
                    f.Sys = ParseMatcher(n, "system");
                    f.Value = ParseMatcher(n, "value");
                    break;
                case "partOf":
                    // For partOf, only the relation name and the nested entity's name are kept.
                    // `PartOfSupported` decides later whether the combination can be checked.
                    f.Rel = Attr(n, "relation") ?? "";
                    XmlElement e = Kid(n, "entity");
                    f.Entity = e != null ? ParseMatcher(e, "name") : null;
                    break;
                default:
                    return null;
            }
            return f;
        }

        /// <summary>
        /// `Occ` maps an empty value to the default and "unbounded" to null (no upper limit). An
        /// unparsable value also falls back to the default, while "3" gives 3.
        /// </summary>
        static int? Occ(string value, int? def)
        {
            if (String.IsNullOrEmpty(value)) return def;
            if (value == "unbounded") return null;
            int i;
            return int.TryParse(value, NumberStyles.Integer, Inv, out i) ? i : def;
        }

        public static IdsFile Parse(string text, string label = "IDS", string path = "")
        {
            // `Parse` validates the text and the root, then builds one `Spec` per specification
            // element. Errors are reported as `IdsError` with a Russian message.
            if (string.IsNullOrWhiteSpace(text)) throw new IdsError("Пустой IDS-файл");
            // A null resolver and ignored DTDs stop external entities and DTDs from being fetched.
            // `PreserveWhitespace` keeps whitespace nodes so `OwnText` sees them.
            XmlDocument doc = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            try
            {
                XmlReaderSettings set = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                // Loading through an `XmlReader` makes these reader settings apply. XML syntax
                // errors are rethrown as `IdsError`.
                using (XmlReader r = XmlReader.Create(new StringReader(text), set)) doc.Load(r);
            }
            catch (XmlException ex) { throw new IdsError("XML: " + ex.Message); }
            XmlElement root = doc.DocumentElement;
            // Only the root's local name is checked. The namespace is not.
            if (root == null || root.LocalName != "ids") throw new IdsError("Корневой элемент не <ids> — это не IDS-файл");

            IdsFile idsFile = new IdsFile { Label = label, Path = path };
            XmlElement info = Kid(root, "info");
            if (info != null && Kid(info, "title") != null) idsFile.Title = OwnText(Kid(info, "title")).Trim();
            List<XmlElement> specs = Kids(Kid(root, "specifications"), "specification").ToList();
            // At least one specification is required. A specification with no facets is still
            // accepted.
            if (specs.Count == 0) throw new IdsError("В IDS-файле нет ни одной спецификации");
            foreach (XmlElement xspec in specs)
            {
                Spec spec = new Spec
                {
                    Name = (Attr(xspec, "name") ?? "Без имени").Trim(),
                    Identifier = Attr(xspec, "identifier") ?? "",
                    Description = Attr(xspec, "description") ?? "",
                    Instructions = Attr(xspec, "instructions") ?? "",
                    IfcVersion = Attr(xspec, "ifcVersion") ?? ""
                };
                // A name that is blank after trimming gets the same default as a missing one.
                if (spec.Name.Length == 0) spec.Name = "Без имени";
                XmlElement app = Kid(xspec, "applicability");
                XmlElement req = Kid(xspec, "requirements");
                // Occurrence attributes are read from `<applicability>` if it carries either one,
                // and otherwise from `<specification>`. For example, applicability minOccurs="1"
                // with no maxOccurs gives `MinOcc` 1 and `MaxOcc` null, which means unbounded.
                XmlElement occNode = (app != null && (Attr(app, "minOccurs") != null || Attr(app, "maxOccurs") != null)) ? app : xspec;
                spec.MinOcc = Occ(Attr(occNode, "minOccurs"), 0).GetValueOrDefault();
                spec.MaxOcc = Occ(Attr(occNode, "maxOccurs"), null);
                if (app != null)
                {
                    // Applicability and requirement facets keep their document order. Unrecognised
                    // elements are skipped.
                    foreach (XmlElement n in app.ChildNodes.OfType<XmlElement>())
                    {
                        Facet f = ParseFacet(n);
                        if (f != null) spec.App.Add(f);
                    }
                }
                if (req != null)
                {
                    foreach (XmlElement n in req.ChildNodes.OfType<XmlElement>())
                    {
                        Facet f = ParseFacet(n);
                        if (f != null) spec.Req.Add(f);
                    }
                }
                // Unsupported facets are collected as text here. The list may contain duplicates,
                // and `Run` deduplicates and sorts it for the note.
                foreach (Facet f in spec.App.Concat(spec.Req))
                {
                    if (f.Type == "partOf" && !PartOfSupported(f)) spec.Unsupported.Add("partOf " + f.Rel);
                    if (f.Type == "attribute" && (f.Name == null || !f.Name.Simple || !KnownAttrs.Contains(f.Name.V))) spec.Unsupported.Add("атрибут " + MName(f.Name));
                }
                idsFile.Specs.Add(spec);
            }
            return idsFile;
        }

        /// <summary>
        /// `Load` checks the size, decodes the bytes and parses them, using the file name without
        /// its extension as the label. I/O and access errors are rewrapped as `IdsError`.
        /// </summary>
        public static IdsFile Load(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // A missing file makes `Length` throw `FileNotFoundException`, which is an
                // `IOException` and so is wrapped below.
                if (fi.Length > MaxIdsBytes) throw new IdsError("Файл больше 30 МБ");
                string text = ReadText(path);
                return Parse(text, Path.GetFileNameWithoutExtension(path), path);
            }
            catch (IOException ex) { throw new IdsError("Не удалось прочитать файл: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { throw new IdsError("Не удалось прочитать файл: " + ex.Message); }
        }

        /// <summary>UTF‑16 по BOM → UTF‑8 (с BOM или без) → кириллическая Windows‑1251.</summary>
        public static string ReadText(string path)
        {
            // The encoding is detected in order: a UTF-16 BOM, then a UTF-8 BOM, then strict
            // UTF-8, then Windows-1251.
            byte[] b = File.ReadAllBytes(path);
            // FF FE means little-endian UTF-16 and FE FF means big-endian. The two BOM bytes are
            // skipped before decoding.
            if (b.Length >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF)))
            {
                Encoding enc = b[0] == 0xFF ? Encoding.Unicode : Encoding.BigEndianUnicode;
                return enc.GetString(b, 2, b.Length - 2);
            }
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(false).GetString(b, 3, b.Length - 3);
            // The second constructor argument makes the decoder throw on invalid bytes. That
            // failure is what selects the 1251 fallback for non-UTF-8 Cyrillic files.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1251).GetString(b); }
        }

        /// <summary>
        /// `PartOfSupported` accepts only storey containment: the relation is empty or
        /// IfcRelContainedInSpatialStructure (case-insensitive), and the entity is the simple name
        /// IfcBuildingStorey. Every other partOf combination is unsupported.
        /// </summary>
        static bool PartOfSupported(Facet f)
        {
            Matcher et = f.Entity;
            string rel = (f.Rel ?? "").ToUpperInvariant();
            if ((rel == "" || rel == "IFCRELCONTAINEDINSPATIALSTRUCTURE") && et != null && et.Simple)
                return et.V.ToUpperInvariant() == "IFCBUILDINGSTOREY";
            return false;
        }

        /// <summary>
        /// `GetAttr` falls back from Name to `el.Name` when `Attrs` lacks it and reads
        /// `PredefinedType` from `el.Predefined`. An empty string becomes null, so
        /// required-attribute checks treat it as not filled.
        /// </summary>
        static string GetAttr(El el, string name)
        {
            string v;
            if (name == "Name")
            {
                if (!el.Attrs.TryGetValue("Name", out v)) v = el.Name;
            }
            else if (name == "PredefinedType")
                v = el.Predefined;
            else
                el.Attrs.TryGetValue(name, out v);
            return String.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// `PsetsOf` keeps the property sets whose names match exactly. A null matcher keeps them
        /// all, because `MatchVal` accepts anything when there is no matcher.
        /// </summary>
        static List<KeyValuePair<string, Dictionary<string, object>>> PsetsOf(El el, Matcher m)
        {
            return el.Ps.Where(delegate (KeyValuePair<string, Dictionary<string, object>> kv)
            {
                return MatchVal(kv.Key, m, true);   // точное сравнение; «Name» не совпадёт с «NameEn»
            }).ToList();
        }

        /// <summary>Первая пара набор свойств/свойство, удовлетворяющая шаблонам.</summary>
        static bool FindProp(List<KeyValuePair<string, Dictionary<string, object>>> matched, Matcher propM, out string pset, out string key)
        {
            // `FindProp` returns the first match in pset order, then key order. With a null
            // matcher, the first key of the first non-empty set matches.
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in matched)
                foreach (string k in kv.Value.Keys)
                    if (MatchVal(k, propM, true))
                    { pset = kv.Key; key = k; return true; }
            pset = key = null;
            return false;
        }

        /// <summary>
        /// Without a mapping, `MissingText` just names the missing set or property. With a mapping,
        /// it finds the first mapping row for the element's IFC class whose pset and property
        /// match. It then explains the gap as no export row, an absent parameter (the pset and name
        /// joined by a tab are in `el.Miss`), or an empty parameter.
        /// </summary>
        static string MissingText(El el, Facet f, IMappingHints mapping)
        {
            string what = f.Prop != null ? MName(f.Pset) + "." + MName(f.Prop) : MName(f.Pset);
            if (mapping == null) return f.Prop != null ? "Нет свойства " + what : "Нет набора свойств " + what;
            IEnumerable<MapProp> props = mapping.PropsFor(el.Ifc);
            MapProp mp = props.FirstOrDefault(delegate (MapProp x)
            {
                return MatchVal(x.Pset, f.Pset, true) && (f.Prop == null || MatchVal(x.Name, f.Prop, true));
            });
            if (mp == null) return "Свойство " + what + " не выгружается: в файле маппинга нет строки для " + (String.IsNullOrEmpty(el.Ifc) ? "?" : el.Ifc);
            string key = mp.Pset + "\t" + mp.Name;
            if (el.Miss.Contains(key)) return "Нет параметра «" + mp.Param + "» — из него выгружается свойство " + mp.Pset + "." + mp.Name;
            return "Не заполнен параметр «" + mp.Param + "» — из него выгружается свойство " + mp.Pset + "." + mp.Name;
        }

        /// <summary>
        /// `ParamOf` matches pset and property names exactly. It returns "" when there is no
        /// mapping or no row, and callers test `Length` to decide whether to mention a parameter.
        /// </summary>
        static string ParamOf(El el, string pset, string prop, IMappingHints mapping)
        {
            if (mapping == null) return "";
            MapProp mp = mapping.PropsFor(el.Ifc).FirstOrDefault(delegate (MapProp x) { return x.Pset == pset && x.Name == prop; });
            return mp != null ? mp.Param : "";
        }

        /// <summary>Текст ошибки по одной характеристике или null, если она выполнена.</summary>
        public static string CheckFacet(El el, Facet f, IMappingHints mapping = null)
        {
            // Cardinality is neither prohibited nor optional when it is required. The entity
            // branch below does not read these flags.
            bool banned = f.C == "prohibited", optional = f.C == "optional";
            string t = f.Type;
            if (t == "entity")
            {
                // Both sides are uppercased, so a spec naming IfcWall matches an element class of
                // "IFCWALL".
                if (f.Name != null && !MatchVal(el.Ifc.ToUpperInvariant(), UpperM(f.Name), false))
                    return "Класс IFC — " + el.Ifc + ", а нужен " + Need(f.Name);
                // When `el.Predefined` is null the predefined-type check is skipped entirely.
                if (f.Pt != null && el.Predefined != null)
                {
                    // An empty predefined type becomes null, and a null value fails any non-null
                    // matcher. So "" against a required type gives the "не задан" message.
                    string pt = el.Predefined.Length > 0 ? el.Predefined : null;
                    if (!MatchVal(pt, f.Pt, false))
                        return "Тип IFC (PredefinedType) — " + (String.IsNullOrEmpty(el.Predefined) ? "не задан" : "«" + el.Predefined + "»") + ", а нужен " + Need(f.Pt);
                }
                return null;
            }
            if (t == "attribute")
            {
                string an = f.Name != null && f.Name.Simple ? f.Name.V : null;
                // Unsupported attribute names pass here. The report shows them through the note
                // built from `spec.Unsupported`.
                if (an == null || !KnownAttrs.Contains(an)) return null;   // не поддерживается — в отчёте «Не проверяется»
                string av = GetAttr(el, an);
                // A prohibited attribute fails only when it is filled and matches the value. With
                // no value given, any filled value fails.
                if (banned) return av != null && MatchVal(av, f.Value, false) ? "Атрибут IFC «" + an + "» должен быть пустым, а в нём «" + av + "»" : null;
                if (av == null) return optional ? null : "Не заполнен атрибут IFC «" + an + "»";
                return f.Value == null || MatchVal(av, f.Value, false) ? null : "Атрибут IFC «" + an + "» = «" + av + "», а нужно " + Need(f.Value);
            }
            if (t == "property")
            {
                // Property checks work on the sets whose names match `f.Pset` exactly.
                List<KeyValuePair<string, Dictionary<string, object>>> matched = PsetsOf(el, f.Pset);
                string psetShow = MName(f.Pset);
                if (banned)
                {
                    // A prohibited facet without a property name fails whenever any matching set
                    // exists.
                    if (f.Prop == null) return matched.Count > 0 ? "Набора свойств «" + psetShow + "» быть не должно" : null;
                    string kp, k;
                    if (!FindProp(matched, f.Prop, out kp, out k)) return null;
                    // A prohibited property that exists but does not match the given value is
                    // allowed. Because `kp` came from `matched`, `First` always finds its set.
                    if (f.Value != null && !MatchVal(matched.First(delegate (KeyValuePair<string, Dictionary<string, object>> x) { return x.Key == kp; }).Value[k], f.Value, false)) return null;   // конкретное значение — разрешено
                    string p = ParamOf(el, kp, k, mapping);
                    return "Свойство " + kp + "." + k + " должно отсутствовать, а оно заполнено" + (p.Length > 0 ? " — очистите параметр «" + p + "»" : "");
                }
                // No matching set means an error for required facets. The message comes from
                // `MissingText` so it can point at the mapping parameter.
                if (matched.Count == 0) return optional ? null : MissingText(el, f, mapping);
                if (f.Prop != null)
                {
                    string kp, k;
                    if (!FindProp(matched, f.Prop, out kp, out k)) return optional ? null : MissingText(el, f, mapping);
                    if (f.Value != null)
                    {
                        // Only the first matching property that `FindProp` found is tested against
                        // the value. Other properties that also match the name are not tried.
                        KeyValuePair<string, Dictionary<string, object>> pkv = matched.First(delegate (KeyValuePair<string, Dictionary<string, object>> x) { return x.Key == kp; });
                        object v = pkv.Value[k];
                        if (!MatchVal(v, f.Value, false))
                        {
                            string p = ParamOf(el, kp, k, mapping);
                            // When the mapping names the source parameter, the message leads with
                            // it so the parameter to correct is obvious.
                            return p.Length > 0 ? "Неверное значение «" + ValStr(v) + "» в параметре «" + p + "» (свойство " + kp + "." + k + "): нужно " + Need(f.Value) : "Неверное значение «" + ValStr(v) + "» в свойстве " + kp + "." + k + ": нужно " + Need(f.Value);
                        }
                    }
                }
                return null;
            }
            if (t == "material")
            {
                List<string> mats = el.Materials;
                // A prohibited material facet lists every assigned material that matches. With no
                // value given that means every assigned material, so any material fails.
                if (banned) { List<string> bad = mats.Where(delegate (string x) { return MatchVal(x, f.Value, false); }).ToList(); return bad.Count > 0 ? "Материала быть не должно, а назначен: " + string.Join(", ", bad) : null; }
                if (mats.Count == 0) return optional ? null : "Не назначен материал";
                // A required value is satisfied when any one assigned material matches it.
                if (f.Value != null && !mats.Any(delegate (string x) { return MatchVal(x, f.Value, false); })) return "Нет нужного материала (" + Need(f.Value) + "), назначены: " + string.Join(", ", mats);
                return null;
            }
            if (t == "classification")
            {
                List<Cls> cls = el.Classifications;
                // A classification matches when both its system and its code match. A null system
                // or code matcher accepts anything, but a null system or code on the element fails
                // a non-null matcher.
                if (banned) return cls.Any(delegate (Cls x) { return MatchVal(x.Sys, f.Sys, false) && MatchVal(x.Val, f.Value, false); }) ? "Классификации быть не должно, а она назначена" : null;
                if (cls.Count == 0) return optional ? null : "Не назначена классификация";
                // With neither system nor code given, having any classification at all is enough.
                bool any = f.Sys != null || f.Value != null ? cls.Any(delegate (Cls x) { return MatchVal(x.Sys, f.Sys, false) && MatchVal(x.Val, f.Value, false); }) : true;
                return any ? null : "Нет нужной классификации: система " + Need(f.Sys) + ", код " + Need(f.Value);
            }
            if (t == "partOf")
            {
                // Only storey containment is checked, and a non-empty `el.Level` stands for being
                // on a storey.
                if (!PartOfSupported(f)) return null;   // отчёт «Не проверяется»
                bool has = !String.IsNullOrEmpty(el.Level);
                if (banned) return has ? "Элемент не должен быть на этаже, а он привязан к этажу" : null;
                return (!has && !optional) ? "Элемент не привязан к этажу — в IFC он окажется вне этажей" : null;
            }
            return null;
        }

        /// <summary>
        /// `IsApplicable` requires every applicability facet to hold (AND), so an empty list admits
        /// every candidate. Cardinality on applicability facets is not consulted. Unsupported
        /// attribute and partOf facets are skipped instead of excluding elements.
        /// </summary>
        public static bool IsApplicable(El el, Spec spec)
        {
            foreach (Facet f in spec.App)
            {
                string t = f.Type;
                if (t == "entity")
                {
                    if (f.Name != null && !MatchVal(el.Ifc.ToUpperInvariant(), UpperM(f.Name), false)) return false;
                    if (f.Pt != null && el.Predefined != null)
                    {
                        string pt = el.Predefined.Length > 0 ? el.Predefined : null;
                        if (!MatchVal(pt, f.Pt, false)) return false;
                    }
                }
                else if (t == "property")
                {
                    List<KeyValuePair<string, Dictionary<string, object>>> m = PsetsOf(el, f.Pset);
                    // An element without a matching set is not applicable, and neither is one
                    // whose first matching property fails the value check.
                    if (m.Count == 0) return false;
                    if (f.Prop != null)
                    {
                        string kp, k;
                        if (!FindProp(m, f.Prop, out kp, out k)) return false;
                        if (f.Value != null && !MatchVal(m.First(delegate (KeyValuePair<string, Dictionary<string, object>> x) { return x.Key == kp; }).Value[k], f.Value, false)) return false;
                    }
                }
                else if (t == "attribute")
                {
                    string an = f.Name != null && f.Name.Simple ? f.Name.V : null;
                    if (an == null || !KnownAttrs.Contains(an)) continue;
                    string av = GetAttr(el, an);
                    // The attribute must be filled and must match the value when one is given.
                    if (av == null || (f.Value != null && !MatchVal(av, f.Value, false))) return false;
                }
                else if (t == "material")
                {
                    if (el.Materials.Count == 0) return false;
                    if (f.Value != null && !el.Materials.Any(delegate (string x) { return MatchVal(x, f.Value, false); })) return false;
                }
                else if (t == "classification")
                {
                    if (el.Classifications.Count == 0) return false;
                    if ((f.Sys != null || f.Value != null) && !el.Classifications.Any(delegate (Cls x) { return MatchVal(x.Sys, f.Sys, false) && MatchVal(x.Val, f.Value, false); })) return false;
                }
                else if (t == "partOf")
                {
                    if (PartOfSupported(f))
                    {
                        if (String.IsNullOrEmpty(el.Level)) return false;
                    }
                    continue;  // неподдерживаемый вид не должен отбирать элементы
                }
            }
            return true;
        }

        public static string FmtApp(Spec spec)
        {
            // For display only, an empty applicability list reads as "все объекты".
            if (spec.App.Count == 0) return "все объекты";
            List<string> p = new List<string>();
            foreach (Facet f in spec.App)
            {
                // Entity facets show class and predefined type, and property and attribute facets
                // show name and value. Any other facet kind appears only as its type name.
                if (f.Type == "entity") p.Add((f.Name != null ? MName(f.Name) : "любой класс") + (f.Pt != null ? " / " + FmtM(f.Pt) : ""));
                else if (f.Type == "property") p.Add((f.Pset != null ? MName(f.Pset) : "?") + " → " + (f.Prop != null ? MName(f.Prop) : "?") + (f.Value != null ? " = " + FmtM(f.Value) : ""));
                else if (f.Type == "attribute") p.Add("атрибут " + MName(f.Name) + (f.Value != null ? " = " + FmtM(f.Value) : ""));
                else p.Add(f.Type);
            }
            return string.Join(" + ", p);
        }

        /// <summary>
        /// `ClsName` changes only the prefix case, so "IFCWALL" becomes "IfcWALL". Names without
        /// the "IFC" prefix are returned unchanged.
        /// </summary>
        static string ClsName(string c) { return c.StartsWith("IFC", StringComparison.Ordinal) ? "Ifc" + c.Substring(3) : c; }

        /// <summary>
        /// `Run` pairs each IDS file with its models and produces one `Result` per specification.
        /// It also keeps per-element records aggregated over all specifications. Cancellation is
        /// polled before each specification and raises `CancelledException`, and progress is the
        /// fraction of specifications reached.
        /// </summary>
        public static RunResult Run(List<Tuple<IdsFile, List<Model>>> jobs, Action<string, double> progress = null, Func<bool> cancelled = null)
        {
            RunResult rr = new RunResult();
            // The total is at least 1, so the progress fraction never divides by zero when there
            // are no specifications.
            int total = Math.Max(1, jobs.Sum(delegate (Tuple<IdsFile, List<Model>> j) { return j.Item1.Specs.Count; }));
            int step = 0;
            foreach (Tuple<IdsFile, List<Model>> job in jobs)
            {
                IdsFile idsFile = job.Item1;
                List<Model> models = job.Item2;
                foreach (Spec spec in idsFile.Specs)
                {
                    if (cancelled != null && cancelled()) throw new CancelledException();
                    step++;
                    // Progress fires on steps 1, 6, 11 and so on. Specification names longer than
                    // 60 characters are cut in the message.
                    if (progress != null && step % 5 == 1)
                        progress("Проверка: " + idsFile.Label + " — " + (spec.Name.Length > 60 ? spec.Name.Substring(0, 60) : spec.Name), (double)step / total);
                    // If there is at least one model and each one lists every one of these classes
                    // as unavailable, the specification is recorded as passed but unchecked, with
                    // a note naming the classes.
                    List<string> classes = spec.Classes();
                    if (classes != null && classes.Count > 0 && models.Count > 0 && models.All(delegate (Model m) { return classes.All(delegate (string c) { return m.Unavailable.Contains(c); }); }))
                    {
                        rr.Results.Add(new Result
                        {
                            Ids = idsFile.Label,
                            Name = spec.Name,
                            Identifier = spec.Identifier,
                            Description = spec.Description,
                            Instructions = spec.Instructions,
                            Applicability = FmtApp(spec),
                            Requirements = spec.Req.Count,
                            Ok = true,
                            Unchecked = true,
                            Models = models.Select(delegate (Model m) { return m.Name; }).ToList(),
                            Notes = new List<string> { "Не проверяется: нет данных о " + string.Join(", ", classes.Select(ClsName)) }
                        });
                        continue;
                    }
                    // ошибки считаются без привязки к фасету: две характеристики могут породить один и тот же текст —
                    // это одна ошибка.
                    Result r = new Result
                    {
                        Ids = idsFile.Label,
                        Name = spec.Name,
                        Identifier = spec.Identifier,
                        Description = spec.Description,
                        Instructions = spec.Instructions,
                        Applicability = FmtApp(spec),
                        Requirements = spec.Req.Count,
                        Mandatory = spec.MinOcc > 0,
                        Models = models.Select(delegate (Model m) { return m.Name; }).ToList()
                    };
                    // `groups` counts failing elements per message, and `order` keeps each
                    // message's first appearance for stable tie-breaking later.
                    Dictionary<string, int> groups = new Dictionary<string, int>();
                    List<string> order = new List<string>();
                    int found = 0, failedTotal = 0;
                    foreach (Model model in models)
                    {
                        int mTotal = 0, mFail = 0;
                        foreach (El el in model.Candidates(classes))
                        {
                            if (!IsApplicable(el, spec)) continue;
                            mTotal++;
                            string key = model.Name + "|" + el.Id;
                            // `CheckedKeys` holds each distinct model|id element that is
                            // applicable to at least one specification, with the first category id
                            // seen. Its size becomes `Checked`.
                            if (!rr.CheckedKeys.ContainsKey(key)) rr.CheckedKeys[key] = el.CatId;
                            List<string> errs = new List<string>();
                            // `MaxOcc` 0 forbids such elements. Every applicable element fails
                            // with this one message, and the requirement facets are not evaluated.
                            if (spec.MaxOcc != null && spec.MaxOcc == 0) errs.Add("Таких элементов в модели быть не должно");
                            else foreach (Facet f in spec.Req)
                                {
                                    string err = CheckFacet(el, f, model.Mapping);
                                    // Identical messages from different facets collapse into one
                                    // error for the element.
                                    if (err != null && !errs.Contains(err)) errs.Add(err);
                                }
                            if (errs.Count == 0) continue;
                            mFail++;
                            // The Type column comes from the ObjectType attribute and is "" when
                            // it is absent. An element without a name is shown as "#" plus its id.
                            r.Items.Add(new Item
                            {
                                Model = model.Name,
                                Id = el.Id,
                                Uid = el.Uid,
                                Ifc = el.Ifc,
                                Name = String.IsNullOrEmpty(el.Name) ? "#" + el.Id : el.Name,
                                Level = el.Level,
                                Category = el.Category,
                                Type = el.Attrs.TryGetValue("ObjectType", out string ot) ? (ot ?? "") : "",
                                Errs = errs
                            });
                            foreach (string err in errs)
                            {
                                if (!groups.ContainsKey(err)) { groups[err] = 0; order.Add(err); }
                                groups[err]++;
                            }
                            // `Elements` gathers one entry per failed specification for each
                            // element. Its size becomes `FailedCount`, the number of distinct
                            // failing elements.
                            if (!rr.Elements.TryGetValue(key, out ElementRecord er))
                                er = rr.Elements[key] = new ElementRecord { Model = model.Name, Id = el.Id, CatId = el.CatId, Category = el.Category, Name = el.Name, Ifc = el.Ifc };
                            er.Entries.Add(Tuple.Create(idsFile.Label, spec.Name, errs));
                        }
                        found += mTotal;
                        failedTotal += mFail;
                        r.PerModel.Add(new PerModel { Model = model.Name, Total = mTotal, Failed = mFail });
                    }
                    // Occurrence is counted across all models of the job. For example, `MinOcc` 2
                    // with 1 element found gives "Найдено 1 элементов, требуется не меньше 2".
                    if (spec.MinOcc > 0 && found < spec.MinOcc) r.Notes.Add(found == 0 ? "В моделях не найдено ни одного подходящего элемента, а он обязателен" : "Найдено " + found + " элементов, требуется не меньше " + spec.MinOcc);
                    // `MaxOcc` 0 is left out here because it is already reported per element.
                    if (spec.MaxOcc != null && spec.MaxOcc != 0 && found > spec.MaxOcc) r.Notes.Add("Найдено " + found + " элементов, допускается не больше " + spec.MaxOcc);
                    if (spec.Unsupported.Count > 0) r.Notes.Add("Не проверяется: " + string.Join(", ", spec.Unsupported.Distinct().OrderBy(delegate (string x) { return x; }, StringComparer.Ordinal)));
                    r.Total = found;
                    r.Failed = failedTotal;
                    r.Passed = found - failedTotal;
                    // The specification is OK only with no failing elements and the count within
                    // bounds. For example, `MinOcc` 1, `MaxOcc` 3, 4 found and no failures is not
                    // OK.
                    r.Ok = failedTotal == 0 && found >= spec.MinOcc && (spec.MaxOcc == null || spec.MaxOcc == 0 || found <= spec.MaxOcc);
                    // Groups are sorted by count descending, with ties kept in first-seen order.
                    // For example, A=3, B=5, C=3 seen as A, B, C gives B, A, C.
                    r.ErrorGroups = order.Select(delegate (string g, int i) { return Tuple.Create(g, i); })
                        .OrderBy(delegate (Tuple<string, int> x) { return -groups[x.Item1]; }).ThenBy(delegate (Tuple<string, int> x) { return x.Item2; })
                        .Select(delegate (Tuple<string, int> x) { return new ErrGroup { Msg = x.Item1, Count = groups[x.Item1] }; }).ToList();
                    rr.Results.Add(r);
                }
            }
            // Specifications that found nothing and have no minimum occurrence are left out of
            // `Applicable` and `SpecsFailed`.
            List<Result> applicable = rr.Results.Where(delegate (Result r) { return r.Total > 0 || r.Mandatory; }).ToList();
            rr.Specs = rr.Results.Count;
            rr.Applicable = applicable.Count;
            rr.SpecsFailed = applicable.Count(delegate (Result r) { return !r.Ok; });
            rr.Checked = rr.CheckedKeys.Count;
            rr.FailedCount = rr.Elements.Count;
            return rr;
        }

        /* ---------- отчёт ---------- */

        public static string SpecTitle(string name)
        {
            // `SpecTitle` collapses runs of whitespace to single spaces and strips a trailing
            // "Класс IFC: <name>" suffix. For example, "Стены  наружные Класс IFC: IfcWall"
            // becomes "Стены наружные". If nothing would remain, the collapsed name is returned.
            string n = string.Join(" ", (name ?? "").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            string cut = Regex.Replace(n, @"\s*Класс IFC:\s*\S+\s*$", "").Trim();
            return cut.Length > 0 ? cut : n;
        }

        /// <summary>Текст ошибки по списку записей. withIds — префикс с номером требования (для BCF и отчёта).</summary>
        public static string ElementText(List<Tuple<string, string, List<string>>> entries, bool withIds = false, int limit = 4000)
        {
            // Each entry is (IDS label, specification name, messages). Messages join with "; "
            // inside an entry, and entries join with " | ".
            IEnumerable<string> parts = entries.Select(delegate (Tuple<string, string, List<string>> t)
            {
                string prefix = withIds ? "[" + t.Item1 + "] " + SpecTitle(t.Item2) : SpecTitle(t.Item2);
                return prefix + ": " + string.Join("; ", t.Item3);
            });
            string s = string.Join(" | ", parts);
            // Longer text keeps `limit − 1` characters plus "…", so the result is exactly `limit`
            // long. `limit` must be at least 1 whenever the text is non-empty.
            return s.Length <= limit ? s : s.Substring(0, limit - 1) + "…";
        }
    }
}
