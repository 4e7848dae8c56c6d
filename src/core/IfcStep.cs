/*
 * Reads an IFC STEP text file into a flat list of El records carrying attributes, property sets,
 * type name, level, parent, materials and classifications. Parse scans the DATA section into a
 * dictionary keyed by #id, where each entity's arguments are nested lists of strings, longs,
 * doubles, Enum, Ref, Typed or null. ReadUnits derives SI scale factors from IFCSIUNIT prefixes,
 * and ValTyped and PropertySets multiply measures by those factors. Read first picks root objects
 * with IsRootObject, then walks relationship entities once to attach data, applies type names and
 * type property sets afterwards so an element's own values win, and finally inherits Level up the
 * Parent chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IxtaTix
{
    /// <summary>Свой читатель IFC-STEP: объекты модели и их свойства</summary>
    public static class IfcStep
    {
        /// <summary>
        /// Invariant culture makes numbers with '.' decimals parse the same on every machine
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A reference to another instance by its #number, resolved later against the parsed
        /// dictionary through Get or Refs.
        /// </summary>
        public class Ref
        {
            public int Id;
            public Ref(int id) { Id = id; }
        }

        /// <summary>
        /// A STEP enumeration value, holding the text between the dots, so .T. is stored as "T".
        /// </summary>
        public class Enum
        {
            public string V;
            public Enum(string v) { V = v; }
        }

        /// <summary>
        /// A typed value such as IFCLENGTHMEASURE(2.5); Value holds only the first item of its
        /// parenthesised list, or null when the list is empty.
        /// </summary>
        public class Typed
        {
            public string Type;
            public object Value;
            public Typed(string t, object v) { Type = t; Value = v; }
        }

        /// <summary>
        /// One instance line; Type is upper-cased by Parse and Args keeps the positional attributes
        /// in file order.
        /// </summary>
        public class Entity
        {
            public int Id;
            public string Type;
            public List<object> Args;
        }

        /// <summary>#id -> (тип, аргументы); значения: string/long/double/enum/ref/typedvalue или List&lt;object&gt;</summary>
        public static Dictionary<int, Entity> Parse(string text)
        {
            // Built by a character scanner rather than a regex; a later line with the same #id
            // replaces the earlier entity because of the indexer assignment below.
            var d = new Dictionary<int, Entity>();
            // Everything before the first "DATA;" (the header) is ignored; a text without it is
            // rejected with IdsError.
            int i = text.IndexOf("DATA;", StringComparison.Ordinal);
            if (i < 0) throw new IdsError("Это не IFC-файл (нет секции DATA)");
            // Moves past the five characters of "DATA;".
            i += 5;
            int n = text.Length;
            while (i < n)
            {
                // ENDSEC; is only checked where the scanner sits between instances, so the same
                // text inside a string argument has already been consumed by ParseList.
                if (text[i] == 'E' && string.CompareOrdinal(text, i, "ENDSEC;", 0, 7) == 0) break;
                // Any character other than '#' between instances is skipped one at a time.
                if (text[i] != '#') { i++; continue; }
                int j = ++i;
                while (i < n && char.IsDigit(text[i])) i++;
                int id = int.Parse(text.Substring(j, i - j), Inv);
                while (i < n && "= \r\n\t".IndexOf(text[i]) >= 0) i++;
                int j2 = i;
                while (i < n && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                // The type name is upper-cased, so every later comparison uses forms like
                // "IFCWALL".
                var type = text.Substring(j2, i - j2).ToUpperInvariant();
                while (i < n && text[i] != '(') i++;
                // ParseList starts at the '(' found above and returns with i just past the
                // matching ')'.
                var args = ParseList(text, ref i);
                d[id] = new Entity { Id = id, Type = type, Args = args };
                while (i < n && text[i] != ';') i++;
                i++;
            }
            return d;
        }

        /// <summary>
        /// Expects i on an opening '(' and returns with i after the matching ')'; commas only
        /// separate items, and nested lists recurse through ParseValue. If the text ends first, the
        /// items read so far are returned.
        /// </summary>
        static List<object> ParseList(string t, ref int i)
        {
            var r = new List<object>();
            i++; // (
            while (i < t.Length)
            {
                SkipWs(t, ref i);
                char c = t[i];
                if (c == ')') { i++; return r; }
                if (c == ',') { i++; continue; }
                r.Add(ParseValue(t, ref i));
            }
            return r;
        }

        static void SkipWs(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\r' || t[i] == '\n' || t[i] == '\t')) i++;
        }

        /// <summary>
        /// Dispatches on the first non-blank character; '$' (unset) and '*' (derived) both become
        /// null, so callers cannot tell them apart.
        /// </summary>
        static object ParseValue(string t, ref int i)
        {
            SkipWs(t, ref i);
            char c = t[i];
            if (c == '$' || c == '*') { i++; return null; }
            if (c == '#')
            {
                int j = ++i;
                while (char.IsDigit(t[i])) i++;
                return new Ref(int.Parse(t.Substring(j, i - j), Inv));
            }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                i++;
                while (i < t.Length)
                {
                    // A doubled apostrophe is an escaped quote and a single one ends the string,
                    // so 'it''s' yields it's.
                    if (t[i] == '\'') { if (i + 1 < t.Length && t[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(t[i++]);
                }
                // Quote escapes are removed before the backslash escapes are decoded.
                return DecodeString(sb.ToString());
            }
            // An enumeration such as .ELEMENT. becomes Enum("ELEMENT").
            if (c == '.')
            {
                int j = ++i;
                while (t[i] != '.') i++;
                var s = t.Substring(j, i - j);
                i++;
                return new Enum(s);
            }
            if (c == '(') return ParseList(t, ref i);
            // A double-quoted value is returned as its raw text without any decoding.
            if (c == '"')
            {
                int j = ++i;
                while (t[i] != '"') i++;
                var s = t.Substring(j, i - j);
                i++;
                return s;
            }
            // A keyword followed by a list is a typed value, e.g. IFCLENGTHMEASURE(2.5) becomes
            // Typed("IFCLENGTHMEASURE", 2.5).
            if (char.IsLetter(c))
            {
                int j = i;
                while (char.IsLetterOrDigit(t[i]) || t[i] == '_') i++;
                var name = t.Substring(j, i - j).ToUpperInvariant();
                SkipWs(t, ref i);
                var inner = ParseList(t, ref i);
                return new Typed(name, inner.Count > 0 ? inner[0] : null);
            }
            {
                // Anything else is read as a number from the run of sign, digit, dot and exponent
                // characters.
                int j = i;
                while (i < t.Length && "+-0123456789.Ee".IndexOf(t[i]) >= 0) i++;
                var num = t.Substring(j, i - j);
                // Only a run with no dot or exponent becomes a long, so "42" gives 42L while
                // "1.5E-3" gives a double.
                if (num.IndexOf('.') < 0 && num.IndexOf('E') < 0 && num.IndexOf('e') < 0 &&
                    long.TryParse(num, NumberStyles.Integer, Inv, out var l)) return l;
                // A trailing dot is completed with "0", so "3." is parsed as "3.0" and becomes the
                // double 3.0.
                return double.Parse(num.EndsWith(".", StringComparison.Ordinal) ? num + "0" : num, NumberStyles.Float, Inv);
            }
        }

        /// <summary>X2 UTF-16 и X4 UTF-32 способами кодирования IFC (задокументированы в спецификации)</summary>
        public static string DecodeString(string s)
        {
            // Strings without a backslash need no decoding and are returned unchanged.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            int page = 0; // \PA\…\PI\ — ISO 8859-1…9 для \S\
            for (int i = 0; i < s.Length;)
            {
                // A page switch such as \PE\ sets page to 4 for the \S\ escapes that follow and
                // emits nothing.
                if (s[i] == '\\' && i + 3 < s.Length && s[i + 1] == 'P' && s[i + 2] >= 'A' && s[i + 2] <= 'I' && s[i + 3] == '\\')
                {
                    page = s[i + 2] - 'A';
                    i += 4;
                }
                else if (s[i] == '\\' && i + 3 < s.Length && s[i + 1] == 'X' && s[i + 2] == '2' && s[i + 3] == '\\')
                {
                    // After \X2\ each group of four hex digits is one UTF-16 code unit, e.g. 0041
                    // gives 'A', until the \X0\ terminator.
                    i += 4;
                    while (i + 4 <= s.Length && !(s[i] == '\\' && s[i + 1] == 'X' && s[i + 2] == '0'))
                    {
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                    }
                    // Skips the four characters of the \X0\ terminator.
                    i += 4; // END
                }
                else if (s[i] == '\\' && i + 4 < s.Length && s[i + 1] == 'X' && s[i + 2] == '4' && s[i + 3] == '\\')
                {
                    // After \X4\ each group of eight hex digits is one code point;
                    // ConvertFromUtf32 may append a surrogate pair.
                    i += 4;
                    while (i + 8 <= s.Length && !(s[i] == '\\' && s[i + 1] == 'X' && s[i + 2] == '0'))
                    {
                        sb.Append(char.ConvertFromUtf32(Convert.ToInt32(s.Substring(i, 8), 16)));
                        i += 8;
                    }
                    i += 4;
                }
                else if (s[i] == '\\' && i + 4 < s.Length && s[i + 1] == 'X' && s[i + 2] == '\\')
                {
                    // \X\ followed by two hex digits is a single character whose code equals that
                    // byte value, e.g. C4 gives U+00C4.
                    sb.Append((char)Convert.ToInt32(s.Substring(i + 3, 2), 16));
                    i += 5;
                }
                else if (s[i] == '\\' && i + 3 < s.Length && s[i + 1] == 'S' && s[i + 2] == '\\')
                {
                    // \S\ shifts the next character up by 128; on page 0 that code is used
                    // directly, otherwise the byte is decoded with code page 28591 + page, so page
                    // 4 uses 28595.
                    sb.Append(page == 0 ? (char)(s[i + 3] + 128) : CodePagesEncodingProvider.Instance.GetEncoding(28591 + page).GetString(new[] { (byte)(s[i + 3] + 128) })[0]);
                    i += 4;
                }
                else if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '\\') { sb.Append('\\'); i += 2; }
                else { sb.Append(s[i]); i++; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Factors converting file units to metres, square metres, cubic metres and kilograms; each
        /// stays 1 when no matching unit is declared.
        /// </summary>
        class Units
        {
            public double Length = 1, Area = 1, Volume = 1, Mass = 1;
        }

        /// <summary>
        /// When any IFCUNITASSIGNMENT exists, only the SI units it lists are used; otherwise every
        /// IFCSIUNIT counts, and a later unit of the same kind overwrites an earlier one.
        /// </summary>
        static Units ReadUnits(Dictionary<int, Entity> d)
        {
            var u = new Units();
            var set = new HashSet<int>();
            foreach (var e in d.Values)
                if (e.Type == "IFCUNITASSIGNMENT" && e.Args.Count > 0)
                    foreach (var x in Refs(e.Args[0])) set.Add(x);
            foreach (var e in d.Values)
            {
                if (e.Type != "IFCSIUNIT" || e.Args.Count < 4) continue;
                if (set.Count > 0 && !set.Contains(e.Id)) continue;
                // Args[1] is read as the unit type enum and Args[2] as the prefix enum or null;
                // the unit name at index 3 is not inspected.
                var un = (e.Args[1] as Enum)?.V;
                var pre = (e.Args[2] as Enum)?.V;
                // A missing or unknown prefix gives factor 1; MILLI gives 0.001, so a millimetre
                // area factor is 1e-6 and a volume factor 1e-9.
                double m = pre != null && Prefix.TryGetValue(pre, out var k) ? k : 1.0;
                if (un == "LENGTHUNIT") u.Length = m;
                else if (un == "AREAUNIT") u.Area = m * m;
                else if (un == "VOLUMEUNIT") u.Volume = m * m * m;
                else if (un == "MASSUNIT") u.Mass = pre == "KILO" ? 1.0 : m / 1000.0;
            }
            return u;
        }

        /// <summary>
        /// Multipliers for the SI prefix names as they appear in IFCSIUNIT enums.
        /// </summary>
        static readonly Dictionary<string, double> Prefix = new Dictionary<string, double>
        {
            ["EXA"] = 1e18, ["PETA"] = 1e15, ["TERA"] = 1e12, ["GIGA"] = 1e9, ["MEGA"] = 1e6, ["KILO"] = 1e3,
            ["HECTO"] = 1e2, ["DECA"] = 10, ["DECI"] = 1e-1, ["CENTI"] = 1e-2, ["MILLI"] = 1e-3, ["MICRO"] = 1e-6,
            ["NANO"] = 1e-9, ["PICO"] = 1e-12
        };

        /// <summary>
        /// Turns a parsed value into a plain one: typed values go through ValTyped, an empty string
        /// becomes null, an Enum becomes its text, numbers pass through, and references, lists and
        /// null give null.
        /// </summary>
        static object Val(object v, Units u)
        {
            if (v is Typed tp) return ValTyped(tp.Type, tp.Value, u);
            if (v is string s) return s.Length > 0 ? (object)s : null;
            if (v is Enum e) return e.V;
            if (v is long || v is double) return v;
            return null;
        }

        /// <summary>
        /// Measures are scaled to SI by the file's units, e.g. IFCLENGTHMEASURE(2500) in a
        /// millimetre model gives 2.5. Booleans are true only for .T., logicals keep a third state
        /// as the string "UNKNOWN", and other typed values keep their inner number, string or enum
        /// text.
        /// </summary>
        static object ValTyped(string ty, object v, Units u)
        {
            switch (ty)
            {
                case "IFCBOOLEAN": return (v as Enum)?.V == "T";
                case "IFCLOGICAL":
                    var l = (v as Enum)?.V;
                    return l == "T" ? true : l == "F" ? false : "UNKNOWN";
                case "IFCLENGTHMEASURE":
                case "IFCPOSITIVELENGTHMEASURE":
                case "IFCNONNEGATIVELENGTHMEASURE":
                    return Num(v) * u.Length;
                case "IFCAREAMEASURE": return Num(v) * u.Area;
                case "IFCVOLUMEMEASURE": return Num(v) * u.Volume;
                case "IFCMASSMEASURE": return Num(v) * u.Mass;
                default:
                    if (v is long || v is double) return v;
                    if (v is string s) return s.Length > 0 ? (object)s : null;
                    if (v is Enum e) return e.V;
                    return v?.ToString();
            }
        }

        /// <summary>
        /// Any non-numeric input counts as 0.
        /// </summary>
        static double Num(object x) { return x is long l ? l : x is double d ? d : 0; }

        /// <summary>
        /// Returns null for a missing entity, an index past the end or a non-string argument such
        /// as $ or a typed value.
        /// </summary>
        static string Str(Entity e, int i) { return e == null || i >= e.Args.Count ? null : e.Args[i] as string; }
        /// <summary>
        /// Collects ids from a list of references (other items skipped) or from a single reference;
        /// any other value yields nothing.
        /// </summary>
        static IEnumerable<int> Refs(object o)
        {
            return o is List<object> l ? l.OfType<Ref>().Select(r => r.Id) : o is Ref r ? new[] { r.Id } : Enumerable.Empty<int>();
        }
        /// <summary>
        /// Resolves a Ref to its entity; anything else, or a reference to an absent id, gives null.
        /// </summary>
        static Entity Get(Dictionary<int, Entity> d, object o) { return o is Ref r && d.TryGetValue(r.Id, out var e) ? e : null; }

        /// <summary>
        /// Treats an entity as a model object when it has at least four arguments, the first a
        /// 22-character string (a compressed GlobalId), and its type is not a relationship,
        /// property, type object, style, material, template, quantity set or one of NotObjects. Any
        /// matching exclusion returns false, so the order of checks does not change the result.
        /// </summary>
        static bool IsRootObject(Entity e)
        {
            if (e.Args.Count < 4) return false;
            if (!(e.Args[0] is string g) || g.Length != 22) return false;
            var t = e.Type;
            if (t.StartsWith("IFCREL", StringComparison.Ordinal)) return false;
            if (t.StartsWith("IFCPROPERTY", StringComparison.Ordinal)) return false;
            if (t.EndsWith("TYPE", StringComparison.Ordinal)) return false;
            if (t.EndsWith("STYLE", StringComparison.Ordinal)) return false;
            if (t == "IFCELEMENTQUANTITY") return false;
            if (NotObjects.Contains(t)) return false;
            if (t.StartsWith("IFCMATERIAL", StringComparison.Ordinal)) return false;
            if (t == "IFCPROPERTYSET") return false;
            if (t.EndsWith("PROPERTIES", StringComparison.Ordinal)) return false;
            if (t.EndsWith("PROPERTYSET", StringComparison.Ordinal)) return false;
            if (t.EndsWith("TEMPLATE", StringComparison.Ordinal)) return false;
            if (t == "IFCPROFILEPROPERTIES") return false;
            return true;
        }

        /// <summary>
        /// Looks for the first quoted name in FILE_SCHEMA((...)) in the header before DATA; (or the
        /// first 4000 characters when DATA; is at the start or absent), e.g. FILE_SCHEMA(('IFC4'))
        /// gives "IFC4"; returns "" when none is found.
        /// </summary>
        public static string SchemaOf(string text)
        {
            int i = text.IndexOf("DATA;", StringComparison.Ordinal);
            var m = Regex.Match(i > 0 ? text.Substring(0, i) : text.Substring(0, Math.Min(text.Length, 4000)),
                                "FILE_SCHEMA\\s*\\(\\s*\\(\\s*'([^']*)'", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim().ToUpperInvariant() : "";
        }

        /// <summary>
        /// Spatial structure types: they take LongName from index 7 instead of Tag, and aggregation
        /// under them sets no Parent.
        /// </summary>
        static readonly HashSet<string> Spatial = new HashSet<string>
            { "IFCPROJECT", "IFCSITE", "IFCBUILDING", "IFCBUILDINGSTOREY", "IFCSPACE" };
        /// <summary>
        /// Header-like entities that carry no GlobalId-based object meaning and are excluded from
        /// root objects.
        /// </summary>
        static readonly HashSet<string> NotObjects = new HashSet<string>
            { "IFCOWNERHISTORY", "IFCPERSON", "IFCORGANIZATION", "IFCAPPLICATION", "IFCPERSONANDORGANIZATION" };

        /// <summary>Позиция атрибута PredefinedType у сущностей схемы IFC4.</summary>
        static readonly Dictionary<string, int> Predef4 = new Dictionary<string, int>
        {
            ["IFCWALL"] = 8, ["IFCWALLSTANDARDCASE"] = 8, ["IFCSLAB"] = 8, ["IFCBEAM"] = 8, ["IFCCOLUMN"] = 8,
            ["IFCROOF"] = 8, ["IFCSTAIR"] = 8, ["IFCRAMP"] = 8, ["IFCRAMPFLIGHT"] = 8, ["IFCRAILING"] = 8,
            ["IFCCOVERING"] = 8, ["IFCPLATE"] = 8, ["IFCMEMBER"] = 8, ["IFCFOOTING"] = 8, ["IFCPILE"] = 8,
            ["IFCCURTAINWALL"] = 8, ["IFCBUILDINGELEMENTPROXY"] = 8, ["IFCOPENINGELEMENT"] = 8,
            ["IFCELEMENTASSEMBLY"] = 9, ["IFCDOOR"] = 10, ["IFCWINDOW"] = 10, ["IFCSPACE"] = 9,
            ["IFCSTAIRFLIGHT"] = 12, ["IFCREINFORCINGBAR"] = 12, ["IFCDISTRIBUTIONPORT"] = 9
        };
        /// <summary>
        /// IFC2X schemas only get a PredefinedType for these four types; everything else returns
        /// null there.
        /// </summary>
        static readonly Dictionary<string, int> Predef2x3 = new Dictionary<string, int>
        {
            ["IFCSLAB"] = 8, ["IFCCOVERING"] = 8, ["IFCRAILING"] = 8, ["IFCELEMENTASSEMBLY"] = 9
        };
        /// <summary>
        /// Types for which PredefinedOf always returns null, whatever the schema.
        /// </summary>
        static readonly HashSet<string> NoPredef = new HashSet<string>
        {
            "IFCPROJECT", "IFCSITE", "IFCBUILDING", "IFCBUILDINGSTOREY", "IFCZONE", "IFCGROUP", "IFCSYSTEM",
            "IFCGRID", "IFCANNOTATION"
        };

        /// <summary>
        /// PredefinedType объекта. Для известных позиций без значения возвращается пустая строка,
        /// чтобы отличать пустой атрибут от отсутствующего.
        /// </summary>
        public static string PredefinedOf(Entity e, string schema)
        {
            // Result is null when no position is known and "" when the known position holds no
            // enum.
            if (NoPredef.Contains(e.Type)) return null;
            // The prefixes cover IFC2X3 and similar names, and IFC4 with its later variants; any
            // other schema gives null.
            bool s2 = schema.StartsWith("IFC2X", StringComparison.Ordinal);
            bool s4 = schema.StartsWith("IFC4", StringComparison.Ordinal);
            if (!s2 && !s4) return null;
            if ((s2 ? Predef2x3 : Predef4).TryGetValue(e.Type, out int idx))
                return idx < e.Args.Count && e.Args[idx] is Enum ev ? ev.V : "";
            // For IFC4 types not in the table, an enum at index 8 is taken as the predefined type,
            // except on relationships; e.g. an unlisted element with .USERDEFINED. there returns
            // "USERDEFINED".
            if (s4 && e.Args.Count > 8 && e.Args[8] is Enum av && !e.Type.StartsWith("IFCREL", StringComparison.Ordinal)) return av.V;
            return null;
        }

        /// <summary>
        /// Maps each upper-case type name to its mixed-case spelling for display.
        /// </summary>
        internal static readonly Dictionary<string, string> Names = ("IfcProject IfcSite IfcBuilding IfcBuildingStorey IfcSpace IfcZone IfcWall IfcWallStandardCase IfcWallElementedCase IfcCurtainWall IfcSlab IfcSlabStandardCase IfcRoof IfcColumn IfcColumnStandardCase IfcBeam IfcBeamStandardCase IfcMember IfcPlate IfcFooting IfcPile IfcStair IfcStairFlight IfcRamp IfcRampFlight IfcRailing IfcDoor IfcWindow IfcOpeningElement IfcVoidingFeature IfcCovering IfcBuildingElementProxy IfcElementAssembly IfcFurniture IfcFurnishingElement IfcSanitaryTerminal IfcWasteTerminal IfcLightFixture IfcOutlet IfcSwitchingDevice IfcJunctionBox IfcElectricDistributionBoard IfcElectricAppliance IfcCableSegment IfcCableCarrierSegment IfcCableFitting IfcCableCarrierFitting IfcPipeSegment IfcPipeFitting IfcDuctSegment IfcDuctFitting IfcDuctSilencer IfcAirTerminal IfcDamper IfcFan IfcCoil IfcFilter IfcValve IfcFlowMeter IfcFlowInstrument IfcPump IfcTank IfcBoiler IfcSpaceHeater IfcUnitaryEquipment IfcReinforcingBar IfcReinforcingMesh IfcTendon IfcCivilElement IfcGeographicElement IfcDistributionElement IfcFlowTerminal IfcFlowSegment IfcFlowFitting IfcShadingDevice IfcChimney IfcBearing IfcDiscreteAccessory IfcMechanicalFastener IfcFastener IfcTransportElement IfcSystem IfcDistributionSystem IfcDistributionPort IfcGroup IfcAnnotation IfcGrid IfcProxy IfcFireSuppressionTerminal IfcSensor IfcAlarm IfcController IfcActuator IfcMedicalDevice IfcCommunicationsAppliance IfcAudioVisualAppliance IfcLamp")
            .Split(' ').ToDictionary(x => x.ToUpperInvariant(), x => x);

        /// <summary>
        /// Unlisted names are rebuilt as "Ifc", the fourth character as-is, then the rest
        /// lower-cased, so "IFCFOOBAR" gives "IfcFoobar"; names of three characters or fewer come
        /// back unchanged.
        /// </summary>
        public static string IfcName(string upper) { return Names.TryGetValue(upper, out var n) ? n : (upper.Length > 3 ? "Ifc" + upper[3] + upper.Substring(4).ToLowerInvariant() : upper); }

        /// <summary>Объекты модели + их свойства (из наборов свойств и количеств) + привязка к типу и уровню.</summary>
        public static List<El> Read(string path)
        {
            // The whole file is read as UTF-8; non-ASCII text in strings is normally carried by
            // the escapes handled in DecodeString.
            var text = File.ReadAllText(path, Encoding.UTF8);
            var d = Parse(text);
            string schema = SchemaOf(text);
            var u = ReadUnits(d);
            // Keyed by STEP #id and holding root objects only, so relationships can only attach
            // data to objects in this map.
            var byId = new Dictionary<int, El>();

            // корневые объекты
            foreach (var e in d.Values)
            {
                if (!IsRootObject(e)) continue;
                // Id and Uid both take the GlobalId string from argument 0.
                var el = new El { Id = (string)e.Args[0], Uid = (string)e.Args[0], Ifc = IfcName(e.Type) };
                el.Attrs["GlobalId"] = el.Uid;
                var nm = Str(e, 2);
                if (!string.IsNullOrEmpty(nm)) el.Attrs["Name"] = nm;
                var dsc = Str(e, 3);
                if (!string.IsNullOrEmpty(dsc)) el.Attrs["Description"] = dsc;
                var ot = e.Args.Count > 4 ? Str(e, 4) : null;
                // ObjectType at index 4 is skipped for the project.
                if (!string.IsNullOrEmpty(ot) && e.Type != "IFCPROJECT") el.Attrs["ObjectType"] = ot;
                if (Spatial.Contains(e.Type) && e.Type != "IFCPROJECT")
                {
                    var ln = Str(e, 7);
                    if (!string.IsNullOrEmpty(ln)) el.Attrs["LongName"] = ln;
                }
                // The project keeps its LongName at index 5, while spatial elements use index 7
                // and other objects store index 7 as Tag.
                if (e.Type == "IFCPROJECT") { var lp = Str(e, 5); if (!string.IsNullOrEmpty(lp)) el.Attrs["LongName"] = lp; }
                if (!Spatial.Contains(e.Type)) { var tg = Str(e, 7); if (!string.IsNullOrEmpty(tg)) el.Attrs["Tag"] = tg; }
                el.Predefined = PredefinedOf(e, schema);
                // Without a name, the display name falls back to the IFC class name.
                el.Name = nm ?? el.Ifc;
                el.Category = el.Ifc;
                el.CatId = e.Type;
                byId[e.Id] = el;
            }

            // связки
            var typeOf = new Dictionary<int, Entity>();     // элемент -> тип
            // One pass over all entities; containment always overwrites Level, while aggregation
            // only fills an empty one.
            foreach (var e in d.Values)
            {
                switch (e.Type)
                {
                    case "IFCRELDEFINESBYPROPERTIES":
                    {
                        // RelatedObjects sit at index 4 and the property definition at index 5;
                        // overwrite is true, so a later relation replaces same-named values.
                        var ps = PropertySets(Get(d, e.Args.Count > 5 ? e.Args[5] : null), d, u);
                        foreach (var objId in Refs(e.Args.Count > 4 ? e.Args[4] : null))
                            if (byId.TryGetValue(objId, out var el)) Merge(el, ps, true);
                        break;
                    }
                    case "IFCRELAGGREGATES":
                    case "IFCRELNESTS":
                    {
                        // Aggregation and nesting use the relating object at 4 and related objects
                        // at 5; the parent must itself be a root object.
                        var parent = Get(d, e.Args.Count > 4 ? e.Args[4] : null);
                        if (parent == null || !byId.TryGetValue(parent.Id, out var p)) break;
                        // Under a spatial parent no Parent link is set, and only a storey gives an
                        // empty Level its Name (index 2); under any other parent Parent becomes
                        // the parent's GlobalId.
                        bool storey = Spatial.Contains(parent.Type);
                        foreach (var objId in Refs(e.Args.Count > 5 ? e.Args[5] : null))
                        {
                            if (!byId.TryGetValue(objId, out var c)) continue;
                            if (storey)
                            {
                                // элемент, агрегированный этажу, лежит на этаже
                                if (parent.Type == "IFCBUILDINGSTOREY" && string.IsNullOrEmpty(c.Level)) c.Level = Str(parent, 2) ?? "";
                            }
                            else c.Parent = p.Uid;
                        }
                        break;
                    }
                    case "IFCRELDEFINESBYTYPE":
                    {
                        // The type object is at index 5 and need not be a root object; the last
                        // relation seen for an object wins.
                        var ty = Get(d, e.Args.Count > 5 ? e.Args[5] : null);
                        foreach (var objId in Refs(e.Args.Count > 4 ? e.Args[4] : null))
                            if (ty != null) typeOf[objId] = ty;
                        break;
                    }
                    case "IFCRELCONTAINEDINSPATIALSTRUCTURE":
                    {
                        // Only a storey sets Level, using its Name; containment in a site,
                        // building or space leaves Level as it was.
                        var st = Get(d, e.Args.Count > 5 ? e.Args[5] : null);
                        string lvl = st == null ? "" : Str(st, 2) ?? "";
                        foreach (var objId in Refs(e.Args.Count > 4 ? e.Args[4] : null))
                            if (byId.TryGetValue(objId, out var c) && st != null && st.Type == "IFCBUILDINGSTOREY") c.Level = lvl;
                        break;
                    }
                    case "IFCRELASSOCIATESMATERIAL":
                    {
                        // Material names are appended without repeating names the object already
                        // has.
                        var m = MaterialNames(d, Get(d, e.Args.Count > 5 ? e.Args[5] : null));
                        foreach (var objId in Refs(e.Args.Count > 4 ? e.Args[4] : null))
                            if (byId.TryGetValue(objId, out var c)) c.Materials.AddRange(m.Where(n => !c.Materials.Contains(n)));
                        break;
                    }
                    case "IFCRELASSOCIATESCLASSIFICATION":
                    {
                        var cr = Get(d, e.Args.Count > 5 ? e.Args[5] : null);
                        if (cr == null) break;
                        var cls = new Cls();
                        if (cr.Type == "IFCCLASSIFICATIONREFERENCE")
                        {
                            // The code value is Identification at index 1, falling back to Name at
                            // index 2.
                            cls.Val = Str(cr, 1) ?? Str(cr, 2) ?? "";
                            // поднимемся до IFCCLASSIFICATION, у которой есть Name
                            var rcur = Get(d, cr.Args.Count > 3 ? cr.Args[3] : null);
                            // Follows ReferencedSource (index 3) through nested references until a
                            // non-reference is reached.
                            while (rcur != null && rcur.Type == "IFCCLASSIFICATIONREFERENCE")
                                rcur = Get(d, rcur.Args.Count > 3 ? rcur.Args[3] : null);
                            // The system name is the Name at index 3 of the IFCCLASSIFICATION
                            // reached; otherwise it is "".
                            cls.Sys = rcur != null && rcur.Type == "IFCCLASSIFICATION" ? Str(rcur, 3) ?? "" : "";
                        }
                        else if (cr.Type == "IFCCLASSIFICATION") cls.Sys = Str(cr, 3) ?? "";
                        foreach (var objId in Refs(e.Args.Count > 4 ? e.Args[4] : null))
                            if (byId.TryGetValue(objId, out var c)) c.Classifications.Add(cls);
                        break;
                    }
                }
            }

            // имя типа и свойства типа — узлу элемента
            foreach (var kv in typeOf)
            {
                if (!byId.TryGetValue(kv.Key, out var el)) continue;
                // TypeName comes from the type object's Name at index 2 and is skipped when empty.
                var tn = Str(kv.Value, 2);
                if (tn != null && tn.Length > 0) el.Attrs["TypeName"] = tn;
            }
            foreach (var kv in typeOf)
            {
                if (!byId.TryGetValue(kv.Key, out var el)) continue;
                // The type's HasPropertySets list is at index 5; merging with overwrite false runs
                // after all relations, so values already on the element win.
                if (kv.Value.Args.Count <= 5) continue;
                foreach (var pid in Refs(kv.Value.Args[5]))
                    Merge(el, PropertySets(d.TryGetValue(pid, out var pe) ? pe : null, d, u), false); // своё у элемента важнее
            }

            // уровень вверх по агрегации, если у элемента не нашлось
            var withId = new Dictionary<string, El>();
            // On a duplicated GlobalId the first element keeps the key.
            foreach (var el in byId.Values) if (!withId.ContainsKey(el.Uid)) withId[el.Uid] = el;
            foreach (var el in byId.Values)
            {
                // Walks up to ten Parent steps until a Level is found or a parent is missing; e.g.
                // a door nested in an assembly contained in a storey takes the assembly's Level.
                string pu = el.Parent; int guard = 0;
                while (string.IsNullOrEmpty(el.Level) && pu != null && guard++ < 10)
                {
                    if (!withId.TryGetValue(pu, out var par)) break;
                    el.Level = par.Level; pu = par.Parent;
                }
            }
            // сами уровни
            foreach (var kv in byId)
                if (kv.Value.Ifc.Equals("IfcBuildingStorey", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(kv.Value.Level))
                    kv.Value.Level = kv.Value.Attrs.TryGetValue("Name", out var n) ? n : "";

            return byId.Values.ToList();

            // Creates the target set when missing, then copies each value, replacing existing ones
            // only when overwrite is true.
            void Merge(El target, Dictionary<string, Dictionary<string, object>> sets, bool overwrite)
            {
                foreach (var set in sets)
                {
                    if (!target.Ps.TryGetValue(set.Key, out var dst))
                        target.Ps[set.Key] = dst = new Dictionary<string, object>();
                    foreach (var pv in set.Value)
                        if (overwrite || !dst.ContainsKey(pv.Key)) dst[pv.Key] = pv.Value;
                }
            }
        }

        /// <summary>Свойства объекта: IfcPropertySet.HasProperties и IfcElementQuantity.Quantities.</summary>
        static Dictionary<string, Dictionary<string, object>> PropertySets(Entity ps, Dictionary<int, Entity> d, Units u)
        {
            var r = new Dictionary<string, Dictionary<string, object>>();
            if (ps == null) return r;
            string set = Str(ps, 2) ?? "";
            var props = new Dictionary<string, object>();
            if (ps.Type == "IFCPROPERTYSET" && ps.Args.Count > 4)
            {
                // HasProperties is at index 4; each property's Name is at 0 and its value at 2.
                foreach (var pid in Refs(ps.Args[4]))
                {
                    if (!d.TryGetValue(pid, out var p)) continue;
                    string nm = Str(p, 0);
                    if (nm == null) continue;
                    object v = null;
                    if (p.Type == "IFCPROPERTYSINGLEVALUE") v = Val(p.Args.Count > 2 ? p.Args[2] : null, u);
                    else if (p.Type == "IFCPROPERTYENUMERATEDVALUE" && p.Args.Count > 2 && p.Args[2] is List<object> en)
                    {
                        // A single enumerated value keeps its type; several are joined with "; "
                        // using Ids.ValStr.
                        var vals = en.Select(x => Val(x, u)).Where(x => x != null).ToList();
                        if (vals.Count == 1) v = vals[0];
                        else if (vals.Count > 1) v = string.Join("; ", vals.Select(Ids.ValStr));
                    }
                    else if (p.Type == "IFCPROPERTYLISTVALUE" && p.Args.Count > 2 && p.Args[2] is List<object> ln)
                    {
                        // List values are always joined into one string, even when only one item
                        // remains.
                        var vals = ln.Select(x => Val(x, u)).Where(x => x != null).ToList();
                        if (vals.Count > 0) v = string.Join("; ", vals.Select(Ids.ValStr));
                    }
                    // Properties whose value resolves to null are left out.
                    if (v != null) props[nm] = v;
                }
            }
            else if (ps.Type == "IFCELEMENTQUANTITY" && ps.Args.Count > 5)
            {
                // Quantities are at index 5, each with Name at 0 and the value at 3.
                foreach (var qid in Refs(ps.Args[5]))
                {
                    if (!d.TryGetValue(qid, out var q) || q.Args.Count < 4) continue;
                    string nm = Str(q, 0);
                    // The factor follows the quantity kind; other kinds keep factor 1.
                    double f = q.Type == "IFCQUANTITYLENGTH" ? u.Length :
                               q.Type == "IFCQUANTITYAREA" ? u.Area :
                               q.Type == "IFCQUANTITYVOLUME" ? u.Volume :
                               q.Type == "IFCQUANTITYWEIGHT" ? u.Mass : 1;
                    var val = q.Args[3];
                    if (nm != null && (val is double || val is long))
                        props[nm] = q.Type == "IFCQUANTITYCOUNT" && val is long cl ? (object)cl : Num(val) * f;
                }
            }
            r[set] = props;
            return r;
        }

        /// <summary>
        /// Collects IFCMATERIAL names by recursing through usages, layer sets, layers,
        /// constituents, profiles and lists, stopping beyond depth 5; duplicates are removed
        /// keeping first-seen order.
        /// </summary>
        static List<string> MaterialNames(Dictionary<int, Entity> d, Entity m)
        {
            var outp = new List<string>();
            void Rec(Entity e, int depth)
            {
                if (e == null || depth > 5) return;
                switch (e.Type)
                {
                    case "IFCMATERIAL": { var nm = Str(e, 0); if (!string.IsNullOrEmpty(nm)) outp.Add(nm); break; }
                    // Usages and layers point to their set or material at index 0; constituents,
                    // constituent sets, profile sets and profiles use index 2.
                    case "IFCMATERIALLAYERSETUSAGE": Rec(Get(d, e.Args[0]), depth + 1); break;
                    case "IFCMATERIALLAYERSET":
                        foreach (var r in Refs(e.Args[0])) { d.TryGetValue(r, out var l); Rec(l, depth + 1); }
                        break;
                    case "IFCMATERIALLAYER": Rec(Get(d, e.Args[0]), depth + 1); break;
                    case "IFCMATERIALCONSTITUENTSET":
                        foreach (var r in Refs(e.Args.Count > 2 ? e.Args[2] : null)) { d.TryGetValue(r, out var c); Rec(c, depth + 1); }
                        break;
                    case "IFCMATERIALCONSTITUENT": Rec(Get(d, e.Args.Count > 2 ? e.Args[2] : null), depth + 1); break;
                    case "IFCMATERIALPROFILESETUSAGE": Rec(Get(d, e.Args[0]), depth + 1); break;
                    case "IFCMATERIALPROFILESET":
                        foreach (var r in Refs(e.Args.Count > 2 ? e.Args[2] : null)) { d.TryGetValue(r, out var c); Rec(c, depth + 1); }
                        break;
                    case "IFCMATERIALPROFILE": Rec(Get(d, e.Args.Count > 2 ? e.Args[2] : null), depth + 1); break;
                    case "IFCMATERIALLIST":
                        foreach (var r in Refs(e.Args[0])) { d.TryGetValue(r, out var c); Rec(c, depth + 1); }
                        break;
                }
            }
            Rec(m, 0);
            return outp.Distinct().ToList();
        }

        // ---------------- компрессия GlobalId ----------------

        const string B64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// Writes the 128-bit GUID value as 22 six-bit digits, most significant first; 22 × 6 = 132
        /// bits, so the first digit carries only the top two bits.
        /// </summary>
        public static string Compress(Guid g)
        {
            var hex = g.ToString("N");
            // The leading "0" keeps BigInteger from reading a first hex digit of 8 or higher as a
            // negative number.
            var n = System.Numerics.BigInteger.Parse("0" + hex, NumberStyles.HexNumber, Inv);
            var sb = new StringBuilder();
            for (int i = 0; i < 22; i++)
            {
                // For i = 0 the shift is 126 bits and for i = 21 it is 0, so each step takes the
                // next six bits down.
                sb.Append(B64[(int)((n >> (6 * (21 - i))) & 63)]);
            }
            return sb.ToString();
        }
    }
}
