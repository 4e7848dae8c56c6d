/*
 * Reads Renga's two IFC mapping files into a RengaMaps. The type map becomes, for each Renga
 * object type GUID, the IFC classes it maps to. The parameter map becomes PsetDef/PropDef entries
 * with source strings. Every problem is stored as an RIssue with its file and line. Both files are
 * parsed into JNode trees that keep 1-based line numbers. DataRows and OverridesResult read what
 * Check filled in: DataRows counts filled values per mapped property in the exported elements, and
 * OverridesResult lists elements whose IFC class differs from the type map. ExportSettings finds
 * the mapping file paths in Settings.ini.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxtaTix
{
    /// <summary>Проверка файлов сопоставления IFC-экспорта Renga (export_type.json и
    /// export_attr_qto_pset.json): что остановит или испортит выгрузку, что из них выгрузилось.</summary>
    public static class RengaMapCheck
    {
        /// <summary>
        /// Name of the pseudo set built from an "attributes" section. DataRows reads properties of
        /// this set from El.Attrs instead of El.Ps.
        /// </summary>
        public const string Attributes = "(атрибуты)";
        /// <summary>
        /// The whole string must be one braced GUID, and group 1 holds the GUID without its braces.
        /// Values are trimmed before matching, so surrounding spaces pass but any other extra text
        /// does not.
        /// </summary>
        static readonly Regex OneGuid = new Regex(@"^\{([0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12})\}$");
        /// <summary>
        /// These classes are left out of the Unmapped rows in DataRows even when no set maps them.
        /// </summary>
        static readonly string[] projectLevel = { "IfcProject", "IfcSite", "IfcBuilding", "IfcBuildingStorey" };

        /// <summary>Узел JSON со строкой, на которой он стоит (у значения свойства — строка ключа).</summary>
        class JNode
        {
            /// <summary>
            /// 1-based. For a property value, Read overwrites it with the line of the key.
            /// </summary>
            public int Line;
            public JsonTokenType Type;
            /// <summary>
            /// Set only for string tokens. Numbers, booleans and null leave it null, and Check then
            /// marks such a property as Junk.
            /// </summary>
            public string Text;
            /// <summary>
            /// This is a list, not a dictionary, so key order and repeated keys survive for the
            /// duplicate check in Check.
            /// </summary>
            public List<KeyValuePair<string, JNode>> Props = new List<KeyValuePair<string, JNode>>();
            public List<JNode> Items = new List<JNode>();
        }

        /// <summary>
        /// Recursive descent from a reader already positioned on a value token. On return the
        /// reader sits on that value's last token (the End token for containers), so the caller's
        /// next Read moves past it.
        /// </summary>
        static JNode Read(ref Utf8JsonReader r, List<int> starts)
        {
            var n = new JNode { Type = r.TokenType, Line = LineOf(starts, r.TokenStartIndex) };
            if (r.TokenType == JsonTokenType.StartObject)
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    // Inside an object each token here is a PropertyName, and the following Read
                    // moves to its value.
                    string key = r.GetString();
                    int line = LineOf(starts, r.TokenStartIndex);
                    r.Read();
                    JNode v = Read(ref r, starts);
                    v.Line = line;
                    n.Props.Add(new KeyValuePair<string, JNode>(key, v));
                }
            else if (r.TokenType == JsonTokenType.StartArray)
                while (r.Read() && r.TokenType != JsonTokenType.EndArray) n.Items.Add(Read(ref r, starts));
            else if (r.TokenType == JsonTokenType.String) n.Text = r.GetString();
            return n;
        }

        static int LineOf(List<int> starts, long pos)
        {
            int i = starts.BinarySearch((int)pos);
            return (i >= 0 ? i : ~i - 1) + 1;
        }

        /// <summary>Файл как дерево JSON; null — файла нет или это не JSON (замечание уже записано).</summary>
        static JNode Load(RengaMaps m, string path, string what, MapReport rep)
        {
            string file = Path.GetFileName(path ?? "");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                m.Issues.Add(new RIssue { File = file, Sev = Sev.Error, Code = "file", Msg = "Файл " + what + " не найден: " + path });
                return null;
            }
            byte[] data = File.ReadAllBytes(path);
            // A UTF-8 BOM is cut off before both the reader and the line table, so token offsets
            // and line starts count from the same byte.
            int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            var span = new ReadOnlySpan<byte>(data, skip, data.Length - skip);
            var starts = new List<int> { 0 };
            for (int i = 0; i < span.Length; i++) if (span[i] == '\n') starts.Add(i + 1);
            // Only the parameter map passes a report, which keeps the source text lines with CR
            // removed.
            if (rep != null) { rep.Source = path; rep.Lines = Encoding.UTF8.GetString(span).Split('\n').Select(l => l.TrimEnd('\r')).ToArray(); }
            try
            {
                // Trailing commas and comments are not reported as errors.
                var r = new Utf8JsonReader(span, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (!r.Read()) throw new JsonException("пустой файл", path, 0, 0);
                JNode root = Read(ref r, starts);
                // Valid JSON whose root is an array or a scalar is reported here.
                if (root.Type == JsonTokenType.StartObject) return root;
                m.Issues.Add(new RIssue { File = file, Line = 1, Sev = Sev.Error, Code = "json", Msg = "Файл " + what + " — не объект JSON { … }" });
            }
            catch (JsonException ex)
            {
                m.Issues.Add(new RIssue { File = file, Line = (int)(ex.LineNumber ?? 0) + 1, Sev = Sev.Error, Code = "json",
                    Msg = "Файл " + what + " — не JSON: " + ex.Message });
            }
            return null;
        }

        /// <summary>Класс IFC ключа («IfcWall» или «IfcWall.PREDEFINED»); пусто и замечание — класса нет.</summary>
        static string ClassOf(RengaMaps m, string file, string key, int line)
        {
            // Only the part before the first dot is resolved. An empty result both records the
            // error and tells callers to skip the key.
            string cls = MapCheck.ResolveEntity(key.Split('.')[0]);
            if (cls.Length == 0)
                m.Issues.Add(new RIssue { File = file, Line = line, Sev = Sev.Error, Code = "class",
                    Msg = "Неизвестный класс IFC " + MapCheck.Q(key.Split('.')[0]) + " — Renga его не выгрузит" });
            return cls;
        }

        /// <summary>Тип данных свойства, если его называет источник (расчётная характеристика Renga).</summary>
        static string DTypeOf(string qty)
        {
            // Checks are ordinal and run in this order, so the first match wins. Examples:
            // "NetArea" gives Area, "NumberOfRisers" gives Integer, "SheetNumber" gives "" (no
            // type), and "Perimeter" falls through to Length.
            if (qty.Contains("Area")) return "Area";
            if (qty.Contains("Volume")) return "Volume";
            if (qty.Contains("Mass")) return "Mass";
            if (qty.Contains("Count") || qty.StartsWith("NumberOf", StringComparison.Ordinal)) return "Integer";
            if (qty.Contains("Angle")) return "PlaneAngle";
            if (qty == "SheetNumber") return "";
            return "Length";
        }

        /// <summary>
        /// A missing or broken type map does not stop the parameter map from being read. A broken
        /// parameter map makes Check return with only the type results and issues.
        /// </summary>
        public static RengaMaps Check(string typeMapPath, string paramMapPath)
        {
            var m = new RengaMaps();
            string tf = Path.GetFileName(typeMapPath ?? "");
            JNode types = Load(m, typeMapPath, "сопоставления типов", null);
            if (types != null)
                foreach (var kv in types.Props)
                {
                    string cls = ClassOf(m, tf, kv.Key, kv.Value.Line);
                    // The class was already resolved above, so a non-array value under an unknown
                    // class gives two errors on the same line.
                    if (kv.Value.Type != JsonTokenType.StartArray)
                    {
                        m.Issues.Add(new RIssue { File = tf, Line = kv.Value.Line, Sev = Sev.Error, Code = "type",
                            Msg = MapCheck.Q(kv.Key) + ": ожидается список типов объектов Renga [ \"{guid}\", … ]" });
                        continue;
                    }
                    foreach (JNode it in kv.Value.Items)
                    {
                        Guid g;
                        // Guid.TryParse accepts several layouts, with or without braces or
                        // hyphens. Non-string items have a null Text and fail here.
                        if (it.Text == null || !Guid.TryParse(it.Text, out g))
                        {
                            m.Issues.Add(new RIssue { File = tf, Line = it.Line, Sev = Sev.Error, Code = "type",
                                Msg = MapCheck.Q(kv.Key) + ": " + MapCheck.Q(it.Text ?? "") + " — не GUID типа объекта Renga" });
                            continue;
                        }
                        // Unknown type GUIDs only warn and are still stored, so they still take
                        // part in OverridesResult.
                        if (!RengaTypes.Names.ContainsKey(g))
                            m.Issues.Add(new RIssue { File = tf, Line = it.Line, Sev = Sev.Warning, Code = "type",
                                Msg = MapCheck.Q(kv.Key) + ": в Renga нет типа объекта " + g.ToString("B") });
                        if (cls.Length == 0) continue;
                        List<string> list;
                        // Keys are normalised to the braced "B" form, so different spellings of
                        // one GUID share a list. A type listed under several classes collects each
                        // class once.
                        if (!m.TypeClasses.TryGetValue(g.ToString("B"), out list)) m.TypeClasses[g.ToString("B")] = list = new List<string>();
                        if (!list.Contains(cls)) list.Add(cls);
                    }
                }

            string pf = Path.GetFileName(paramMapPath ?? "");
            JNode pars = Load(m, paramMapPath, "сопоставления параметров", m.Params);
            if (pars == null) return m;
            foreach (var kv in pars.Props)
            {
                if (kv.Value.Type != JsonTokenType.StartObject) continue;           // name, type, version
                string cls = ClassOf(m, pf, kv.Key, kv.Value.Line);
                if (cls.Length == 0) continue;
                // Records property names seen under this key, ignoring case, across all its
                // sections and sets, with the line of the first one. A repeat anywhere under the
                // key gives a "twice" warning.
                var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var sec in kv.Value.Props)
                {
                    // An "attributes" section holds properties directly, so it is wrapped as one
                    // set named Attributes. Any other section holds named sets. A section that is
                    // not an object has no Props and adds nothing.
                    var sets = sec.Key == "attributes"
                        ? new List<KeyValuePair<string, JNode>> { new KeyValuePair<string, JNode>(Attributes, sec.Value) }
                        : sec.Value.Props;
                    foreach (var set in sets)
                    {
                        // The set is registered for this class even if all of its properties turn
                        // out bad.
                        var ps = new PsetDef { Line = set.Value.Line, Name = set.Key, Scope = "I" };
                        ps.Entities.Add(cls);
                        m.Params.Psets.Add(ps);
                        foreach (var p in set.Value.Props)
                        {
                            var pr = new PropDef { Line = p.Value.Line, Name = p.Key, Param = p.Value.Text ?? "" };
                            ps.Props.Add(pr);
                            int first;
                            if (seen.TryGetValue(p.Key, out first))
                                m.Issues.Add(new RIssue { File = pf, Line = pr.Line, Sev = Sev.Warning, Code = "twice",
                                    Msg = cls + ": свойство " + MapCheck.Q(p.Key) + " уже задано в строке " + first + " — выгрузится одно из них" });
                            else seen[p.Key] = pr.Line;
                            // Param is "" when the JSON value is not a string, so the match fails
                            // and Junk hides the property from DataRows. A string that is not a
                            // braced GUID only warns and is still counted.
                            Match g = OneGuid.Match(pr.Param.Trim());
                            string qn;
                            if (!g.Success)
                            {
                                pr.Junk = p.Value.Text == null;
                                m.Issues.Add(new RIssue { File = pf, Line = pr.Line, Sev = Sev.Warning, Code = "source",
                                    Msg = cls + "." + p.Key + ": источник " + MapCheck.Q(pr.Param) + " — не {GUID} параметра, характеристики или свойства Renga" });
                            }
                            else if (RengaQty.Names.TryGetValue(new Guid(g.Groups[1].Value), out qn))
                            {
                                // A known quantity name sets the expected data type, and the ""
                                // result adds nothing to DTypes. A GUID found in RengaParams adds
                                // no issue.
                                pr.DType = DTypeOf(qn);
                                if (pr.DType.Length > 0) pr.DTypes.Add(pr.DType);
                            }
                            else if (!RengaParams.Names.ContainsKey(new Guid(g.Groups[1].Value)))
                                m.Issues.Add(new RIssue { File = pf, Line = pr.Line, Sev = Sev.Info, Code = "source",
                                    Msg = cls + "." + p.Key + ": " + pr.Param + " — не параметр и не характеристика Renga; выгрузится, только если это свойство проекта" });
                        }
                    }
                }
            }
            return m;
        }

        /// <summary>Настройки IFC-экспорта Renga (Settings.ini в каталоге): файлы сопоставления и «_ini».</summary>
        public static Dictionary<string, string> ExportSettings(string installFolder)
        {
            var res = new Dictionary<string, string>();
            string ini = Path.Combine(installFolder ?? "", "Settings.ini");
            if (string.IsNullOrEmpty(installFolder) || !File.Exists(ini)) return res;
            foreach (string line in File.ReadAllLines(ini))
            {
                // Lines with no '=', or with '=' first, are skipped. Keys are trimmed and compared
                // case-sensitively, and a later line overwrites an earlier one.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                // Surrounding quotes are removed after trimming. A relative path is combined with
                // installFolder.
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim().Trim('"');
                if ((key == "IfcEntityTypeMappingFilePath" || key == "IfcMappingFilePath") && val.Length > 0)
                    res[key] = Path.IsPathRooted(val) ? val : Path.Combine(installFolder, val);
            }
            // _ini is added only when at least one mapping path was found.
            if (res.Count > 0) res["_ini"] = ini;
            return res;
        }

        static bool IsClass(string ifc, string cls)
        {
            // Matches the exact class or its StandardCase/ElementedCase variants, ignoring case.
            // IsClass("IFCWALLSTANDARDCASE", "IfcWall") is true, but the reverse is false.
            return new[] { cls, cls + "StandardCase", cls + "ElementedCase" }.Contains(ifc, StringComparer.OrdinalIgnoreCase);
        }

        static List<El> ElementsOf(Dictionary<string, List<El>> byClass, string cls)
        {
            // Gathers the elements of every exported class that IsClass matches, because the
            // byClass keys are exact IFC names.
            return byClass.Where(kv => IsClass(kv.Key, cls)).SelectMany(kv => kv.Value).ToList();
        }

        static void Item(MapDataRow r, El el, string text)
        {
            // Only the first LimitItems elements are kept as examples. The counters still count
            // every element.
            if (r.Items.Count < MapData.LimitItems)
                r.Items.Add(new KeyValuePair<MElem, string>(new MElem { Uid = el.Uid, Cls = el.Ifc, Category = el.Category, Name = el.Name }, text));
        }

        /// <summary>Что выгрузилось: по каждому классу и свойству сопоставления — у скольких объектов IFC оно заполнено.</summary>
        public static List<MapDataRow> DataRows(RengaMaps maps, List<El> elements, Func<string, string> sourceTitle)
        {
            var rows = new List<MapDataRow>();
            var byClass = elements.GroupBy(e => e.Ifc, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var mapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PsetDef ps in maps.Params.Psets)
                foreach (string ent in ps.Entities)
                {
                    List<El> els = ElementsOf(byClass, ent);
                    // Classes are marked as mapped before the Junk filter, so a set whose
                    // properties are all junk still keeps its class out of the Unmapped rows.
                    foreach (El el in els) mapped.Add(el.Ifc);
                    List<PropDef> props = ps.Props.Where(p => !p.Junk).ToList();
                    if (props.Count == 0) continue;
                    if (els.Count == 0)
                    {
                        // With no exported elements of the class, the set gets one info row with
                        // no property instead of one row per property.
                        rows.Add(new MapDataRow(ps, ent, null) { Status = MapData.NoElements, Sev = Sev.Info,
                            Note = "В IFC нет объектов класса " + ent + " — набор «" + ps.Name + "» (" + props.Count + " свойств) не выгрузился." });
                        continue;
                    }
                    foreach (PropDef pr in props)
                    {
                        var r = new MapDataRow(ps, ent, pr) { N = els.Count };
                        // If sourceTitle is given, it turns the source into a display title.
                        // Otherwise the raw string is shown.
                        r.Param = sourceTitle != null ? sourceTitle(pr.Param) : pr.Param;
                        foreach (El el in els)
                        {
                            object v = null;
                            Dictionary<string, object> set;
                            string a;
                            // For attributes, presence also needs a non-null value, and the
                            // assignment inside the condition copies it to v. For sets, both the
                            // set and the property must exist, and a stored null counts as empty.
                            bool has = ps.Name == Attributes
                                ? el.Attrs.TryGetValue(pr.Name, out a) && (v = a) != null
                                : el.Ps.TryGetValue(ps.Name, out set) && set.TryGetValue(pr.Name, out v);
                            // Values are converted to text in the invariant culture. A null or
                            // whitespace value counts as empty, not missing.
                            if (!has) { r.NMissing++; Item(r, el, "свойство не выгрузилось"); }
                            else if (v == null || Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim().Length == 0)
                            { r.NEmpty++; Item(r, el, "свойство пустое"); }
                            else r.NOk++;
                        }
                        // N is above zero here because classes with no elements were handled
                        // earlier. Example: N=10, NOk=7, NMissing=2 and NEmpty=1 give Partial,
                        // with both counts in the note. NOk=0 gives Empty even when the values are
                        // present but blank.
                        if (r.NOk == r.N) { r.Status = MapData.Ok; r.Sev = Sev.Info; }
                        else if (r.NOk == 0)
                        {
                            r.Status = MapData.Empty; r.Sev = Sev.Warning;
                            r.Note = "Ни у одного из " + r.N + " объектов свойство не выгрузилось: источник " + MapCheck.Q(r.Param) + " не заполнен или его нет у объектов.";
                        }
                        else
                        {
                            r.Status = MapData.Partial; r.Sev = Sev.Warning;
                            r.Note = "Из " + r.N + " объектов: не выгрузилось у " + r.NMissing + (r.NEmpty > 0 ? ", пусто у " + r.NEmpty : "") + ".";
                        }
                        rows.Add(r);
                    }
                }
            // Classes that have elements but no matching set, sorted by ordinal name, with the
            // project-level classes left out.
            foreach (var kv in byClass.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (!mapped.Contains(kv.Key) && !projectLevel.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                    rows.Add(new MapDataRow(new PsetDef { Name = "", Scope = "" }, kv.Key, null) { N = kv.Value.Count,
                        Status = MapData.Unmapped, Sev = Sev.Info,
                        Note = "Объекты класса " + kv.Key + " есть (" + kv.Value.Count + "), но в сопоставлении для него нет ни одного набора — свойства к ним не выгрузились." });
            return rows;
        }

        /// <summary>«Переопределения сопоставления»: объекты, чей класс IFC не тот, что даёт
        /// сопоставление типов их типу объекта Renga.</summary>
        public static Result OverridesResult(RengaMaps maps, List<El> elements, Func<string, string> objectTypeOfUid, string model)
        {
            var r = new Result
            {
                Ids = "Сопоставление", Name = "Переопределения сопоставления",
                Description = "Класс IFC объекта отличается от класса по сопоставлению типов",
                Applicability = "объекты, тип которых есть в сопоставлении типов",
                Models = new List<string> { model },
            };
            // Counts identical messages, so the most frequent mismatch is listed first.
            var groups = new Dictionary<string, int>();
            foreach (El el in elements)
            {
                // The type string must match the braced "B" keys written by Check. Elements with
                // no type, or with a type missing from the map, are left out of Total.
                string type = objectTypeOfUid(el.Uid);
                List<string> classes;
                if (type == null || !maps.TypeClasses.TryGetValue(type, out classes)) continue;
                r.Total++;
                // An element passes if its class matches any mapped class, with the
                // StandardCase/ElementedCase variants included.
                if (classes.Any(c => IsClass(el.Ifc, c))) continue;
                string err = "Класс IFC " + el.Ifc + ", а по сопоставлению типов — " + string.Join(" / ", classes);
                r.Items.Add(new Item { Model = model, Id = el.Id, Uid = el.Uid, Ifc = el.Ifc, Name = el.Name, Level = el.Level,
                    Category = el.Category, Errs = new List<string> { err } });
                groups[err] = groups.TryGetValue(err, out int n) ? n + 1 : 1;
            }
            // Passed is derived from Total, which also counts every failed item.
            r.Failed = r.Items.Count;
            r.Passed = r.Total - r.Failed;
            r.Ok = r.Failed == 0;
            r.PerModel.Add(new PerModel { Model = model, Total = r.Total, Failed = r.Failed });
            r.ErrorGroups = groups.OrderByDescending(g => g.Value).Select(g => new ErrGroup { Msg = g.Key, Count = g.Value }).ToList();
            return r;
        }
    }
}
