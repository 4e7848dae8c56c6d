/*
 * Collects Renga rooms, groups them by normalized name and apartment/common-area flag, scores each
 * group against the MSSK classifier and the user's learned dictionary, shows the results in an
 * editable grid, and writes the chosen code and name into the mapped IFC space properties. The
 * constructor loads settings, the classifier and the property mapping. OnFind then builds the
 * groups, Rematch scores them and Fill rebuilds the grid. The user corrects rows by typing a code
 * or double-clicking a candidate, and OnWrite writes everything in one Renga operation, learning
 * the manual choices. Grid rows point back into groups through the hidden h_i column, so the table
 * is rebuilt whenever groups changes.
 */
using Microsoft.Win32;
using Renga;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxtaTix
{
    /// <summary>
    /// Коды помещений по МССК: сопоставление имён помещений классификатору
    /// (лист «Помещения и зоны», колонки «Код» и «Наименование»), запись
    /// кода и нормативного наименования в свойства IFC помещений Renga.
    /// Свойства: код → RUS_MSSK_SpaceAndZone_Code, наименование →
    /// RUS_MSSK_SpaceAndZone_Name, группа МОП/квартира → RUS_Group_Type
    /// («содержит кварт…» — квартира).
    /// </summary>
    public partial class RoomCodesWindow : AgrWindow
    {
        /// <summary>
        /// Candidate percentage colours use the same 88 and 62 thresholds as St.
        /// </summary>
        static readonly Brush BrOk = Frozen(0x8F, 0xD6, 0x8F), BrWarn = Frozen(0xF3, 0xC5, 0x53), BrBad = Frozen(0xFF, 0x8F, 0x7A);
        /// <summary>
        /// Freezing makes the brush immutable so the single static instance can be shared by every
        /// list item.
        /// </summary>
        static Brush Frozen(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }

        List<MsskCode> cls;                         // классификатор (загруженный или встроенный)
        Dictionary<string, string> userDict;        // выученное пользователем: нормализованное имя → код
        RMap map;                                   // сопоставление свойств IFC помещений
        RSrc sCode, sName, sGroup;                  // свойства помещения в Renga
        AgrTable table;
        /// <summary>
        /// The key is DictKey(norm, apt), so one name used for both an apartment room and a
        /// common-area room forms two groups.
        /// </summary>
        List<Grp> groups = new List<Grp>();         // по одной записи на уникальное нормализованное имя
        /// <summary>
        /// ready keeps change handlers from acting while the constructor is still setting controls;
        /// quiet stops OnCellChanged from reacting to cells the code writes itself.
        /// </summary>
        bool ready, quiet;

        /// <summary>Помещения с одним нормализованным именем и типом (квартира / МОП).</summary>
        class Grp
        {
            public string Norm, Name;
            public bool Apt;
            public List<int> Ids = new List<int>();
            /// <summary>
            /// Names collects distinct raw spellings and Cur collects distinct codes already in the
            /// model, both shown in the grid.
            /// </summary>
            public HashSet<string> Names = new HashSet<string>();
            public HashSet<string> Cur = new HashSet<string>();
            /// <summary>
            /// The first entry is treated as the best match by Fill.
            /// </summary>
            public List<CodeMatch> Matches = new List<CodeMatch>();
        }

        public RoomCodesWindow(RengaBridge bridge)
        {
            InitializeComponent();
            Init(bridge);
            // The dictionary must exist before any Rematch, because Match consults it.
            userDict = acfg.Map("codes_dict");
            FillMapCombo(mapCombo, "");
            chkOverwrite.IsChecked = acfg.B("codes_overwrite", false);
            chkOnlyEmpty.IsChecked = acfg.B("codes_only_empty", false);
            // The "only selected" box starts checked when something is already selected in Renga.
            chkSel.IsChecked = SelectedIds().Length > 0;
            var last = acfg.S("codes_cls", "");
            // A missing or unreadable saved classifier is ignored silently, leaving cls null so
            // the built-in one is used below.
            if (last.Length > 0 && File.Exists(last)) LoadCls(last, quiet: true);
            if (cls == null) UseBuiltin();
            // ready is set before LoadMap so later mapping and filter changes are handled
            // normally.
            ready = true;
            LoadMap();
            UpdateDictInfo();
        }

        void OnMapBrowse(object s, RoutedEventArgs e) => BrowseMapping(mapCombo);
        void OnMapChanged(object s, RoutedEventArgs e) { if (ready) LoadMap(); }
        /// <summary>
        /// Re-resolves the three properties from the current mapping; it is called again before
        /// collecting and around writing so edits to the mapping take effect.
        /// </summary>
        void LoadMap()
        {
            map = LoadMap(mapCombo, out var note);
            sCode = RAgr.Resolve(Project, map, "IfcSpace", "RUS_MSSK_SpaceAndZone_Code");
            sName = RAgr.Resolve(Project, map, "IfcSpace", "RUS_MSSK_SpaceAndZone_Name");
            sGroup = RAgr.Resolve(Project, map, "IfcSpace", "RUS_Group_Type");
            // Only the code and name properties are checked for a mapping; the group property
            // produces no warning.
            var missing = new[] { sCode, sName }.Where(x => !x.Mapped).Select(x => x.IfcProp).ToList();
            paramInfo.Text = (note.Length > 0 ? note + " " : "") +
                "Код → " + sCode.Label + ", наименование → " + sName.Label + "; квартира / МОП — по " + sGroup.Label + " (содержит «кварт» — квартира)" +
                (missing.Count > 0 ? ".  ⚠ " + string.Join(", ", missing) + " нет в файле сопоставления — в IFC не попадёт; добавьте кнопкой «Свойства АГР»." : "");
        }

        void UseBuiltin() { cls = RoomCodesCore.Builtin(); clsInfo.Text = "Встроенный: МССК 5.0, лист «Помещения и зоны» — " + cls.Count + " кодов"; }
        void LoadCls(string path, bool quiet = false)
        {
            try
            {
                // If reading throws, cls keeps its previous classifier and the saved path is not
                // changed.
                cls = RoomCodesCore.LoadXlsx(path);
                clsInfo.Text = Path.GetFileName(path) + " — " + cls.Count + " кодов";
                clsInfo.ToolTip = path;
                acfg.Set("codes_cls", path); acfg.Save();
            }
            catch (Exception ex) { if (!quiet) Msg("Не удалось прочитать классификатор: " + ex.Message); }
        }
        void OnLoadCls(object s, RoutedEventArgs e)
        {
            var d = new OpenFileDialog { Title = "Классификатор МССК (XLSX)", Filter = "Excel (*.xlsx)|*.xlsx" };
            if (d.ShowDialog(this) != true) return;
            LoadCls(d.FileName);
            // Rematch rebuilds the whole table, so manual edits in the grid are replaced by fresh
            // matches.
            if (groups.Count > 0) Rematch();
        }
        void OnBuiltinCls(object s, RoutedEventArgs e)
        {
            UseBuiltin(); clsInfo.ToolTip = null;
            // An empty saved path makes the constructor skip the file and fall back to the
            // built-in classifier next time.
            acfg.Set("codes_cls", ""); acfg.Save();
            if (groups.Count > 0) Rematch();
        }

        void UpdateDictInfo() => dictInfo.Text = "Словарь соответствий: " + userDict.Count + " записей (" + Path.Combine(Config.Dir, "agr.json") + ")";

        /// <summary>
        /// Prefers the Renga room-name parameter; when it is absent or reading it throws, the
        /// object's Name is used. The result is trimmed and never null.
        /// </summary>
        static string NameOf(IModelObject o)
        {
            try { var p = o.GetParameters(); if (p != null && p.Contains(RengaParams.RoomName)) return (p.Get(RengaParams.RoomName).GetStringValue() ?? "").Trim(); }
            catch (Exception) { }
            return (o.Name ?? "").Trim();
        }

        void OnFind(object s, RoutedEventArgs e)
        {
            if (Project == null) { Msg("Откройте проект Renga."); return; }
            LoadMap();
            Status("Сбор помещений…", 0.2);
            // A null filter means every room in the project is collected.
            var filt = chkSel.IsChecked == true ? new HashSet<int>(SelectedIds()) : null;
            if (filt != null && filt.Count == 0) { Msg("В Renga ничего не выбрано — выберите помещения или снимите галочку «Только выбранные»."); return; }
            var dict = new Dictionary<string, Grp>();
            int noname = 0;
            foreach (var o in RAgr.Objects(Project))
            {
                try
                {
                    if (o.ObjectType != RengaTypes.Room) continue;
                    if (filt != null && !filt.Contains(o.Id)) continue;
                    // The current code is read first because it drives both the "only empty" skip
                    // and the Cur list.
                    var cur = RAgr.Read(o, sCode);
                    if (chkOnlyEmpty.IsChecked == true && cur.Length > 0) continue;
                    var name = NameOf(o);
                    var norm = RoomCodesCore.Normalize(name);
                    if (norm.Length == 0) { noname++; norm = "\u0001"; }
                    // Case-insensitive substring test: a group value of "Квартира 12" gives true;
                    // an empty or unmapped value gives false.
                    var apt = RAgr.Read(o, sGroup).ToLowerInvariant().Contains("кварт");
                    var key = RoomCodesCore.DictKey(norm, apt);
                    if (!dict.TryGetValue(key, out var g)) dict[key] = g = new Grp { Norm = norm, Name = name, Apt = apt };
                    g.Ids.Add(o.Id); g.Names.Add(name);
                    if (cur.Length > 0) g.Cur.Add(cur);
                }
                catch (Exception) { }
            }
            // квартиры первыми, МОП ниже, внутри — по алфавиту
            groups = dict.Values.OrderBy(g => g.Apt ? 0 : 1).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            Rematch();
            Status("Помещений: " + groups.Sum(g => g.Ids.Count) + ", имён: " + groups.Count + (noname > 0 ? " · без имени: " + noname : ""), 1);
        }

        void Rematch()
        {
            // Each group is scored from its first raw spelling, with up to 12 candidates.
            foreach (var g in groups)
                g.Matches = g.Norm == "\u0001" ? new List<CodeMatch>() : RoomCodesCore.Match(g.Name, g.Apt, cls, userDict, 12);
            Fill();
        }

        /// <summary>
        /// Scores map to statuses, e.g. 88 gives "ok", 75 gives "warning", 61 gives "error".
        /// </summary>
        static string St(int score) => score >= 88 ? "ok" : (score >= 62 ? "warning" : "error");

        void Fill()
        {
            // h_i holds the index into groups and h_st the status used for filtering and counting.
            table = new AgrTable("on", "✓", typeof(bool), "name", "Имя помещения", typeof(string), "type", "Тип", typeof(string),
                "cnt", "Кол-во", typeof(int), "code", "Код МССК", typeof(string), "mssk", "Наименование МССК", typeof(string),
                "pct", "Совпадение", typeof(string), "cur", "Сейчас в модели", typeof(string), "state", "Результат", typeof(string),
                "h_i", "", typeof(int), "h_st", "", typeof(string));
            // Only the check mark and the code can be edited; every other column is derived.
            table.Editable.Add("on"); table.Editable.Add("code");
            table.Widths["on"] = 40; table.Widths["name"] = "*"; table.Widths["code"] = 130;
            table.Widths["mssk"] = 260; table.Widths["pct"] = 110; table.Widths["type"] = 90; table.Widths["cnt"] = 72; table.Widths["state"] = 170; table.Widths["cur"] = 150;
            quiet = true;
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                var best = g.Matches.FirstOrDefault();
                // For three spellings of "Кухня" the cell reads "Кухня  (+2 варианта написания)";
                // with two spellings the suffix is "вариант".
                var shown = g.Names.Count > 1 ? g.Name + "  (+" + (g.Names.Count - 1) + " вариант" + (g.Names.Count == 2 ? "" : "а") + " написания)" : g.Name;
                if (g.Norm == "\u0001") shown = "(без имени)";
                var pct = best?.Score ?? 0;
                // A row is pre-checked only at 88 % or more; from 62 % the code and name are
                // filled but unchecked; below that the percentage shows with an empty code.
                table.Add(best != null && pct >= 88, shown, g.Apt ? "Квартира" : "МОП", g.Ids.Count,
                    best != null && pct >= 62 ? best.Item.Code : "", best != null && pct >= 62 ? best.Item.Name : "",
                    best == null ? "—" : pct + " %" + (best.Source == "словарь" ? " · словарь" : ""), string.Join(", ", g.Cur), "", i,
                    best == null ? "error" : St(pct));
            }
            quiet = false;
            // The handler is attached after the rows are added so filling the table does not
            // trigger it.
            table.Dt.ColumnChanged += OnCellChanged;
            Bind(grid, table);
            ApplyFilter();
            btnWrite.IsEnabled = groups.Count > 0;
            UpdateSummary();
        }

        void UpdateSummary()
        {
            if (table == null) return;
            int ok = 0, w = 0, bad = 0;
            // Any status other than "ok" or "warning" counts as not found.
            foreach (DataRow r in table.Dt.Rows) { var st = Convert.ToString(r["h_st"], Inv); if (st == "ok") ok++; else if (st == "warning") w++; else bad++; }
            summary.Text = "Имён: " + table.Dt.Rows.Count + " · уверенно: " + ok + " · проверить: " + w + " · не найдено: " + bad +
                " · помещений: " + groups.Sum(g => g.Ids.Count);
            fOk.Content = "Уверенно " + ok; fCheck.Content = "Проверить " + w; fNone.Content = "Не найдено " + bad;
        }

        /// <summary>Код набран вручную в ячейке — ищем его в классификаторе; вне классификатора строка снимается с отметки.</summary>
        void OnCellChanged(object s, DataColumnChangeEventArgs e)
        {
            if (quiet || e.Column.ColumnName != "code") return;
            // The handler writes r["code"] itself; without quiet that write would re-enter this
            // method.
            quiet = true;
            try
            {
                var r = e.Row;
                // Whitespace is collapsed and uppercased, and the prefix is added when missing: "
                // пз   7 " becomes "ПЗ 7", and "7" also becomes "ПЗ 7".
                var code = Regex.Replace(Convert.ToString(r["code"], Inv) ?? "", @"\s+", " ").Trim().ToUpperInvariant();
                if (code.Length > 0 && !code.StartsWith("ПЗ", StringComparison.Ordinal)) code = "ПЗ " + code;
                // Only an exact match on the normalized code counts.
                var it = cls.FirstOrDefault(c => c.Code == code);
                r["code"] = code;
                r["mssk"] = it?.Name ?? (code.Length > 0 ? "нет в классификаторе" : "");
                // "вручную" marks the row as a manual choice, which OnWrite stores into the
                // dictionary.
                r["pct"] = "вручную";
                // An empty or unknown code leaves the row unchecked with status "error".
                r["on"] = it != null;
                r["h_st"] = it != null ? "ok" : "error";
                UpdateSummary();
            }
            finally { quiet = false; }
        }

        /// <summary>
        /// Gives the row the same cell values as a valid manual entry; quiet keeps OnCellChanged
        /// from reformatting the code.
        /// </summary>
        void Assign(DataRow r, MsskCode c)
        {
            quiet = true;
            r["code"] = c.Code; r["mssk"] = c.Name; r["pct"] = "вручную"; r["on"] = true; r["h_st"] = "ok";
            quiet = false;
        }

        void OnFilter(object s, RoutedEventArgs e) { if (ready) ApplyFilter(); }
        void ApplyFilter()
        {
            if (table == null) return;
            // Filter buttons are checked in order ok, warning, error; when none is checked the
            // filter is cleared and every row shows.
            var st = fOk.IsChecked == true ? "ok" : (fCheck.IsChecked == true ? "warning" : (fNone.IsChecked == true ? "error" : ""));
            table.Dt.DefaultView.RowFilter = st.Length == 0 ? "" : "h_st = '" + st + "'";
        }

        List<DataRow> SelRows() => grid.SelectedItems.OfType<DataRowView>().Select(v => v.Row).ToList();

        /// <summary>При выделении строки предлагаем её наиболее похожие коды.</summary>
        void OnRowSelected(object s, SelectionChangedEventArgs e)
        {
            var sel = SelRows();
            // While a search query is present its results are kept; the list is cleared only when
            // nothing is selected.
            if (sel.Count == 0 || searchBox.Text.Trim().Length > 0) { if (sel.Count == 0) candList.ItemsSource = null; return; }
            ShowCands(groups[(int)sel[0]["h_i"]].Matches);
        }

        /// <summary>Кандидат, готовый к показу в списке вариантов.</summary>
        public class Cand
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string Pct { get; set; }
            public Brush PctBrush { get; set; }
        }

        /// <summary>
        /// Dictionary hits show "словарь", sources "код" and "есть в имени" show no percentage, and
        /// the rest show the score. Dictionary hits and scores of 88 or more are green, 62 or more
        /// yellow, and the rest red.
        /// </summary>
        void ShowCands(List<CodeMatch> ms) => candList.ItemsSource = ms.Select(m => new Cand
        {
            Code = m.Item.Code, Name = m.Item.Name,
            Pct = m.Source == "словарь" ? "словарь" : (m.Source == "код" || m.Source == "есть в имени" ? "" : m.Score + " %"),
            PctBrush = m.Source == "словарь" || m.Score >= 88 ? BrOk : (m.Score >= 62 ? BrWarn : BrBad)
        }).ToList();

        void OnSearch(object s, TextChangedEventArgs e)
        {
            if (!ready) return;
            var q = searchBox.Text.Trim();
            // Clearing the query restores the selected row's own candidates; OnRowSelected ignores
            // its arguments, so nulls are passed.
            if (q.Length == 0) { OnRowSelected(null, null); return; }
            var sel = SelRows();
            // Search is filtered for apartments only when the first selected row is an apartment
            // group.
            bool apt = sel.Count > 0 && groups[(int)sel[0]["h_i"]].Apt;
            ShowCands(RoomCodesCore.Search(q, apt, cls, 30));
        }

        /// <summary>Двойной щелчок по варианту — назначить его выделенным строкам.</summary>
        void OnPickCandidate(object s, MouseButtonEventArgs e)
        {
            if (candList.SelectedItem is not Cand cd) return;
            // The candidate is looked up again in the current classifier, so c is null if the
            // classifier was switched after the list was shown.
            var c = cls.FirstOrDefault(x => x.Code == cd.Code);
            var sel = SelRows();
            if (c == null || sel.Count == 0) { Status("Выделите строки слева, затем дважды щёлкните вариант"); return; }
            foreach (var r in sel) Assign(r, c);
            UpdateSummary();
            Status("Назначено «" + c.Code + " " + c.Name + "» строкам: " + sel.Count);
        }

        /// <summary>
        /// Selects in Renga every room of every selected row.
        /// </summary>
        void OnSelectRenga(object s, RoutedEventArgs e) => SelectInRenga(SelRows().SelectMany(r => groups[(int)r["h_i"]].Ids));

        void OnWrite(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Commits a pending cell edit so a code still being typed reaches the DataTable before
            // rows are read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var rows = table.Dt.Rows.Cast<DataRow>().Where(r => r["on"] is bool b && b && Convert.ToString(r["code"], Inv).Length > 0).ToList();
            if (rows.Count == 0) { Msg("Нет отмеченных строк с кодом."); return; }
            bool overwrite = chkOverwrite.IsChecked == true;
            acfg.Set("codes_overwrite", overwrite); acfg.Set("codes_only_empty", chkOnlyEmpty.IsChecked == true);
            // The mapping is remembered and then reloaded so sCode and sName reflect the file
            // actually used.
            RememberMapping(mapCombo);
            LoadMap();
            int total = rows.Sum(r => groups[(int)r["h_i"]].Ids.Count);
            if (!Ask("Записать коды МССК в " + total + " помещений (" + rows.Count + " имён)?\n\nКод → " + sCode.Label +
                "\nНаименование → " + sName.Label + (overwrite ? "\n\nЗаполненные значения будут перезаписаны." : "\n\nУже заполненные коды не меняются.")))
                return;
            int wrote = 0, kept = 0, failed = 0;
            var reasons = new Dictionary<string, int>();
            var idToObj = Project.Model.GetObjects();
            try
            {
                // All writes go through one operation that is committed only after every row
                // succeeds; an exception skips Commit, and the catch clears the row results.
                using (var op = new ROp(Project))
                {
                    foreach (var r in rows)
                    {
                        var g = groups[(int)r["h_i"]];
                        var code = Convert.ToString(r["code"], Inv); var name = Convert.ToString(r["mssk"], Inv);
                        int rw = 0, kp = 0, fl = 0;
                        foreach (var id in g.Ids)
                        {
                            var o = idToObj.GetById(id);
                            var cur = RAgr.Read(o, sCode);
                            // A room is kept only when it holds a different code and overwrite is
                            // off; a room that already has the same code is rewritten, which also
                            // refreshes its name.
                            if (cur.Length > 0 && cur != code && !overwrite) { kp++; continue; }
                            var r1 = RAgr.Write(Project, o, sCode, code);
                            // The name is skipped when empty or when it is the "not in classifier"
                            // placeholder.
                            string r2 = name.Length > 0 && name != "нет в классификаторе" ? RAgr.Write(Project, o, sName, name) : null;
                            // Write returns null on success and a reason text otherwise; each
                            // distinct reason is counted across all rooms.
                            if (r1 == null && r2 == null) { rw++; continue; }
                            fl++;
                            foreach (var x in new[] { r1, r2 }.Where(x => x != null)) reasons[x] = reasons.TryGetValue(x, out var k) ? k + 1 : 1;
                        }
                        wrote += rw; kept += kp; failed += fl;
                        r["state"] = "записано " + rw + (kp > 0 ? ", оставлено " + kp : "") + (fl > 0 ? ", ошибок " + fl : "");
                        // Manual choices for named groups are learned under the name-and-type key,
                        // so the next match for that name finds the dictionary entry.
                        if (g.Norm != "\u0001" && Convert.ToString(r["pct"], Inv) == "вручную") userDict[RoomCodesCore.DictKey(g.Norm, g.Apt)] = code;
                    }
                    op.Commit();
                }
            }
            catch (Exception ex)
            {
                foreach (var r in rows) r["state"] = ""; // операция отменена
                LoadMap(); Msg("Запись не выполнена: " + ex.Message); return;
            }
            // The dictionary is saved only after a committed write.
            acfg.Set("codes_dict", userDict.ToDictionary(k => k.Key, k => (object)k.Value)); acfg.Save();
            UpdateDictInfo();
            LoadMap();
            var res = "Записано: " + wrote + " · оставлено (код уже был): " + kept + " · не удалось: " + failed;
            Status(res);
            // Up to 12 reasons are listed, the most frequent first.
            if (reasons.Count > 0) Msg(res + "\n\nПричины:\n" + string.Join("\n", reasons.OrderByDescending(kv => kv.Value).Take(12).Select(kv => "• " + kv.Key + " — " + kv.Value)));
        }

        void OnClearDict(object s, RoutedEventArgs e)
        {
            // Does nothing when the dictionary is already empty or the user declines.
            if (userDict.Count == 0 || !Ask("Очистить словарь (" + userDict.Count + " записей)?")) return;
            userDict.Clear(); acfg.Set("codes_dict", new Dictionary<string, object>()); acfg.Save();
            UpdateDictInfo();
            // Rematching drops the dictionary hits from the current table.
            if (groups.Count > 0) Rematch();
        }

        void OnXlsx(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Exports the current grid table as one sheet.
            SaveXlsx("Коды_помещений.xlsx", new List<Report.Sheet> { SheetOf("Коды помещений", table) });
        }
    }
}
