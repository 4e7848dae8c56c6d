/*
 * Loads a model-check report from a zip archive or an http link, splits its issues into four
 * navigation sections, and matches each object the report references against the open Renga
 * project. Matching uses the 22-character IFC GlobalId, or failing that a level name quoted in the
 * issue text. Control runs Load → BuildEntries → BuildCats → FillRules → OnRuleSelected →
 * ShowEntries → OnIssueSelected. Along the way, results are cached in hits, checks, ifcEls and
 * tepIn/tepRes; Load clears these caches, and a mapping change clears all of them except hits.
 * Selected rows can be selected or isolated in the active Renga view, and the hidden list records
 * what isolation hid so it can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Renga;

namespace IxtaTix
{
    // Разбор отчёта проверки СтроимПросто прямо в Renga: отчёт открывается из архива или по
    // ссылке, ошибки делятся по разделам, объекты отчёта ищутся в открытом проекте по IFC GlobalId
    // и показываются в модели.
    public partial class SpWindow : AgrWindow
    {
        // Порядок разделов навигации.
        static readonly string[] Cats = { "Параметры", "Площади", "Коллизии", "Дубликаты" };
        /// <summary>
        /// Group 1 captures a parenthesised title that may hold one nested pair of parentheses, and
        /// it must be followed by "(атр: a[/ геом: g]/ xml: x)". For example, "Площадь (Общая
        /// площадь (м2)) (атр: 120.5 / геом: 119 / xml: 118)" gives title "Общая площадь (м2)",
        /// 120.5, 119 and 118. Numbers may contain only digits and dots, so a value with a comma or
        /// a minus sign makes the whole match fail.
        /// </summary>
        static readonly Regex AreaRe = new Regex(
            @"\(([^()]*(?:\([^()]*\)[^()]*)*)\)\s*\(атр:\s*([\d.]+)(?:\s*/\s*геом:\s*([\d.]+))?\s*/\s*xml:\s*([\d.]+)");
        /// <summary>
        /// Brushes are frozen by Fz and shared by all instances; a frozen WPF brush cannot be
        /// modified afterwards.
        /// </summary>
        static readonly Brush Light = Fz(0xEF, 0xE2, 0xCC), Muted = Fz(0xA8, 0x9A, 0x82), OkC = Fz(0x8F, 0xD6, 0x8F),
            Bad = Fz(0xFF, 0x8F, 0x7A), Warn = Fz(0xF3, 0xC5, 0x53),
            BadBg = Fz(0x5A, 0x22, 0x19), OkBg = Fz(0x1F, 0x3D, 0x22), LineB = Fz(0x3D, 0x33, 0x25);

        // Ошибка отчёта в разделе навигации.
        class Entry { public string Cat; public SpRule Rule; public SpGroup Group; public SpIssue Issue; }

        /// <summary>
        /// A value stays null when its group is missing or does not parse. Key stays empty when the
        /// title maps to no TEP indicator.
        /// </summary>
        class AreaRow { public double? Attr, Geom, Xml; public string Title = "", Key = ""; }

        /// <summary>
        /// Eval sets Status to "ok", "empty", "nopar" or "value", and sets Problem to the text
        /// shown for any non-ok status.
        /// </summary>
        class ReqRes { public SpReq Req; public string Param = "", Value = "", Status = "", Problem = ""; }

        /// <summary>
        /// One element of an IFC class checked against one specification.
        /// </summary>
        class ElemCheck
        {
            /// <summary>
            /// Id is the Renga object id found through the element's GlobalId, or 0 when the
            /// element is not in the open project.
            /// </summary>
            public int Id;
            /// <summary>
            /// Name holds the object name, then ':' and either the id or the IFC GlobalId when
            /// there is no id.
            /// </summary>
            public string Name = "";
            public List<ReqRes> Results = new List<ReqRes>();
            /// <summary>
            /// Problems is recounted on every read; it is the number of requirement results whose
            /// status is not "ok".
            /// </summary>
            public int Problems { get { return Results.Count(r => r.Status != "ok"); } }
        }

        /// <summary>
        /// In Entries mode the issues table lists the current rule's entries. In Elems mode it
        /// lists the failing elements of curSpec.
        /// </summary>
        enum Mode { Entries, Elems }

        /// <summary>
        /// Rebuilt on each Load. Issues that fit no section never get an entry, so they are neither
        /// shown nor exported.
        /// </summary>
        List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Empty until BuildCats picks the first section that has entries.
        /// </summary>
        string cat = "";
        /// <summary>
        /// The issues table's hidden h_k column indexes into this list in Entries mode, so the list
        /// must not change between filling the table and reading a selection.
        /// </summary>
        List<Entry> shown = new List<Entry>();
        /// <summary>
        /// A cached 0 marks a miss, and misses are not searched again until the next Load clears
        /// the map.
        /// </summary>
        readonly Dictionary<string, int> hits = new Dictionary<string, int>(); // образец → id в этой модели (0 - нет)
        /// <summary>
        /// An absent key means the specification has not been checked yet. An empty list means it
        /// was checked and no element of its class passed the filters.
        /// </summary>
        readonly Dictionary<SpGroup, List<ElemCheck>> checks = new Dictionary<SpGroup, List<ElemCheck>>();
        /// <summary>
        /// Ids hidden by isolation, remembered so the same objects, and only those, can be made
        /// visible again.
        /// </summary>
        readonly List<int> hidden = new List<int>();
        SpReport rep;
        RMap map;
        SpRule curRule;
        SpGroup curSpec;
        Mode mode = Mode.Entries;
        /// <summary>
        /// GlobalId → object map of the open project, refreshed on Load and after every IFC export.
        /// </summary>
        Dictionary<string, RengaObject> byGuid;
        List<El> ifcEls;                 // IFC, который выгружает Renga
        RTepInput tepIn;                 // помещения, собранные по проекту
        TepResult tepRes;
        AgrTable issuesT;
        /// <summary>
        /// False while the constructor runs, so handlers such as the mapping combo's change event
        /// do nothing during InitializeComponent.
        /// </summary>
        bool ready;

        /// <summary>
        /// The mapping list is filled and loaded before ready is set, so OnMapChanged ignores any
        /// events raised while the window is set up.
        /// </summary>
        public SpWindow(RengaBridge bridge)
        {
            // The markup must be loaded first, because every later step uses named controls.
            InitializeComponent();
            Init(bridge);
            FillMapCombo(mapCombo, "");
            map = LoadMap(mapCombo, out _);
            // Only a saved http source is restored into the box; a saved file path is not shown
            // again.
            var s = acfg.S("sp_source", "");
            if (s.StartsWith("http", StringComparison.OrdinalIgnoreCase)) srcBox.Text = s;
            Drop += OnDropFile;
            ready = true;
        }

        void OnBrowse(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Архив отчёта СтроимПросто (report-result.zip)",
                Filter = "Архив отчёта (*.zip)|*.zip"
            };
            // The dialog starts in the folder of the current source only when that source is an
            // existing file.
            if (System.IO.File.Exists(srcBox.Text))
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(srcBox.Text);
            // ShowDialog returns null or false on cancel, and GetValueOrDefault turns both into
            // false.
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
            Load(dlg.FileName);
        }

        // Перетаскивание архива отчёта или ссылки на него.
        void OnDropFile(object s, DragEventArgs e)
        {
            // Only the first dropped file is loaded; any others are ignored.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0) { Load(files[0]); return; }
            var text = e.Data.GetData(DataFormats.Text) as string;
            // Dropped text is used only if, once trimmed, it starts with http. Any other text is
            // ignored.
            if (text != null && text.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                srcBox.Text = text.Trim();
                Load(text.Trim());
            }
        }

        void OnLoad(object s, RoutedEventArgs e) { Load(srcBox.Text); }

        /// <summary>
        /// The IFC export, the specification checks and the TEP values all depend on the mapping
        /// file, so they are dropped here. The GUID hits do not depend on the mapping and are kept.
        /// </summary>
        void OnMapChanged(object s, RoutedEventArgs e)
        {
            if (!ready) return;
            map = LoadMap(mapCombo, out _);
            RememberMapping(mapCombo);
            checks.Clear(); ifcEls = null; tepIn = null; tepRes = null;
            // Re-selects the current rule so its checks and TEP values are rebuilt with the new
            // mapping.
            if (curRule != null) OnRuleSelected(null, null);
        }

        void Load(string src)
        {
            // Strips whitespace and then surrounding double quotes, so a path pasted as
            // "C:\dir\report-result.zip" with its quotes still works.
            src = (src ?? "").Trim().Trim('"');
            if (src.Length == 0) { Status("Вставьте ссылку на отчёт или выберите архив", null); return; }
            // Matching objects needs an open project, so nothing is parsed without one.
            if (Project == null) { Msg("Откройте проект Renga."); return; }
            Status(src.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? "Загрузка отчёта по ссылке…" : "Чтение отчёта…", 0.2);
            // If parsing throws, rep keeps the previous report and none of the views are rebuilt.
            try { rep = SpParser.Load(src); }
            catch (Exception ex) { Status("Отчёт не открыт", null); Msg("Не удалось открыть отчёт: " + ex.Message); return; }
            // Saves the source that parsed successfully, so the constructor can restore it next
            // time if it is a link.
            acfg.Set("sp_source", src); acfg.Save();

            // Every cache is tied to the previous report or project state, so all of them are
            // reset before the new report is shown.
            hits.Clear(); checks.Clear(); ifcEls = null; tepIn = null; tepRes = null;
            byGuid = rb.ObjectsByGlobalId();
            BuildEntries();
            // Ссылки отчёта с идентификатором IFC (22 символа).
            var own = rep.Rules.SelectMany(r => r.Groups).SelectMany(g => g.Issues).SelectMany(i => i.Refs)
                .Where(r => r.Guid.Length == 22).ToList();
            var hit = own.Count(r => byGuid.ContainsKey(r.Guid));
            // A negative TotalErrors means the report gave no total, so that part of the text is
            // left out.
            reportInfo.Text = rep.Models.Count + " моделей в отчёте · объектов отчёта в этом проекте: " +
                hit + " из " + own.Count + (rep.TotalErrors >= 0 ? " · всего ошибок в отчёте: " + rep.TotalErrors : "");
            reportInfo.ToolTip = string.Join("\n", rep.Models);
            BuildCats();
            Status("Отчёт открыт: ошибок в разделах — " + entries.Count, 1);
        }

        // Разделяет проверки отчёта по разделам навигации.
        void BuildEntries()
        {
            // A new list replaces the old one, so entries from an earlier report never mix with
            // these.
            entries = new List<Entry>();
            foreach (var r in rep.Rules)
                foreach (var g in r.Groups)
                {
                    foreach (var iss in g.Issues)
                    {
                        // The tests run in a fixed order: duplicate, then collision, then area,
                        // then attr. For example, an "attr" issue in a failed group of a rule
                        // whose name contains "XML" or "ТЭП" lands in Площади, because the area
                        // test is checked first. Any kind not matched gets an empty section.
                        string c = iss.Kind == "duplicate" ? "Дубликаты"
                            : iss.Kind == "collision" ? "Коллизии"
                            : iss.Kind == "xml" || iss.Text.StartsWith("Несоответствующее значение", StringComparison.Ordinal)
                                || ((r.Name.IndexOf("XML", StringComparison.OrdinalIgnoreCase) >= 0
                                     || r.Name.IndexOf("ТЭП", StringComparison.OrdinalIgnoreCase) >= 0) && g.Status == "fail") ? "Площади"
                            : iss.Kind == "attr" ? "Параметры"
                            : "";
                        // Issues with an empty section are dropped here.
                        if (c.Length != 0)
                            entries.Add(new Entry { Cat = c, Rule = r, Group = g, Issue = iss });
                    }
                    // Проваленная спецификация без перечисленных нарушений проверяется по IFC из Renga.
                    if (g.Status == "fail" && g.Reqs.Count > 0 && g.IfcClass.Length > 0 && g.Issues.Count == 0)
                        entries.Add(new Entry { Cat = "Параметры", Rule = r, Group = g });
                }
        }

        void BuildCats()
        {
            catPanel.Children.Clear();
            // Keeps the current section while it still has entries. Otherwise it takes the first
            // non-empty section in Cats order, or Cats[0] when all sections are empty.
            if (cat.Length == 0 || !entries.Any(x => x.Cat == cat))
                cat = Cats.FirstOrDefault(c => entries.Any(x => x.Cat == c)) ?? Cats[0];
            foreach (var c in Cats)
            {
                var n = entries.Count(x => x.Cat == c);
                // Sections with zero entries are shown but disabled. IsChecked is set before the
                // Checked handler is attached, so the handler does not fire here; FillRules runs
                // once after the loop.
                var b = new RadioButton { Style = (Style)FindResource("Chip"), GroupName = "cat",
                    Content = c + "  " + n, Tag = c, IsEnabled = n > 0, IsChecked = c == cat };
                // The section name comes from Tag, not from Content, because Content also carries
                // the count.
                b.Checked += (s, e) => { cat = (string)((RadioButton)s).Tag; FillRules(); };
                catPanel.Children.Add(b);
            }
            FillRules();
        }

        void FillRules()
        {
            // h_i stores the rule's index in rep.Rules so the selection handler can get the rule
            // back. h_st carries the row style tag.
            var t = new AgrTable("name", "Проверка", typeof(string), "n", "Ошибок", typeof(int), "h_i", "", typeof(int), "h_st", "", typeof(string));
            t.Widths["name"] = "*"; t.Widths["n"] = 70;
            // GroupBy keeps the order in which rules first appear in entries.
            var rows = entries.Where(x => x.Cat == cat).GroupBy(x => x.Rule).ToList();
            foreach (var g in rows)
                t.Add(new object[] { g.Key.Name, g.Count(), rep.Rules.IndexOf(g.Key), "error" });
            Bind(rulesGrid, t);
            // Clears the issue list, the details and the picture, so nothing from the previous
            // section remains visible.
            issuesGrid.ItemsSource = null;
            detailRich.Document = new FlowDocument();
            imageBox.Visibility = Visibility.Collapsed;
            // Preselects the first rule when the section is not empty.
            if (rows.Count > 0) rulesGrid.SelectedIndex = 0;
        }

        void OnRuleSelected(object s, SelectionChangedEventArgs e)
        {
            var drv = rulesGrid.SelectedItem as System.Data.DataRowView;
            // Nothing is selected while the table is being rebound.
            if (drv == null) return;
            // Returning to Entries mode drops any element drill-down left over from the previous
            // rule.
            curRule = rep.Rules[(int)drv["h_i"]]; mode = Mode.Entries; curSpec = null;
            // Only entries that carry an issue have references to resolve.
            Resolve(entries.Where(x => x.Rule == curRule && x.Issue != null).Select(x => x.Issue).ToList());
            // Спецификации без перечисленных нарушений проверяются по IFC, выгруженному из Renga.
            if (cat == "Параметры")
                CheckSpecs(entries.Where(x => x.Rule == curRule && x.Issue == null).Select(x => x.Group).ToList());
            // TEP values are collected lazily, only when an area rule is opened.
            if (cat == "Площади") EnsureTep();
            ShowEntries();
        }

        /// <summary>
        /// Keeps the last two ':'-separated parts. For example, "a:b:Стена:101" becomes "Стена ·
        /// 101". A name with fewer than three parts is returned unchanged.
        /// </summary>
        static string ShortName(string name)
        {
            var p = (name ?? "").Split(':');
            return p.Length >= 3 ? p[p.Length - 2] + " · " + p[p.Length - 1] : (name ?? "");
        }

        /// <summary>
        /// When the text does not match, the row keeps the whole text as its title, has null values
        /// and an empty key.
        /// </summary>
        static AreaRow ParseArea(string text)
        {
            var m = AreaRe.Match(text ?? "");
            // D returns null when its group did not take part in the match or its text does not
            // parse, as with "1.2.3". Parsing uses the invariant culture, so the dot is the
            // decimal separator.
            Func<Group, double?> D = g =>
                g.Success && double.TryParse(g.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            if (!m.Success) return new AreaRow { Title = text };
            // The key comes from the captured title without the surrounding parentheses.
            var key = KeyByTitle(m.Groups[1].Value.Trim());
            return new AreaRow { Title = m.Groups[1].Value.Trim(), Attr = D(m.Groups[2]),
                Geom = D(m.Groups[3]), Xml = D(m.Groups[4]), Key = key };
        }

        // Ключ показателя ТЭП по заголовку строки отчёта.
        static string KeyByTitle(string title)
        {
            // The first matching test wins, so the order matters. For example, "наземная площадь
            // нежилых помещений" contains both "наземная" and "нежил" and gets
            // nonResAboveGroundNonResBuilding before the plain aboveGround test is reached. An
            // empty string means the title is not a known indicator.
            var t = (title ?? "").ToLowerInvariant();
            if (t.Contains("количество квартир")) return "aptCount";
            if (t.Contains("без летних")) return "aptAreaNoSummer";
            if (t.Contains("площадь квартир")) return "aptTotalArea";
            if (t.Contains("подземн")) return "underground";
            if (t.Contains("нежилой части жилых")) return "nonResAboveGroundResBuilding";
            if (t.Contains("наземная") && t.Contains("нежил")) return "nonResAboveGroundNonResBuilding";
            if (t.Contains("наземная")) return "aboveGround";
            if (t.Contains("общая площадь объекта") || t.Contains("общая площадь здания")) return "totalArea";
            // "нежилая часть" is tested before "жилая часть" because the first contains the
            // second; for the same reason "нежилых" comes before "жилых".
            if (t.Contains("поэтажн") || t.Contains("спп"))
                return t.Contains("нежилая часть") || t.Contains("нежилой части") ? "sppResNonLiving"
                    : t.Contains("жилая часть") || t.Contains("жилой части") ? "sppResLiving"
                    : t.Contains("нежилых") ? "sppNonResidential"
                    : t.Contains("жилых") ? "sppResidential"
                    : "sppTotal";
            if (t.Contains("детск")) return "childPlayground";
            if (t.Contains("отдыха")) return "adultRest";
            if (t.Contains("озелен")) return "greenArea";
            // "участ" is the broadest test, so it comes last.
            if (t.Contains("участ")) return "siteArea";
            return "";
        }

        // Принадлежит ли помещение показателю - по префиксу его строк ТЭП.
        static bool InIndicator(TepSpace s, string key)
        {
            string[] pfx;
            switch (key)
            {
                case "sppTotal": pfx = new[] { "3. " }; break;
                case "sppResidential": pfx = new[] { "3.1.1", "3.1.2" }; break;
                case "sppResLiving": pfx = new[] { "3.1.1" }; break;
                case "sppResNonLiving": pfx = new[] { "3.1.2" }; break;
                case "sppNonResidential": pfx = new[] { "3.2" }; break;
                case "totalArea": pfx = new[] { "4." }; break;
                case "aboveGround": pfx = new[] { "4.1" }; break;
                case "underground": pfx = new[] { "4.2" }; break;
                case "nonResAboveGroundResBuilding": pfx = new[] { "4.1 наземная (5." }; break;
                case "nonResAboveGroundNonResBuilding": pfx = new[] { "4.1 наземная (6." }; break;
                case "aptAreaNoSummer": pfx = new[] { "8." }; break;
                case "aptCount":
                case "aptTotalArea": pfx = new[] { "7.", "8." }; break;
                default: return false;
            }
            return s.Rows.Any(r => pfx.Any(p => r.StartsWith(p, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Formats with the ru-RU group separator, a comma decimal and at most two decimals, so
        /// 1234.5 becomes "1 234,5". Null becomes an empty string.
        /// </summary>
        static string N(double? v) { return v == null ? "" : v.Value.ToString("#,0.##", CultureInfo.GetCultureInfo("ru-RU")); }

        /// <summary>
        /// Returns "" with no references, "✓" when all are found, "нет в проекте" when none are
        /// found, and "k из n" otherwise; one of two found gives "1 из 2". A reference not yet in
        /// hits counts as not found.
        /// </summary>
        string Found(SpIssue iss)
        {
            if (iss.Refs.Count == 0) return "";
            var ok = iss.Refs.Count(x => hits.TryGetValue(x.Key, out var id) && id > 0);
            return ok == iss.Refs.Count ? "✓" : ok == 0 ? "нет в проекте" : ok + " из " + iss.Refs.Count;
        }

        void ShowEntries()
        {
            // The back button is visible only while failing elements are listed.
            btnBack.Visibility = mode == Mode.Elems ? Visibility.Visible : Visibility.Collapsed;
            if (mode == Mode.Elems) { FillElems(); return; }
            if (curRule == null) return;
            // The filter is a case-insensitive substring test against the issue text plus the
            // group title. For an entry without an issue, only the title is searched.
            var flt = (issueFilter.Text ?? "").Trim().ToLowerInvariant();
            shown = entries.Where(x => x.Cat == cat && x.Rule == curRule)
                .Where(x => flt.Length == 0 || ((x.Issue?.Text + " " + x.Group.Title).ToLowerInvariant()).Contains(flt))
                .ToList();
            // Area entries always carry an issue, so Issue.Text can be read without a null check.
            if (cat == "Площади")
            {
                issuesT = new AgrTable("t", "Показатель", typeof(string), "m", "В модели", typeof(string),
                    "x", "В XML", typeof(string), "d", "Δ", typeof(string), "p", "Плагин", typeof(string),
                    "h_k", "", typeof(int), "h_st", "", typeof(string));
                issuesT.Widths["t"] = "*";
                for (int i = 0; i < shown.Count; i++)
                {
                    var row = ParseArea(shown[i].Issue.Text);
                    string P;
                    // Plugin column: the computed value when the key is known and present. It
                    // shows "0" when TEP was collected but has no value for a known key, and is
                    // blank when the key is unknown or TEP is not available.
                    if (tepRes != null && row.Key.Length > 0 && tepRes.Values.TryGetValue(row.Key, out var pv)) P = N(pv);
                    else P = row.Key.Length > 0 && tepRes != null ? "0" : "";
                    // Δ is model minus XML; with 120.5 and 118 it shows "2,5". It is blank when
                    // either value is missing. The last two cells are the index into shown and the
                    // style tag.
                    issuesT.Add(new object[] { row.Title, N(row.Attr), N(row.Xml),
                        row.Attr.HasValue && row.Xml.HasValue ? N(row.Attr - row.Xml) : "", P, i, "error" });
                }
            }
            else if (cat == "Параметры")
            {
                issuesT = new AgrTable("t", "Спецификация / требование", typeof(string), "c", "Класс", typeof(string),
                    "n", "Нарушений", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
                issuesT.Widths["t"] = "*"; issuesT.Widths["c"] = 130; issuesT.Widths["n"] = 90;
                for (int i = 0; i < shown.Count; i++)
                {
                    var x = shown[i];
                    if (x.Issue != null)
                        issuesT.Add(new object[] { x.Issue.Text, x.Group.IfcClass, x.Issue.Refs.Count.ToString(), i, "error" });
                    else
                    {
                        // "…" means the specification is not checked yet. The row is muted when
                        // every element passed, which also holds for an empty list, because All is
                        // true on an empty sequence.
                        var has = checks.TryGetValue(x.Group, out var ch);
                        issuesT.Add(new object[] { x.Group.Title, x.Group.IfcClass,
                            has ? ch.Count(y => y.Problems > 0).ToString() : "…", i,
                            has && ch.All(y => y.Problems == 0) ? "muted" : "error" });
                    }
                }
            }
            else
            {
                // Collisions and duplicates show their first two references as A and B. An issue
                // with no references shows its text in column A. The row gets the warning style
                // when none of its objects is in the project.
                issuesT = new AgrTable("a", "Объект A", typeof(string), "b", "Объект B", typeof(string),
                    "f", "В Renga", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
                issuesT.Widths["a"] = "*"; issuesT.Widths["b"] = "*"; issuesT.Widths["f"] = 110;
                for (int i = 0; i < shown.Count; i++)
                {
                    var iss = shown[i].Issue;
                    var f = Found(iss);
                    issuesT.Add(new object[] { iss.Refs.Count > 0 ? ShortName(iss.Refs[0].Name) : iss.Text,
                        iss.Refs.Count > 1 ? ShortName(iss.Refs[1].Name) : "", f, i, f == "нет в проекте" ? "warning" : "error" });
                }
            }
            // Columns are cleared first, because each section binds a table with different
            // columns.
            issuesGrid.Columns.Clear();
            Bind(issuesGrid, issuesT);
        }

        void OnIssueFilter(object s, TextChangedEventArgs e)
        {
            // Re-filters only after setup and once a rule is selected.
            if (ready && curRule != null) ShowEntries();
        }

        // Id объекта в проекте: сначала по GUID из отчёта, затем по имени уровня «Этаж '…'»
        // из текста ошибки.
        int Find(SpRef r, string issueText)
        {
            // Filled lazily in case Find is called before any Load has built the map.
            if (byGuid == null) byGuid = rb.ObjectsByGlobalId();
            RengaObject o;
            // Only 22-character keys are tried as GlobalIds. Any other key goes straight to the
            // level fallback.
            if (r.Guid.Length == 22 && byGuid.TryGetValue(r.Guid, out o)) return o.Id;
            var m = Regex.Match(issueText ?? "", @"Этаж '([^']+)'");
            if (m.Success)
                foreach (var ob in RAgr.Objects(Project).Where(x => x.ObjectType == RengaTypes.Level))
                {
                    var ps = ob.GetParameters();
                    var name = ps != null && ps.Contains(RengaParams.LevelName)
                        ? ps.Get(RengaParams.LevelName).GetStringValue() : "";
                    if (name == m.Groups[1].Value || ob.Name == m.Groups[1].Value) return ob.Id;
                }
            return 0;
        }

        // Сверка: какие образцы из отчёта найдены в текущей модели (один прогон на весь список).
        void Resolve(List<SpIssue> list)
        {
            foreach (var iss in list) foreach (var r in iss.Refs)
                    if (!hits.ContainsKey(r.Key)) hits[r.Key] = Find(r, iss.Text);
        }

        // IFC, который выгружает сама Renga. Выгрузка одна на все проверяемые спецификации,
        // временный файл удаляется после разбора.
        List<El> IfcEls()
        {
            if (ifcEls != null) return ifcEls;
            Status("Выгрузка IFC из Renga для проверки параметров…", 0.3);
            var single = rb.ExportIfc(TypeMapPath(), CurMapPath(mapCombo), false);
            try { ifcEls = IfcStep.Read(single); }
            finally { try { System.IO.File.Delete(single); } catch (Exception) { } }
            // Refreshed after the export, so the GlobalId lookup in CheckSpecs works on the
            // project's current objects.
            byGuid = rb.ObjectsByGlobalId();
            return ifcEls;
        }

        // Свойства всех наборов и атрибуты объекта в одном словаре без учёта регистра;
        // остаётся первое найденное значение.
        static Dictionary<string, object> Flat(El el)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var ps in el.Ps)
                foreach (var p in ps.Value)
                    if (!d.ContainsKey(p.Key)) d[p.Key] = p.Value;
            foreach (var a in el.Attrs)
                if (!d.ContainsKey(a.Key)) d[a.Key] = a.Value;
            return d;
        }

        // Проверка требований спецификаций по объектам выгруженного IFC.
        void CheckSpecs(List<SpGroup> specs)
        {
            specs = specs.Where(g => !checks.ContainsKey(g) && g.IfcClass.Length > 0 && g.Reqs.Count > 0).ToList();
            if (specs.Count == 0) return;
            List<El> els;
            try { els = IfcEls(); }
            catch (Exception ex) { Status("Проверка параметров не выполнена: " + ex.Message, null); return; }
            foreach (var g in specs)
            {
                var list = new List<ElemCheck>();
                // Elements are compared to the specification's IFC class without regard to case.
                foreach (var el in els.Where(x => string.Equals(x.Ifc, g.IfcClass, StringComparison.OrdinalIgnoreCase)))
                {
                    var d = Flat(el);
                    bool applies = true;
                    // Item2 names the property to test, and Item3 is the required value or null.
                    // An element is skipped when the property is empty, or when its value differs
                    // from Item3 ignoring case.
                    foreach (var f in g.Filters)
                    {
                        var v = RTep.TextOf(d, f.Item2);
                        if (v.Length == 0 || (f.Item3 != null && !string.Equals(v, f.Item3, StringComparison.OrdinalIgnoreCase)))
                        { applies = false; break; }
                    }
                    if (!applies) continue;
                    // Elements not found in the project keep Id 0. They are still checked and
                    // exported, but cannot be selected in Renga.
                    RengaObject ro; int id = byGuid.TryGetValue(el.Uid, out ro) ? ro.Id : 0;
                    var item = new ElemCheck { Id = id, Name = (ro?.Name ?? el.Name) + ":" + (id > 0 ? id.ToString(Inv) : el.Uid) };
                    foreach (var r in g.Reqs)
                        item.Results.Add(Eval(d, g.IfcClass, r));
                    list.Add(item);
                }
                // Stored even when empty, so the specification counts as checked and is not
                // exported again.
                checks[g] = list;
            }
            Status("Параметры проверены по IFC, который выгружает Renga" +
                   (map == null ? " (без файла сопоставления)" : " с «" + System.IO.Path.GetFileName(map.Path) + "»"), 1);
        }

        /// <summary>
        /// The label shown for a property is resolved through the current mapping file, so it
        /// changes when the mapping changes.
        /// </summary>
        string ParamLabel(string cls, string prop)
        {
            // Имя параметра Renga - по файлу сопоставления.
            return RAgr.Resolve(Project, map, cls, prop).Label;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure returns. The order is: missing
        /// property, empty value, allowed list (trimmed, ordinal), pattern (whole value), then
        /// expected value (trimmed, ignoring case). An optional requirement passes when the
        /// property is missing or empty.
        /// </summary>
        ReqRes Eval(Dictionary<string, object> d, string cls, SpReq q)
        {
            var r = new ReqRes { Req = q, Param = ParamLabel(cls, q.Prop) };
            if (!d.ContainsKey(q.Prop))
            {
                // A missing property is reported as "empty" when the mapping defines it, and as
                // "nopar" when it does not.
                var par = map?.Get(cls, q.Prop) != null;
                r.Status = q.Optional ? "ok" : (par ? "empty" : "nopar");
                r.Problem = q.Optional ? "" : (par ? "не заполнен" : "нет в файле сопоставления");
                return r;
            }
            r.Value = RTep.TextOf(d, q.Prop);
            if (r.Value.Length == 0) { r.Status = q.Optional ? "ok" : "empty"; r.Problem = q.Optional ? "" : "не заполнен"; return r; }
            if (q.Enum.Count > 0 && !q.Enum.Any(x => string.Equals(x.Trim(), r.Value.Trim(), StringComparison.Ordinal)))
            { r.Status = "value"; r.Problem = "значение не из списка (" + q.Enum.Count + " допустимых)"; return r; }
            if (q.Pattern.Length > 0)
            {
                // The pattern is anchored to the whole value: pattern \d+ against "12a" tests
                // "^(?:\d+)$" and fails. A pattern that throws counts as a pass.
                bool ok; try { ok = Regex.IsMatch(r.Value, "^(?:" + q.Pattern + ")$"); } catch (Exception) { ok = true; }
                if (!ok) { r.Status = "value"; r.Problem = "не соответствует шаблону " + q.Pattern; return r; }
            }
            if (q.Value.Length > 0 && !string.Equals(q.Value.Trim(), r.Value.Trim(), StringComparison.OrdinalIgnoreCase))
            { r.Status = "value"; r.Problem = "ожидается «" + q.Value + "»"; return r; }
            r.Status = "ok";
            return r;
        }

        // ТЭП по проекту с текущим файлом сопоставления.
        void EnsureTep()
        {
            if (tepRes != null || rep == null) return;
            Status("Сбор ТЭП по проекту для сравнения…", 0.3);
            try
            {
                tepIn = RTep.Run(rb, TypeMapPath(), CurMapPath(mapCombo),
                    new[] { new RTepModel { Title = rb.ProjectName } }, false, (m, f) => Status(m, f));
                // Indicators are computed from the spaces, civil data and site data gathered by
                // the collection step above.
                tepRes = TepCore.Compute(tepIn.Spaces, tepIn.Civil, tepIn.Site);
                Status("ТЭП собран по проекту: помещений " + tepIn.Spaces.Count, 1);
            }
            catch (Exception ex) { Status("ТЭП не собран: " + ex.Message, null); }
        }

        // Оформление панели сведений: кисти, текст и таблицы.
        static Brush Fz(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }
        static FlowDocument Doc()
        {
            // The base document for the details panel: no page padding, a fixed font, and the
            // light foreground.
            return new FlowDocument { PagePadding = new Thickness(0), FontFamily = new FontFamily("Segoe UI"), FontSize = 13.5, Foreground = Light };
        }
        /// <summary>
        /// Defaults to the light foreground. A size of 0 or less keeps the document's font size.
        /// </summary>
        static Run R(string t, Brush fg = null, bool bold = false, double size = 0, Brush bg = null)
        {
            var r = new Run(t ?? "") { Foreground = fg ?? Light };
            if (bold) r.FontWeight = FontWeights.SemiBold;
            if (size > 0) r.FontSize = size;
            if (bg != null) r.Background = bg;
            return r;
        }
        static Paragraph P(params Inline[] ins)
        {
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var i in ins) p.Inlines.Add(i);
            return p;
        }
        /// <summary>
        /// Column widths are star-proportional, so { 2, 1 } gives the first column two thirds of
        /// the width. Each cell has a top border line.
        /// </summary>
        static Table Tbl(double[] widths, IEnumerable<Inline[]> rows)
        {
            var t = new Table { CellSpacing = 0 };
            foreach (var w in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            var g = new TableRowGroup();
            foreach (var row in rows)
            {
                var tr = new TableRow();
                foreach (var c in row)
                    tr.Cells.Add(new TableCell(new Paragraph(c) { Margin = new Thickness(0, 3, 8, 3) })
                    { BorderBrush = LineB, BorderThickness = new Thickness(0, 1, 0, 0) });
                g.Rows.Add(tr);
            }
            t.RowGroups.Add(g);
            return t;
        }

        // Сведения о выбранной строке.
        void OnIssueSelected(object s, SelectionChangedEventArgs e)
        {
            // The picture is hidden first; only an issue that has an image shows it again.
            imageBox.Visibility = Visibility.Collapsed;
            // In Elems mode the row index points into BadElems(), not into shown.
            if (mode == Mode.Elems) { ShowElemDetail(); return; }
            var drv = issuesGrid.SelectedItem as System.Data.DataRowView;
            if (drv == null) return;
            var x = shown[(int)drv["h_k"]];
            var doc = Doc();
            if (cat == "Площади")
            {
                var p = ParseArea(x.Issue.Text);
                doc.Blocks.Add(P(R(p.Title, Light, true, 15)));
                var rows = new List<Inline[]>();
                rows.Add(new[] { R("В модели (атрибуты)", Muted), R(N(p.Attr), Light, true) });
                rows.Add(new[] { R("По геометрии", Muted), R(p.Geom == null ? "—" : N(p.Geom)) });
                rows.Add(new[] { R("В XML", Muted), R(N(p.Xml), Light, true) });
                if (tepRes != null && p.Key.Length > 0)
                {
                    // A missing value leaves pv null, which N prints as blank. The count is the
                    // number of collected spaces that fall under the indicator.
                    tepRes.Values.TryGetValue(p.Key, out var pv);
                    var n = tepIn.Spaces.Count(sp => InIndicator(sp, p.Key));
                    rows.Add(new[] { R("Плагин по проекту", Muted), R(N(pv) + "  (" + n + " пом.)", Light, true) });
                }
                doc.Blocks.Add(Tbl(new double[] { 1.4, 1 }, rows));
                doc.Blocks.Add(P(R("«Показать» — помещения, вошедшие в показатель", Muted, false, 12)));
            }
            else if (x.Issue == null)
            {
                var g = x.Group;
                doc.Blocks.Add(P(R(g.Title, Light, true, 15)));
                checks.TryGetValue(g, out var ch);
                doc.Blocks.Add(Tbl(new double[] { 2, 1.6, 0.8 }, g.Reqs.Select(q =>
                {
                    // -1 means the specification has not been checked yet. Otherwise the value is
                    // how many elements fail this requirement.
                    var n = ch == null ? -1 : ch.Count(y => y.Results.Any(r => r.Req == q && r.Status != "ok"));
                    return new[] { R(q.Prop, Light, true), R(ParamLabel(g.IfcClass, q.Prop), Muted),
                        n < 0 ? R("…", Muted) : n == 0 ? R(" ✓ ", OkC, true, 12, OkBg) : R(" " + n + " ", Bad, true, 12, BadBg) };
                })));
                if (ch != null)
                    doc.Blocks.Add(P(R("Двойной щелчок — объекты с нарушениями (" + ch.Count(y => y.Problems > 0) + " из " + ch.Count + ")", Muted, false, 12)));
            }
            else
            {
                var iss = x.Issue;
                doc.Blocks.Add(P(R(x.Rule.Name, Light, true, 15)));
                doc.Blocks.Add(Tbl(new double[] { 2.6, 1 }, iss.Refs.Select(r =>
                {
                    var ok = hits.TryGetValue(r.Key, out var id) && id > 0;
                    return new[] { R(ShortName(r.Name.Length > 0 ? r.Name : r.Guid), Light, true),
                        ok ? R(" ✓ в проекте ", OkC, true, 12, OkBg)
                           : R(" нет в проекте ", Bad, true, 12, BadBg) };
                })));
                // When none of the references is found, the warning names the distinct non-empty
                // models they come from.
                if (iss.Refs.Count > 0 && iss.Refs.All(r => !hits.TryGetValue(r.Key, out var id) || id == 0))
                    doc.Blocks.Add(P(R("Объекты из модели «" + string.Join("», «", iss.Refs.Select(r => r.Model).Where(m => m.Length > 0).Distinct()) + "» — откройте её проект Renga", Warn, false, 12)));
                ShowImage(iss.Image);
            }
            detailRich.Document = doc;
        }

        /// <summary>
        /// Does nothing when there is no key, no report or no image. Decoding errors are ignored,
        /// and then the picture stays hidden.
        /// </summary>
        void ShowImage(string key)
        {
            byte[] bytes;
            if (string.IsNullOrEmpty(key) || rep == null || !rep.Images.TryGetValue(key, out bytes)) return;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the memory stream is no longer
                // needed afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = new System.IO.MemoryStream(bytes);
                bmp.EndInit();
                issueImage.Source = bmp;
                imageBox.Visibility = Visibility.Visible;
            }
            catch (Exception) { }
        }

        // Двойной щелчок по спецификации - показать объекты с нарушениями, иначе как «Показать».
        void OnDouble(object s, MouseButtonEventArgs e)
        {
            if (mode == Mode.Entries && cat == "Параметры")
            {
                var drv = issuesGrid.SelectedItem as System.Data.DataRowView;
                if (drv != null)
                {
                    var x = shown[(int)drv["h_k"]];
                    if (x.Issue == null && checks.ContainsKey(x.Group)) { curSpec = x.Group; mode = Mode.Elems; ShowEntries(); return; }
                }
            }
            OnShow(null, null);
        }

        /// <summary>
        /// curSpec is kept, but Entries mode ignores it until the next drill-down.
        /// </summary>
        void OnBack(object s, RoutedEventArgs e) { mode = Mode.Entries; ShowEntries(); }

        /// <summary>
        /// Recomputed on each call in the same order, which lets h_k indexes from FillElems be used
        /// later.
        /// </summary>
        List<ElemCheck> BadElems()
        {
            return curSpec != null && checks.TryGetValue(curSpec, out var l)
                ? l.Where(x => x.Problems > 0).ToList() : new List<ElemCheck>();
        }

        void FillElems()
        {
            issuesT = new AgrTable("t", "Объект", typeof(string), "n", "Нарушений", typeof(int),
                "w", "Какие", typeof(string), "h_k", "", typeof(int), "h_st", "", typeof(string));
            issuesT.Widths["t"] = "*"; issuesT.Widths["n"] = 90;
            var items = BadElems();
            var flt = (issueFilter.Text ?? "").Trim().ToLowerInvariant();
            // Filtered-out rows keep their index i into the unfiltered list, so ShowElemDetail and
            // SelectedObjects can use h_k with BadElems() directly.
            for (int i = 0; i < items.Count; i++)
            {
                var e = items[i];
                if (flt.Length > 0 && !e.Name.ToLowerInvariant().Contains(flt)) continue;
                issuesT.Add(new object[] { ShortName(e.Name), e.Problems,
                    string.Join(", ", e.Results.Where(r => r.Status != "ok").Select(r => r.Req.Prop)), i, "error" });
            }
            issuesGrid.Columns.Clear();
            Bind(issuesGrid, issuesT);
        }

        /// <summary>
        /// Lists only the failed requirements of the chosen element, with the property, its Renga
        /// label, its value and the problem.
        /// </summary>
        void ShowElemDetail()
        {
            var drv = issuesGrid.SelectedItem as System.Data.DataRowView;
            if (drv == null) return;
            var e = BadElems()[(int)drv["h_k"]];
            var doc = Doc();
            doc.Blocks.Add(P(R(ShortName(e.Name), Light, true, 15)));
            doc.Blocks.Add(Tbl(new double[] { 1.5, 1.4, 1.6 }, e.Results.Where(r => r.Status != "ok").Select(r =>
                new[] { R(r.Req.Prop + "\n" + r.Param, Light, true), R(r.Value.Length > 0 ? r.Value : "—", Muted),
                    R(" " + r.Problem + " ", Bad, true, 12, BadBg) })));
            detailRich.Document = doc;
        }

        // Id элементов выбранных строк в текущей модели - общая основа «Показать» и изоляции.
        List<int> SelectedObjects()
        {
            var ids = new List<int>();
            if (curRule == null) return ids;
            var rows = issuesGrid.SelectedItems.OfType<System.Data.DataRowView>().Select(v => (int)v["h_k"]).ToList();
            if (rows.Count == 0) { Status("Выберите ошибку в таблице", null); return ids; }
            if (mode == Mode.Elems)
            {
                var bad = BadElems();
                return rows.Select(k => bad[k].Id).Where(id => id > 0).ToList();
            }
            var sel = rows.Select(k => shown[k]).ToList();
            if (cat == "Площади")
            {
                // Area ids come from the TEP collection. Without it there is nothing to select.
                if (tepIn == null) return ids;
                var keys = sel.Select(x => ParseArea(x.Issue.Text).Key).Where(k => k.Length > 0).ToList();
                // Spaces without an entry in tepIn.Ids are skipped.
                return tepIn.Spaces.Where(sp => keys.Any(k => InIndicator(sp, k)) && tepIn.Ids.ContainsKey(sp))
                    .Select(sp => tepIn.Ids[sp]).ToList();
            }
            foreach (var x in sel)
            {
                if (x.Issue == null)
                {
                    if (checks.TryGetValue(x.Group, out var ch))
                        ids.AddRange(ch.Where(y => y.Problems > 0 && y.Id > 0).Select(y => y.Id));
                    continue;
                }
                foreach (var r in x.Issue.Refs)
                {
                    // References missing from the cache are resolved here and stored, for rows
                    // that were not resolved yet.
                    if (!hits.TryGetValue(r.Key, out var id)) hits[r.Key] = id = Find(r, x.Issue.Text);
                    if (id > 0) ids.Add(id);
                }
            }
            // Only this path removes duplicate ids, because several issues can point to the same
            // object.
            return ids.Distinct().ToList();
        }

        void OnShow(object s, RoutedEventArgs e)
        {
            var ids = SelectedObjects();
            if (ids.Count == 0) { Status("Объекты не найдены в этом проекте Renga", null); return; }
            SelectInRenga(ids);
        }

        // Изолирует выбранное в активном виде: остальные видимые объекты скрываются,
        // «Показать все» возвращает их.
        void OnShow3D(object s, RoutedEventArgs e)
        {
            var ids = SelectedObjects();
            if (ids.Count == 0) { Status("Объекты не найдены в этом проекте Renga", null); return; }
            var app = RApp;
            var mv = app.ActiveView as IModelView;
            if (mv == null) { Msg("Откройте в Renga вид модели (3D или план уровня)."); return; }
            try
            {
                OnClearHighlight(null, null);
                var keep = new HashSet<int>(ids);
                // Скрываются только видимые сейчас объекты, поэтому возврат не включает скрытые заранее.
                var sees = Project.Model.GetObjects();
                // GetIds is cast to int[] and filtered to visible objects outside the kept set.
                var toHide = ((int[])sees.GetIds()).Where(id => !keep.Contains(id) && mv.IsObjectVisible(id)).ToArray();
                mv.SetObjectsVisibility(toHide, false);
                hidden.AddRange(toHide);
                // The kept objects are shown explicitly in case they were hidden before.
                mv.ShowObjects(ids.ToArray());
                app.Selection.SetSelectedObjects(ids.ToArray());
                Status("Изолировано: " + ids.Count + " · скрыто остальных: " + toHide.Length +
                    " — «Показать все» вернёт их", null);
            }
            catch (Exception ex) { Msg("Не удалось изолировать: " + ex.Message); }
        }

        /// <summary>
        /// Highlighting uses the same isolation as the 3D button.
        /// </summary>
        void OnHighlight(object s, RoutedEventArgs e) { OnShow3D(s, e); }

        // Возвращает видимость объектам, скрытым изоляцией.
        void OnClearHighlight(object s, RoutedEventArgs e)
        {
            if (hidden.Count == 0) { if (s != null) Status("Скрытых объектов нет", null); return; }
            try
            {
                var mv = RApp.ActiveView as IModelView;
                if (mv == null) { Msg("Откройте в Renga вид модели (3D или план уровня)."); return; }
                mv.SetObjectsVisibility(hidden.ToArray(), true);
                if (s != null) Status("Показаны скрытые объекты: " + hidden.Count, null);
                hidden.Clear();
            }
            catch (Exception ex) { Msg("Не удалось показать: " + ex.Message); }
        }

        /// <summary>
        /// The index is clamped to the table bounds, so +1 on the last row stays on it. The new
        /// row's objects are then selected in Renga.
        /// </summary>
        void Step(int d)
        {
            if (issuesGrid.Items.Count == 0) return;
            issuesGrid.SelectedIndex = Math.Max(0, Math.Min(issuesGrid.Items.Count - 1, issuesGrid.SelectedIndex + d));
            issuesGrid.ScrollIntoView(issuesGrid.SelectedItem);
            OnShow(null, null);
        }
        void OnPrev(object s, RoutedEventArgs e) { Step(-1); }
        void OnNext(object s, RoutedEventArgs e) { Step(1); }

        /// <summary>
        /// Entries without an issue are exported with the group title in the error column and empty
        /// object cells. Resolve fills hits so the "В Renga" column is accurate.
        /// </summary>
        void OnXlsx(object s, RoutedEventArgs e)
        {
            if (rep == null) return;
            // По разделам навигации, как в интерфейсе; каждая ошибка - отдельная строка.
            var t = new AgrTable("cat", "Раздел", typeof(string), "rule", "Проверка", typeof(string),
                "text", "Ошибка", typeof(string), "els", "Объекты", typeof(string),
                "guids", "IFC GlobalId", typeof(string), "found", "В Renga", typeof(string), "h_st", "", typeof(string));
            foreach (var x in entries)
            {
                var iss = x.Issue;
                if (iss == null) { t.Add(new object[] { x.Cat, x.Rule.Name, x.Group.Title, "", "", "", "error" }); continue; }
                Resolve(new List<SpIssue> { iss });
                t.Add(new object[] { x.Cat, x.Rule.Name, iss.Text, string.Join("\n", iss.Refs.Select(r => r.Name)),
                    string.Join("\n", iss.Refs.Select(r => r.Guid)), Found(iss), "error" });
            }
            var sheets = new List<Report.Sheet> { SheetOf("Ошибки", t) };
            // The parameters sheet lists only specifications checked so far in this session.
            if (checks.Count > 0)
            {
                var p = new AgrTable("spec", "Спецификация", typeof(string), "el", "Объект", typeof(string),
                    "par", "Источник в Renga", typeof(string), "val", "Значение", typeof(string),
                    "res", "Нарушение", typeof(string), "h_st", "", typeof(string));
                foreach (var kv in checks)
                    foreach (var el in kv.Value.Where(y => y.Problems > 0))
                        foreach (var r in el.Results.Where(y => y.Status != "ok"))
                            p.Add(new object[] { kv.Key.Title, el.Name, r.Param, r.Value, r.Problem, "error" });
                sheets.Add(SheetOf("Параметры", p));
            }
            // Saves the errors sheet, plus the parameters sheet when one was built, under a single
            // file name.
            SaveXlsx("Анализ_СтроимПросто.xlsx", sheets);
        }

        // Скрытые изоляцией объекты возвращаются при закрытии окна.
        protected override void OnClosed(EventArgs e) { try { OnClearHighlight(null, null); } catch (Exception) { } base.OnClosed(e); }
    }
}
