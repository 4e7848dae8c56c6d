/*
 * Checks a parameter mapping against the loaded model. For every property set and entity in a
 * MapReport, it gathers the elements of that class, including its standardcase and elementedcase
 * forms, and asks an IParamSource for each element's parameter. Each answer is sorted into
 * missing, empty, unfit value, unit mismatch or fine. CheckProp folds those per-element answers
 * into one MapDataRow with a status, a severity and a note, and WhyMissing explains rows where no
 * element has the parameter. After the mapped rows, Analyze adds one row for each model class that
 * no set covers; BadBip is a shared marker compared by reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxtaTix
{
    /// <summary>Репорт данных — «данные в порядке»: для каждой строки маппинга определяем,
    /// какими свойствами набора заполнены элементы выбранного вида.</summary>
    public static class MapData
    {
        /// <summary>
        /// Item stops recording per-element entries once a row holds this many, but the row's
        /// counters keep counting every element.
        /// </summary>
        public const int LimitItems = 5000; // одна ячейка — не длиннее этого

        /// <summary>
        /// Status texts; CheckProp compares r.Status with these by string equality.
        /// </summary>
        public const string Ok = "ОК", Missing = "Нет параметра", Empty = "Не заполнен", Partial = "Частично";
        public const string Bad = "Неверное значение", Units = "Единицы", NoElements = "Нет элементов", Unmapped = "Не в маппинге";

        /// <summary>
        /// Invariant culture makes doubles format and parse with a dot whatever the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // сила меры и вид единицы типа свойства (IFC)
        static readonly Dictionary<string, string> measure = new Dictionary<string, string> {
            { "length","length" }, { "positivelength","length" }, { "nonnegativelength","length" },
            { "area","area" }, { "volume","volume" }, { "planeangle","angle" }, { "positiveplaneangle","angle" } };
        /// <summary>
        /// This is both a label table and a filter: a parameter's kind counts as a unit mismatch
        /// only when it is one of these keys. Every value in measure is a key here, so
        /// kindTitle[dmeasure] cannot miss.
        /// </summary>
        static readonly Dictionary<string, string> kindTitle = new Dictionary<string, string> {
            { "length","длина" }, { "area","площадь" }, { "volume","объём" }, { "angle","угол" } };
        // метка: встроенного параметра нет в этой версии
        public static readonly PInfo BadBip = new PInfo();

        /// <summary>
        /// Compared with the lowercased property type name, so entries must stay lowercase.
        /// </summary>
        static readonly string[] boolT = { "boolean", "logical" };
        static readonly string[] textT = { "label", "text", "identifier", "urireference", "date", "datetime",
            "time", "localtime", "duration", "classificationreference" };
        /// <summary>
        /// Accepted spellings of true for a boolean held as text, matched after trimming and
        /// lowercasing; a value in neither this list nor fals is reported as not yes/no.
        /// </summary>
        static readonly string[] tru = { "да", "yes", "true", "1", "t", "y", "истина", ".t." };
        static readonly string[] fals = { "нет", "no", "false", "0", "f", "n", "ложь", ".f." };
        // классы уровня проекта — в список «не в маппинге» не попадают
        static readonly string[] projectLevel = { "ifcproject", "ifcsite", "ifcbuilding", "ifcbuildingstorey" };

        /// <summary>
        /// A null gives "", a bool gives "True" or "False", and a double uses the round-trip "R"
        /// format so no digits are lost; anything else goes through invariant Convert.ToString.
        /// </summary>
        static string Txt(object v)
        {
            if (v == null)
            {
                return "";
            }

            if (v is bool b)
            {
                return b ? "True" : "False";
            }

            if (v is double dv)
            {
                return dv.ToString("R", Inv);
            }

            return Convert.ToString(v, Inv);
        }

        /// <summary>Класс и тип: BeamType → (ifcbeam, true).</summary>
        public static Tuple<string, bool> Target(string entity)
        {
            // A trailing "type" or "style" is stripped only when the rest resolves through
            // MapCheck.ResolveEntity, so "IfcWallType" gives ("ifcwall", true) when "ifcwall"
            // resolves. Otherwise the whole lowercased name comes back with false; "type" is tried
            // first.
            string e = entity.ToLowerInvariant();
            foreach (string suf in new[] { "type", "style" })
                if (e.EndsWith(suf, StringComparison.Ordinal) && MapCheck.ResolveEntity(e.Substring(0, e.Length - suf.Length)).Length > 0)
                    return Tuple.Create(e.Substring(0, e.Length - suf.Length), true);
            return Tuple.Create(e, false);
        }

        /// <summary>
        /// The three class forms are looked up by exact lowercase key, so byClass must be keyed
        /// that way; absent keys are skipped and the list may be empty.
        /// </summary>
        public static List<MElem> ElementsFor(string entity, Dictionary<string, List<MElem>> byClass, out bool isType)
        {
            var t = Target(entity);
            isType = t.Item2;
            var all = new List<MElem>();
            foreach (string key in new[] { t.Item1, t.Item1 + "standardcase", t.Item1 + "elementedcase" })
                if (byClass.TryGetValue(key, out List<MElem> l))
                    all.AddRange(l);
            return all;
        }

        /// <summary>
        /// Numbers written with spaces, no-break spaces or a decimal comma are accepted: "1 234,5"
        /// becomes "1234.5" and parses, while "1,234.5" becomes "1.234.5" and does not.
        /// </summary>
        static bool IsNum(object v)
        {
            return double.TryParse(Txt(v).Replace("\u00A0", "").Replace(" ", "").Replace(",", "."),
                NumberStyles.Float, Inv, out double _);
        }

        /// <summary>Тест одного значения по типу свойства; "" — годится, иначе почему нет.</summary>
        public static string ValueProblem(string dtype, PInfo p)
        {
            // Boolean types only check values stored as text. Text types and any other name
            // starting with "ifc" accept anything, and every remaining type needs a number when
            // storage is "string" or "elementid": type "length" with stored text "abc" fails,
            // "12,5" passes.
            string t = dtype.ToLowerInvariant();
            if (Array.IndexOf(boolT, t) >= 0)
            {
                if (p.Storage == "string")
                {
                    string s = Txt(p.Value).Trim().ToLowerInvariant();
                    if (Array.IndexOf(tru, s) < 0 && Array.IndexOf(fals, s) < 0)
                        return "не «да/нет»: «" + Txt(p.Value) + "»";
                }

                return ""; // 1/0 и double — Revit сам понимает
            }

            if (Array.IndexOf(textT, t) >= 0 || t.StartsWith("ifc", StringComparison.Ordinal)) // IfcText…, IfcMassDensityMeasure…
                return "";

            if (p.Storage == "string" || p.Storage == "elementid")
                if (!IsNum(p.Value))
                    return "не число: «" + Txt(p.Value) + "»";

            return "";
        }

        /// <summary>Чем отличается имя в маппинге от имени реального параметра.</summary>
        public static string DiffKind(string a, string b)
        {
            // Returns the first, mildest difference that explains the mismatch: " Марка" against
            // "Марка" differs only at the edges.
            if (a.Trim() == b.Trim())
                return "пробелы по краям";
            // Splitting on an empty separator array splits on any whitespace, and
            // RemoveEmptyEntries collapses runs, so tabs and doubled spaces become single spaces.
            string ca = string.Join(" ", a.Replace('\u00A0', ' ').Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
            string cb = string.Join(" ", b.Replace('\u00A0', ' ').Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
            if (ca == cb)
                return "лишние или особые пробелы";
            if (ca.ToLowerInvariant() == cb.ToLowerInvariant())
                return "регистр букв";
            // Both callers pass only names with equal MapCheck.NormName, so what is left after
            // these tests is reported as Cyrillic and Latin lookalikes.
            return "похожие буквы кириллицы и латиницы";
        }

        /// <summary>Данные по маппингу: по строке — сколько элементов выбранного вида Revit уже несёт
        /// выбранное свойство. Единицы здесь не меняются, только предостерегаем.</summary>
        public static DataResult Analyze(MapReport rep, Dictionary<string, List<MElem>> byClass,
            IParamSource src, Action<string, double> progress = null, Func<bool> cancelled = null)
        {
            var res = new DataResult();
            var shownClasses = new HashSet<string>();
            // Each property counts once per entity, and a set with no entities counts once. Two
            // sets, 3 properties × 2 entities and 4 properties × 0 entities, give 6 + 4 = 10; the
            // floor of 1 keeps the ratio finite.
            int total = Math.Max(rep.Psets.Sum(p => p.Props.Count * Math.Max(p.Entities.Count, 1)), 1);
            int shown = 0;
            foreach (PsetDef ps in rep.Psets)
            {
                foreach (string ent in ps.Entities)
                {
                    List<MElem> els = ElementsFor(ent, byClass, out bool isType);
                    // All three class forms are marked as shown before any skip below, so the
                    // unmapped pass never reports a class the mapping names.
                    string baseCls = Target(ent).Item1;
                    shownClasses.Add(baseCls);
                    shownClasses.Add(baseCls + "standardcase");
                    shownClasses.Add(baseCls + "elementedcase");
                    // Junk properties get no rows; a set with none left adds nothing for this
                    // entity.
                    List<PropDef> props = ps.Props.Where(p => !p.Junk).ToList();
                    if (props.Count == 0)
                        continue;
                    if (els.Count == 0)
                    {
                        // One row stands for the whole set on this entity, and shown jumps by the
                        // property count so progress stays in step.
                        res.Rows.Add(new MapDataRow(ps, ent, null) {
                            Status = NoElements, Sev = "info",
                            Note = "В модели нет элементов класса " + ent + " — набор «" + ps.Name + "» (" + props.Count +
                                " свойств) не выгрузится. Если такие элементы должны быть — проверьте «Экспорт в IFC как» и соответствие категорий." });
                        shown += props.Count;
                        continue;
                    }

                    foreach (PropDef pr in props)
                    {
                        // Polled before each property; the rows built so far are returned, and the
                        // unmapped pass is skipped.
                        if (cancelled != null && cancelled())
                            return res;
                        shown++;
                        if (progress != null)
                            progress(ent + " · " + ps.Name + "." + pr.Name, (double)shown / total);
                        res.Rows.Add(CheckProp(ps, ent, pr, els, isType, src));
                    }
                }
            }

            // классы модели, для которых в маппинге нет ни одного набора
            foreach (string cls in byClass.Keys.OrderBy(x => x, StringComparer.Ordinal))
                if (!shownClasses.Contains(cls) && Array.IndexOf(projectLevel, cls) < 0 && byClass[cls].Count > 0)
                    res.Rows.Add(new MapDataRow(new PsetDef { Line = 0, Name = "", Scope = "" }, byClass[cls][0].Cls, null) {
                        // The row has a blank set and no property, and N holds the class's element
                        // count. The class name shown comes from the first element's Cls, not the
                        // lowercase key, and ordinal key order keeps these rows sorted.
                        Line = 0, N = byClass[cls].Count, Status = Unmapped, Sev = "info",
                        Note = "Элементы класса " + byClass[cls][0].Cls + " есть (" + byClass[cls].Count +
                            "), но в маппинге для него нет ни одного набора — свойства из маппинга к ним не выгрузятся." });

            return res;
        }

        static void Item(MapDataRow r, MElem el, string text)
        {
            if (r.Items.Count < LimitItems)
                r.Items.Add(new KeyValuePair<MElem, string>(el, text));
        }

        /// <summary>
        /// els is never empty when Analyze calls this, so the all-missing test below cannot match
        /// an empty list.
        /// </summary>
        static MapDataRow CheckProp(PsetDef ps, string ent, PropDef pr, List<MElem> els, bool isType, IParamSource src)
        {
            var r = new MapDataRow(ps, ent, pr) { N = els.Count };
            // The type side is searched when the set is declared for types or the entity itself is
            // a type class.
            string which = ps.Scope == "T" | isType ? "T" : "I"; // набор типа или типовой класс — ищем у типа
            string mt = pr.MainType();

            // сила меры типа свойства
            string dmeasure = measure.TryGetValue(mt.ToLowerInvariant(), out string dkind) ? dkind : "";
            // Sorted ordinally so the unit note lists kinds in a fixed order.
            var readKinds = new SortedSet<string>(StringComparer.Ordinal);

            foreach (MElem el in els)
            {
                PInfo hit = src.Find(el, which, pr.Param, pr.Builtin);
                // The marker means the built-in parameter does not exist at all, so the whole row
                // becomes Missing at once; other counters keep what earlier elements added.
                if (hit == BadBip)
                {
                    r.NMissing = r.N;
                    r.Status = Missing;
                    r.Sev = "error";
                    r.Note = "Встроенного параметра BuiltInParameter." + pr.Param + " нет в этой версии Revit.";
                    return r;
                }

                bool fromType = false;
                // For an instance set, a parameter missing on the instance is looked up on the
                // type; a BadBip answer here counts as not found.
                if (hit == null && which == "I")
                {
                    hit = src.Find(el, "T", pr.Param, pr.Builtin);
                    if (hit == BadBip)
                        hit = null;
                    fromType = hit != null;
                }

                if (hit == null)
                {
                    r.NMissing++;
                    PInfo inst = null;
                    // The instance side is probed only to report a wrong T scope; such elements
                    // count in both NMissing and NInstOnly.
                    if (which == "T" && !isType)
                        inst = src.Find(el, "I", pr.Param, pr.Builtin);
                    if (inst != null && inst != BadBip)
                    {
                        r.NInstOnly++;
                        Item(r, el, "параметр есть у экземпляра, а набор — типа (T)");
                    }
                    else
                        Item(r, el, "нет параметра");
                    continue;
                }

                if (fromType)
                    r.NFromType++;
                if (hit.Value == null)
                {
                    r.NEmpty++;
                    Item(r, el, "параметр пуст");
                    continue;
                }

                string prob = ValueProblem(mt, hit);
                if (prob.Length > 0)
                {
                    r.NBad++;
                    Item(r, el, prob);
                    continue;
                }

                // This needs a known measure for the property type and a different, known kind on
                // the parameter, and the element still counts as OK. Type "area" read from a
                // "length" parameter adds to both NUnit and NOk.
                if (dmeasure.Length > 0 && hit.Kind.Length > 0 && hit.Kind != dmeasure && kindTitle.ContainsKey(hit.Kind))
                {
                    r.NUnit++;
                    readKinds.Add(hit.Kind);
                }

                r.NOk++;
            }

            var notes = new List<string>();
            // Order matters. With N = 10: 10 missing is Missing, 10 empty is Empty, and 10 OK is
            // Ok. 0 OK with 4 bad and 6 empty is Bad, and 7 OK with 3 missing is Partial.
            if (r.NMissing == r.N)
            {
                r.Status = Missing;
                r.Sev = "error";
                notes.Add(WhyMissing(r, pr, els, which, src));
            }
            else if (r.NEmpty == r.N)
            {
                r.Status = Empty;
                r.Sev = "warning";
                notes.Add("Параметр есть у всех " + r.N + " элементов, но ни у одного не заполнен — свойство не выгрузится.");
            }
            else if (r.NOk == r.N)
            {
                r.Status = Ok;
                r.Sev = "info";
            }
            else if (r.NOk == 0 && r.NBad > 0 && r.NMissing == 0)
            {
                r.Status = Bad;
                r.Sev = "error";
            }
            else
            {
                r.Status = Partial;
                r.Sev = "warning";
            }

            if (r.Status != Missing)
            {
                var bits = new List<string>();
                if (r.NMissing > 0) bits.Add("нет параметра у " + r.NMissing);
                if (r.NInstOnly > 0) bits.Add("у " + r.NInstOnly + " параметр есть у экземпляра, а набор — типа (T)");
                // The empty count is skipped when Empty already says every element is empty.
                if (r.NEmpty > 0 && r.Status != Empty) bits.Add("пусто у " + r.NEmpty);
                if (r.NBad > 0) bits.Add("значение не подходит типу " + mt + " у " + r.NBad + " — свойство будет пустым или с ошибкой");
                if (bits.Count > 0) notes.Add("Из " + r.N + " элементов: " + string.Join("; ", bits) + ".");
            }

            if (r.NUnit > 0)
            {
                notes.Add("Тип свойства " + mt + " (" + kindTitle[dmeasure] + "), а параметр Revit — " +
                    string.Join(", ", readKinds.Select(x => kindTitle[x])) + ": значение выгрузится в других единицах.");
                // Only Ok is downgraded to Units; a Partial row just gains the note.
                if (r.Status == Ok)
                {
                    r.Status = Units;
                    r.Sev = "warning";
                }
            }

            if (r.NFromType > 0 && r.Status != Missing)
                notes.Add("У " + r.NFromType + " элементов значение берётся из параметра типа (набор экземпляра — экспортёр так умеет).");

            r.Note = string.Join(" ", notes.Where(n => !string.IsNullOrEmpty(n)));
            return r;
        }

        /// <summary>Почему свойство у всех элементов не заполнилось: типовой разбор по данным проекта.</summary>
        static string WhyMissing(MapDataRow r, PropDef pr, List<MElem> els, string which, IParamSource src)
        {
            // The first sentence always states the parameter is absent. The steps below add at
            // most one hint each, and some return early; bits.Count == 1 tells a later step that
            // nothing specific has been found yet.
            string name = pr.Param;
            if (pr.Builtin)
                return "У элементов класса " + r.Entity + " нет встроенного параметра BuiltInParameter." + name + ".";

            var bits = new List<string>();
            bits.Add("Параметра Revit " + MapCheck.Q(name) + " нет ни у одного из " + r.N + " элементов " + r.Entity +
                " — свойство не выгрузится.");

            if (r.NInstOnly > 0)
            {
                bits.Add("Он есть у экземпляров (" + r.NInstOnly + "), а набор объявлен как набор типа (T) — поменяйте T на I.");
                return string.Join(" ", bits);
            }

            // что у них есть: имена параметров первых 40 элементов
            var pool = new List<string>();
            var have = new HashSet<string>();
            // Only the first 40 elements are sampled; names from both sides are pooled once each,
            // in first-seen order.
            foreach (MElem el in els.Take(40))
                foreach (string side in new[] { "I", "T" })
                    foreach (string n in src.Names(el, side))
                        if (have.Add(n))
                            pool.Add(n);
            string key = MapCheck.NormName(name);

            // двойник по звучанию — самое полезное
            var twins = pool.Where(n => n != name && MapCheck.NormName(n) == key).ToList();
            // A twin has the same normalized name but a different spelling, which points to a typo
            // in the mapping; only the first twin is reported.
            if (twins.Count > 0)
            {
                bits.Add("У элементов есть параметр " + MapCheck.Q(twins[0]) + " — отличие: " + DiffKind(name, twins[0]) + ". Исправьте имя в маппинге.");
                return string.Join(" ", bits);
            }

            // A null ProjectParams is treated as an empty set.
            Dictionary<string, Tuple<List<string>, bool>> pp = src.ProjectParams ?? new Dictionary<string, Tuple<List<string>, bool>>();
            if (!pp.TryGetValue(name, out Tuple<List<string>, bool> hit))
            {
                foreach (string k in pp.Keys)
                    if (MapCheck.NormName(k) == key)
                    {
                        bits.Add("В проекте есть параметр " + MapCheck.Q(k) + " — отличие: " + DiffKind(name, k) + ".");
                        break;
                    }
            }
            else
            {
                // Element categories missing from hit.Item1 are reported first, and the scope is
                // compared only when all are bound; the messages treat Item2 true as an instance
                // parameter.
                var catsOfEls = els.Select(e => e.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
                var miss = catsOfEls.Where(c => !hit.Item1.Contains(c)).ToList();
                if (miss.Count > 0)
                    bits.Add("Параметр проекта " + MapCheck.Q(name) + " есть, но не назначен категориям: " + string.Join(", ", miss) + ".");
                else if (which == "T" && hit.Item2)
                    bits.Add("Параметр проекта " + MapCheck.Q(name) + " — параметр экземпляра, а набор объявлен как набор типа (T).");
                else if (which == "I" && !hit.Item2)
                    bits.Add("Параметр проекта " + MapCheck.Q(name) + " — параметр типа; проверьте, что у типов он есть.");
            }

            var similar = MapCheck.Similar(name, pool, 3).Where(n => n != name).ToList();
            if (similar.Count > 0 && bits.Count == 1)
                bits.Add("Похожие параметры у этих элементов: " + string.Join(", ", similar.Select(MapCheck.Q)) + ".");

            // параметра нет и нет двойника — чаще всего он не добавлен в проект
            if (bits.Count == 1)
            {
                // The last resort suggests adding the parameter for the elements' sorted distinct
                // categories, or "—" when none carry one.
                string cats = string.Join(", ", els.Select(e => e.Category).Where(c => !string.IsNullOrEmpty(c))
                    .Distinct().OrderBy(c => c, StringComparer.Ordinal));
                bits.Add("Добавьте параметр в проект (общий или параметр проекта) для категорий: " + (cats.Length > 0 ? cats : "—") + ".");
            }

            return string.Join(" ", bits);
        }
    }
}
