/*
 * Builds МССК classifier entries either from embedded tab-separated resources or from one sheet of
 * an XLSX workbook, turning each row through Code into an MsskCode with a normalized name, word
 * tokens, letter trigrams and, for elements, a guessed IFC class. Match and MatchElement look up
 * the caller's user dictionary first, then pass the name to Rank. Rank collects candidates in a
 * fixed order: the dictionary code, codes written in the name, classifier names contained in the
 * name, then a similarity score for every entry. Search ranks the whole classifier against a typed
 * query. Classifier lists and dictionaries are owned by the caller, and the class keeps only
 * static read-only tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace IxtaTix
{
    /// <summary>Подбор кодов МССК: классификатор (встроенный или XLSX), нормализация имён,
    /// словарь пользователя, совпадения по коду, по имени и по похожести слов.</summary>
    public static class RoomCodesCore
    {
        public const string RoomsSheet = "Помещения и зоны", ElementsSheet = "Элементы";
        /// <summary>
        /// Matches a prefix followed by one to six space-separated two-digit groups, e.g. "пз 01 02
        /// 03"; Rank upper-cases it and collapses spaces before comparing it with classifier codes.
        /// </summary>
        static readonly Regex CodeRe = new Regex(@"(?:ПЗ|ЭЛ)(?:\s+\d{2}){1,6}", RegexOptions.IgnoreCase);

        /// <summary>Ключ имени: без регистра, ё→е, без знаков, чисел и лишних пробелов.</summary>
        public static string Normalize(string name)
        {
            // Every run of non-letters (digits, punctuation, spaces) becomes one space, and null
            // becomes empty: "Кухня-Ниша №2" → "кухня ниша " → trimmed to "кухня ниша".
            var s = Regex.Replace((name ?? "").ToLowerInvariant().Replace('ё', 'е'), @"[^\p{L}]+", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// The prefix keeps apartment and common-area choices apart, so one normalized name can map
        /// to two different codes.
        /// </summary>
        public static string DictKey(string norm, bool apt) { return (apt ? "кв|" : "моп|") + norm; }
        /// <summary>
        /// The class is upper-cased, so dictionary lookups ignore the case of the IFC class; a null
        /// class gives a key that starts with "|".
        /// </summary>
        public static string ElemKey(string cls, string norm) { return (cls ?? "").ToUpperInvariant() + "|" + norm; }

        // класс IFC элемента — по словам наименования
        static readonly string[][] IfcWords =
        {
            new[] { "IfcWall", "стен", "перегород", "парапет", "фасад" },
            new[] { "IfcSlab", "перекрыт", "плита" },
            new[] { "IfcColumn", "колонн", "пилон", "капител" },
            new[] { "IfcBeam", "балк" },
            new[] { "IfcStair", "лестнич" },
            new[] { "IfcRamp", "пандус" },
            new[] { "IfcPile", "сва" },
            new[] { "IfcFooting", "ростверк", "фундамент" },
        };

        /// <summary>
        /// The IFC class is the first IfcWords row whose stem starts the whole normalized name, so
        /// only the first word counts: "перекрытие типовое" gets IfcSlab, while "наружная стена"
        /// gets an empty class. Rows are tried in table order, and the first hit wins.
        /// </summary>
        static MsskCode Code(string code, string name, bool element)
        {
            var c = new MsskCode { Code = Regex.Replace(code.Trim(), @"\s+", " "), Name = name.Trim(), Norm = Normalize(name) };
            // Single-letter words are skipped here and in Similarity, so both token sets are built
            // the same way.
            foreach (string t in c.Norm.Split(' ')) if (t.Length > 1) c.Tokens.Add(t);
            foreach (string g in Grams(c.Norm)) c.Grams.Add(g);
            if (element)
                c.Ifc = IfcWords.Where(w => w.Skip(1).Any(k => c.Norm.StartsWith(k, StringComparison.Ordinal)))
                    .Select(w => w[0]).FirstOrDefault() ?? "";
            return c;
        }

        static IEnumerable<string> Grams(string norm)
        {
            // Padding turns word edges into trigrams: "ось" → " ось " → " ос", "ось", "сь ". An
            // empty name gives "  ", which is too short to yield any trigram.
            string s = " " + norm + " ";
            for (int i = 0; i + 3 <= s.Length; i++) yield return s.Substring(i, 3);
        }

        static List<MsskCode> Data(string name, bool element)
        {
            // Each line is split on tabs; the first field is the code and the second the name,
            // extra fields are ignored, and lines with fewer than two fields are dropped. A
            // missing resource gives a null stream, and the StreamReader constructor then throws.
            using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxtaTix." + name))
            using (var rd = new StreamReader(st, Encoding.UTF8))
                return rd.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).Where(f => f.Length >= 2)
                    .Select(f => Code(f[0], f[1], element)).ToList();
        }

        public static List<MsskCode> Builtin() { return Data("mssk_rooms.txt", false); }
        public static List<MsskCode> BuiltinElements() { return Data("mssk_elements.txt", true); }

        public static List<MsskCode> LoadXlsx(string path) { return Load(path, RoomsSheet, false); }
        public static List<MsskCode> LoadElementsXlsx(string path) { return Load(path, ElementsSheet, true); }

        // ---------------- XLSX ----------------

        static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute that links a sheet entry to its worksheet part.
        /// </summary>
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Returns null when the zip entry is absent, so each caller decides whether that part is
        /// required.
        /// </summary>
        static XDocument Part(ZipArchive zip, string name)
        {
            var e = zip.GetEntry(name);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        /// <summary>
        /// Joins every text run, so rich-text cells split into several runs come back as one
        /// string.
        /// </summary>
        static string Text(XElement si) { return string.Concat(si.Descendants(X + "t").Select(t => t.Value)); }

        /// <summary>
        /// Converts the letters of a cell reference to a zero-based column: "B7" → 2 → 1, "AA3" →
        /// 26 + 1 = 27 → 26.
        /// </summary>
        static int ColOf(string r)
        {
            int c = 0;
            foreach (char ch in r.TakeWhile(char.IsLetter)) c = c * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return c - 1;
        }

        /// <summary>Лист классификатора: колонки «Код» и «Наименование» (строки общие и встроенные).</summary>
        static List<MsskCode> Load(string path, string sheet, bool element)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var wb = Part(zip, "xl/workbook.xml") ?? throw new InvalidDataException("Это не книга Excel (.xlsx)");
                // Sheet names are compared after trimming and without regard to case.
                var sh = wb.Descendants(X + "sheet").FirstOrDefault(s => string.Equals(((string)s.Attribute("name") ?? "").Trim(), sheet, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("В книге нет листа «" + sheet + "»");
                string rid = (string)sh.Attribute(R + "id");
                // First throws when no relationship carries the sheet's id.
                var rel = Part(zip, "xl/_rels/workbook.xml.rels").Root.Elements().First(e => (string)e.Attribute("Id") == rid);
                // The target may be absolute ("/xl/worksheets/sheet1.xml") or relative
                // ("worksheets/sheet1.xml"); both end up as the zip path
                // "xl/worksheets/sheet1.xml".
                string target = ((string)rel.Attribute("Target")).TrimStart('/');
                if (!target.StartsWith("xl/", StringComparison.Ordinal)) target = "xl/" + target;
                // The shared-strings part is optional; without it the list stays empty.
                var sst = Part(zip, "xl/sharedStrings.xml")?.Root.Elements(X + "si").Select(Text).ToList() ?? new List<string>();
                var rows = new List<Dictionary<int, string>>();
                foreach (var row in Part(zip, target).Descendants(X + "row"))
                {
                    var d = new Dictionary<int, string>();
                    int next = 0;
                    foreach (var c in row.Elements(X + "c"))
                    {
                        string r = (string)c.Attribute("r");
                        // A cell without an r attribute takes the column right after the previous
                        // cell.
                        int col = r != null ? ColOf(r) : next;
                        next = col + 1;
                        string t = (string)c.Attribute("t"), v = (string)c.Element(X + "v");
                        // Type "s" indexes the shared strings, "inlineStr" reads the inline text,
                        // and any other type keeps the raw stored value, or "" when there is none.
                        d[col] = t == "s" && v != null ? sst[int.Parse(v)] : t == "inlineStr" ? Text(c.Element(X + "is")) : v ?? "";
                    }
                    rows.Add(d);
                }
                // The header is the first row holding cells that are exactly "Код" and
                // "Наименование" after trimming; rows above it are ignored.
                int head = rows.FindIndex(d => d.Values.Any(v => v.Trim() == "Код") && d.Values.Any(v => v.Trim() == "Наименование"));
                if (head < 0) throw new InvalidDataException("На листе «" + sheet + "» нет колонок «Код» и «Наименование»");
                int ci = rows[head].First(kv => kv.Value.Trim() == "Код").Key, ni = rows[head].First(kv => kv.Value.Trim() == "Наименование").Key;
                var res = new List<MsskCode>();
                foreach (var d in rows.Skip(head + 1))
                {
                    string code, name;
                    // Rows lacking either cell, or with a blank code or name, are skipped.
                    if (d.TryGetValue(ci, out code) && d.TryGetValue(ni, out name) && code.Trim().Length > 0 && name.Trim().Length > 0)
                        res.Add(Code(code, name, element));
                }
                return res;
            }
        }

        // ---------------- подбор ----------------

        static double Dice(HashSet<string> a, HashSet<string> b)
        {
            // Dice coefficient 2·|A∩B|/(|A|+|B|), which is 0 when both sets are empty: {кухня}
            // against {кухня, ниша} gives 2·1/3 ≈ 0.67.
            return a.Count + b.Count == 0 ? 0 : 2.0 * a.Count(b.Contains) / (a.Count + b.Count);
        }

        /// <summary>Похожесть имени на наименование кода: слова и тройки букв, 0–100.</summary>
        static int Similarity(string norm, MsskCode c)
        {
            var tokens = new HashSet<string>(norm.Split(' ').Where(t => t.Length > 1));
            // Equal weight for word overlap and trigram overlap; identical names score 100, and
            // names sharing nothing score 0.
            return (int)Math.Round(100 * (0.5 * Dice(tokens, c.Tokens) + 0.5 * Dice(new HashSet<string>(Grams(norm)), c.Grams)));
        }

        static bool Contains(string norm, string part)
        {
            // Whole-word containment: "кухня" is found in "кухня ниша" but "кух" is not, and an
            // empty part never matches.
            return part.Length > 0 && (" " + norm + " ").Contains(" " + part + " ");
        }

        // кандидаты по коду в имени и по наименованию внутри имени; далее — по похожести
        static List<CodeMatch> Rank(string name, string norm, List<MsskCode> classifier, Func<MsskCode, int> prefer, string dictCode, int n)
        {
            var res = new List<CodeMatch>();
            // A dictionary code missing from the classifier still appears, as a bare entry with an
            // empty name.
            if (dictCode != null)
                res.Add(new CodeMatch { Item = classifier.FirstOrDefault(c => c.Code == dictCode) ?? Code(dictCode, "", false), Score = 100, Source = "словарь" });
            foreach (Match m in CodeRe.Matches(name ?? ""))
            {
                string code = Regex.Replace(m.Value.ToUpperInvariant(), @"\s+", " ");
                var hit = classifier.Where(c => c.Code == code).FirstOrDefault();
                if (hit != null) res.Add(new CodeMatch { Item = hit, Score = 100, Source = "код" });
            }
            // Longer contained names come first, so among equal scores the most specific name
            // wins. The score is 92 plus the preference, capped at 99, e.g. 77 for a name whose
            // apartment flag differs.
            foreach (var c in classifier.Where(c => Contains(norm, c.Norm)).OrderByDescending(c => c.Norm.Length))
                res.Add(new CodeMatch { Item = c, Score = Math.Min(99, Math.Max(0, 92 + prefer(c))), Source = "есть в имени" });
            foreach (var c in classifier)
                res.Add(new CodeMatch { Item = c, Score = Math.Min(99, Math.Max(0, Similarity(norm, c) + prefer(c))), Source = "похожесть" });
            // Dictionary and code hits always come first, then higher score, then insertion order.
            // GroupBy keeps groups in first-seen order, so each code appears once, with its
            // best-placed candidate.
            return res.Select((m, i) => new { m, i }).OrderBy(x => x.m.Source == "словарь" || x.m.Source == "код" ? 0 : 1)
                .ThenByDescending(x => x.m.Score).ThenBy(x => x.i).Select(x => x.m)
                .GroupBy(m => m.Item.Code).Select(g => g.First()).Take(n).ToList();
        }

        public static List<CodeMatch> Match(string name, bool apt, List<MsskCode> classifier, Dictionary<string, string> userDict, int n)
        {
            string norm = Normalize(name), code;
            userDict.TryGetValue(DictKey(norm, apt), out code);
            // Entries whose apartment flag differs from the requested one lose 15 points.
            return Rank(name, norm, classifier, c => c.IsApt == apt ? 0 : -15, code, n);
        }

        public static List<CodeMatch> MatchElement(string[] names, string ifcClass, List<MsskCode> classifier, Dictionary<string, string> userDict, int n)
        {
            // Only the first name drives the dictionary key, containment and similarity, while
            // code search at the Rank call scans all names joined; with no names the key name is
            // empty.
            string norm = Normalize(names.FirstOrDefault()), code;
            userDict.TryGetValue(ElemKey(ifcClass, norm), out code);
            // Entries without an IFC class are neutral, a matching class gains 5 and another class
            // loses 20.
            Func<MsskCode, int> prefer = c => c.Ifc.Length == 0 ? 0 : string.Equals(c.Ifc, ifcClass, StringComparison.OrdinalIgnoreCase) ? 5 : -20;
            // Asking for one more than the classifier size keeps every candidate, so the rescoring
            // below can lift any of them.
            var all = Rank(string.Join(" ", names), norm, classifier, prefer, code, classifier.Count + 1);
            // прочие имена (категория) — подсказка похожести, слабее основного имени
            foreach (string other in names.Skip(1).Select(Normalize).Where(x => x.Length > 0))
                foreach (var m in all.Where(m => m.Source == "похожесть"))
                    m.Score = Math.Max(m.Score, Math.Min(99, Math.Max(0, (int)(0.8 * Similarity(other, m.Item)) + prefer(m.Item))));
            return all.Select((m, i) => new { m, i }).OrderBy(x => x.m.Source == "словарь" || x.m.Source == "код" ? 0 : 1).ThenByDescending(x => x.m.Score).ThenBy(x => x.i)
                .Select(x => x.m).Take(n).ToList();
        }

        /// <summary>Поиск в классификаторе: код с начала, наименование со словом запроса, затем похожие.</summary>
        public static List<CodeMatch> Search(string query, bool apt, List<MsskCode> classifier, int n)
        {
            // Scoring: if the query has at least two characters and the code starts with the
            // upper-cased query, the score is 100. Otherwise a name containing the normalized
            // query as a substring scores 95, or 90 when the apartment flag differs. Otherwise the
            // similarity is used, minus 15 on a flag mismatch. Ties keep classifier order.
            string q = (query ?? "").Trim(), norm = Normalize(q);
            return classifier.Select((c, i) => new
            {
                i, m = new CodeMatch { Item = c, Source = "поиск",
                    Score = c.Code.StartsWith(q.ToUpperInvariant(), StringComparison.Ordinal) && q.Length > 1 ? 100
                        : norm.Length > 0 && c.Norm.Contains(norm) ? 95 - (c.IsApt == apt ? 0 : 5)
                        : Similarity(norm, c) + (c.IsApt == apt ? 0 : -15) }
            }).OrderByDescending(x => x.m.Score).ThenBy(x => x.i).Select(x => x.m).Take(n).ToList();
        }
    }
}
