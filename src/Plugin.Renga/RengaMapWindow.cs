/*
 * Checks Renga's IFC mapping files, shows how exported model data fills the mapped properties, and
 * compares the parameter mapping with chosen IDS specifications. The constructor restores the type
 * map, parameter map and IDS paths from Config, and every later pick updates Config and saves it
 * at once. OnRun is the main path: it checks both mapping files, shows syntax issues, recomputes
 * IDS coverage and, when data checking is ticked, exports IFC from Renga, parses it on a
 * background thread and builds data rows. The grids are rebuilt from the cached maps, rows and
 * cover fields whenever a filter or selection changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxtaTix
{
    // «Проверка сопоставления» — окно Renga с тремя вкладками. Кнопкой «Проверить» окно запускает выгрузку IFC из Renga.
    public partial class RengaMapWindow : Window
    {
        readonly RengaBridge renga;
        readonly Config cfg = Config.Load();
        /// <summary>
        /// Holds only the IDS files that loaded, keyed by path. A path that failed stays in
        /// cfg.IdsPaths but appears neither here nor in the combo box.
        /// </summary>
        readonly Dictionary<string, IdsFile> idsFiles = new Dictionary<string, IdsFile>();
        /// <summary>
        /// Runs parallel to the combo items. Index 0 holds null, meaning all loaded IDS. Then comes
        /// one single-path list per loaded file. The last entry is an empty list, meaning coverage
        /// is off.
        /// </summary>
        List<List<string>> idsChoices = new List<List<string>>();
        /// <summary>
        /// Holds the last mapping-check result. While it is null, IDS changes do not recompute
        /// coverage.
        /// </summary>
        RengaMaps maps;
        /// <summary>
        /// Stays null until a data export in the current run succeeds; ShowData then shows a hint
        /// instead of a table.
        /// </summary>
        List<MapDataRow> rows;
        List<CoverRow> cover;
        /// <summary>
        /// Maps Renga objects by IFC GlobalId. It restores object names in parsed elements and
        /// turns item rows back into Renga ids for selection.
        /// </summary>
        Dictionary<string, RengaObject> byGid = new Dictionary<string, RengaObject>();
        /// <summary>
        /// Maps property-set titles from Renga by lowercase set name. SourceTitle reads it.
        /// </summary>
        Dictionary<string, string> propNames = new Dictionary<string, string>();
        /// <summary>
        /// ready keeps tab and filter handlers idle during construction. readyIds keeps
        /// OnIdsChanged from saving while the combo is being refilled. busy stops a second run
        /// while one is awaiting.
        /// </summary>
        bool ready, readyIds, busy;

        public RengaMapWindow(RengaBridge renga)
        {
            this.renga = renga;
            Safety.EnsureEncodings();
            AgrWindow.Guard();
            InitializeComponent();
            foreach (DataGrid g in new[] { synGrid, dataGrid, itemsGrid, coverGrid })
                GridCopy.Attach(g, t => Status(t));
            { var wa = SystemParameters.WorkArea; Width = Math.Min(Width, wa.Width - 40); Height = Math.Min(Height, wa.Height - 40); }
            // A missing or deleted mapping file falls back to the Renga default, so both boxes
            // start with a path.
            if (string.IsNullOrEmpty(cfg.TypeMap) || !File.Exists(cfg.TypeMap)) cfg.TypeMap = renga.DefaultTypeMap;
            if (string.IsNullOrEmpty(cfg.ParamMap) || !File.Exists(cfg.ParamMap)) cfg.ParamMap = renga.DefaultParamMap;
            typeMapBox.Text = cfg.TypeMap;
            paramMapBox.Text = cfg.ParamMap;
            foreach (string p in cfg.IdsPaths)
            {
                // IDS files that fail to load are skipped silently here, while OnAddIds reports
                // each error.
                var f = Safety.LoadIds(p, out _);
                if (f != null) idsFiles[p] = f;
            }
            FillIdsCombo();
            ready = true;
        }

        /// <summary>
        /// Sets the status text and, when a fraction 0..1 is given, a determinate progress in
        /// percent clamped to 0..100; 0.456 becomes 45.6. The empty Background-priority Invoke lets
        /// pending UI changes render before the caller's synchronous work continues.
        /// </summary>
        void Status(string text, double? frac = null)
        {
            statusLbl.Text = text;
            if (frac.HasValue) { progress.IsIndeterminate = false; progress.Value = Math.Max(0, Math.Min(100, frac.Value * 100)); }
            Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);
        }
        void Msg(string text) => MessageBox.Show(this, text, "Проверка сопоставления");

        void OnTab(object sender, RoutedEventArgs e)
        {
            if (!ready) return;
            panel1.Visibility = tab1.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panel2.Visibility = tab2.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panel3.Visibility = tab3.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        string PickFile(string title, string filter)
        {
            var d = new OpenFileDialog { Title = title, Filter = filter };
            if (Directory.Exists(cfg.LastDir)) d.InitialDirectory = cfg.LastDir;
            if (d.ShowDialog(this) != true) return null;
            // The folder is remembered only after a file is chosen. Cancel returns null and leaves
            // LastDir unchanged.
            cfg.LastDir = Path.GetDirectoryName(d.FileName);
            return d.FileName;
        }
        void OnPickTypeMap(object sender, RoutedEventArgs e)
        {
            string p = PickFile("Сопоставление типов объектов (export_type.json)", "JSON (*.json)|*.json");
            if (p == null) return;
            cfg.TypeMap = p; typeMapBox.Text = p; cfg.Save();
        }
        void OnPickParamMap(object sender, RoutedEventArgs e)
        {
            string p = PickFile("Сопоставление параметров и свойств (export_attr_qto_pset.json)", "JSON (*.json)|*.json");
            if (p == null) return;
            cfg.ParamMap = p; paramMapBox.Text = p; cfg.Save();
        }
        void OnDefaultMaps(object sender, RoutedEventArgs e)
        {
            // Each path from Renga's export settings is used only if the setting exists and the
            // file is on disk. Otherwise that map alone falls back to its default.
            var exp = RengaMapCheck.ExportSettings(renga.InstallFolder);
            cfg.TypeMap = exp.TryGetValue("IfcEntityTypeMappingFilePath", out string t) && File.Exists(t) ? t : renga.DefaultTypeMap;
            cfg.ParamMap = exp.TryGetValue("IfcMappingFilePath", out string p) && File.Exists(p) ? p : renga.DefaultParamMap;
            typeMapBox.Text = cfg.TypeMap; paramMapBox.Text = cfg.ParamMap; cfg.Save();
            Status(exp.Count > 0 ? "Файлы из настроек экспорта IFC Renga (" + exp["_ini"] + ")" : "Настройки экспорта Renga не найдены — взяты стандартные файлы");
        }

        void FillIdsCombo()
        {
            readyIds = false;
            idsCombo.Items.Clear();
            // Keeps cfg order and drops paths whose file failed to load.
            var loaded = cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
            idsChoices = new List<List<string>> { null };
            idsChoices.AddRange(loaded.Select(p => new List<string> { p }));
            idsChoices.Add(new List<string>());
            idsCombo.Items.Add("Все загруженные IDS (" + loaded.Count + ")");
            foreach (string p in loaded) idsCombo.Items.Add(idsFiles[p].Label + "  ·  " + idsFiles[p].Specs.Count + " спец.");
            idsCombo.Items.Add("— не проверять покрытие —");
            // A single saved "-" selects the last item (off). A single loaded path selects its
            // index plus one for the "all" item. Any other saved list, including an empty one,
            // selects "all". Example: loaded a and b with CoverIds [b] gives index 2.
            int sel = 0;
            if (cfg.CoverIds.Count == 1 && cfg.CoverIds[0] == "-") sel = idsChoices.Count - 1;
            else if (cfg.CoverIds.Count == 1 && loaded.Contains(cfg.CoverIds[0])) sel = loaded.IndexOf(cfg.CoverIds[0]) + 1;
            idsCombo.SelectedIndex = sel;
            readyIds = true;
        }
        List<IdsFile> CoverFiles()
        {
            int i = idsCombo.SelectedIndex;
            if (i < 0 || i >= idsChoices.Count) return new List<IdsFile>();
            // A null entry resolves to the currently loaded files, so IDS added later join the
            // "all" choice without resaving.
            List<string> p = idsChoices[i] ?? cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
            return p.Select(x => idsFiles[x]).ToList();
        }
        void OnIdsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!readyIds) return;
            int i = idsCombo.SelectedIndex;
            var choice = i >= 0 && i < idsChoices.Count ? idsChoices[i] : null;
            // Saves the choice in the encoding FillIdsCombo reads back: an empty list for all,
            // ["-"] for none, or the single path.
            cfg.CoverIds = choice == null ? new List<string>()
                : (choice.Count == 0 ? new List<string> { "-" } : choice.ToList());
            cfg.Save();
            if (maps != null) RunCover();                       // состав IDS поменяли — пересчитаем
        }
        void OnAddIds(object sender, RoutedEventArgs e)
        {
            var d = new OpenFileDialog { Title = "IDS-файлы", Filter = "IDS (*.ids;*.xml)|*.ids;*.xml|Все файлы (*.*)|*.*", Multiselect = true };
            if (Directory.Exists(cfg.LastDir)) d.InitialDirectory = cfg.LastDir;
            if (d.ShowDialog(this) != true) return;
            foreach (string p in d.FileNames)
            {
                var f = Safety.LoadIds(p, out string err);
                if (f == null) { Msg(Path.GetFileName(p) + " — " + err); continue; }
                // Reloading a known path replaces its parsed content without duplicating it in
                // cfg.IdsPaths.
                idsFiles[p] = f;
                if (!cfg.IdsPaths.Contains(p)) cfg.IdsPaths.Add(p);
                cfg.LastDir = Path.GetDirectoryName(p);
            }
            cfg.Save();
            FillIdsCombo();
            if (maps != null) RunCover();
        }

        /// <summary>
        /// Prefixes a source such as "Pset_X.Prop" with the Renga title of the part before the
        /// first dot, looked up in lowercase. Unknown sets return the source unchanged, and an
        /// empty source returns "".
        /// </summary>
        string SourceTitle(string src)
        {
            if (string.IsNullOrEmpty(src)) return "";
            string pset = src.Split('.')[0].ToLowerInvariant();
            return propNames.TryGetValue(pset, out string title) ? title + "  " + src : src;
        }

        async void OnRun(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            busy = true;
            btnRun.IsEnabled = false;
            try
            {
                Status("Проверка файлов сопоставления…");
                maps = RengaMapCheck.Check(cfg.TypeMap, cfg.ParamMap);
                // Failing to read titles only loses them in the data grid; the run continues.
                try { propNames = renga.PropertyNames(); } catch (Exception) { propNames = new Dictionary<string, string>(); }
                ShowSyntax();
                RunCover();
                // Old rows are cleared first so that a run without data export shows the hint
                // rather than stale results.
                rows = null;
                ShowData();
                // The export needs both mapping files on disk. Otherwise only syntax and coverage
                // are refreshed and rows stays null.
                if (chkData.IsChecked == true && File.Exists(cfg.TypeMap) && File.Exists(cfg.ParamMap))
                {
                    progress.IsIndeterminate = true;
                    Status("Выгрузка IFC из Renga…");
                    string ifc = renga.ExportIfc(cfg.TypeMap, cfg.ParamMap, scopeSelected.IsChecked == true);
                    // If reading Renga objects fails, the exported temporary IFC is deleted before
                    // the exception reaches the outer handlers.
                    try { byGid = renga.ObjectsByGlobalId(); } catch { try { File.Delete(ifc); } catch (Exception) { } throw; }
                    Status("Разбор IFC…");
                    // Разбор файла может быть тяжёлым — на фоновом потоке, обновления окна тем временем не встают.
                    var elems = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // The finally deletes the IFC file whether parsing returns or throws.
                        try { return IfcStep.Read(ifc); }
                        finally { try { File.Delete(ifc); } catch (Exception) { } }
                    });
                    // Elements whose GlobalId matches a Renga object with a non-empty name take
                    // that name.
                    foreach (var el in elems)
                        if (byGid.TryGetValue(el.Uid, out var o) && !string.IsNullOrEmpty(o.Name)) el.Name = o.Name;
                    rows = RengaMapCheck.DataRows(maps, elems, SourceTitle);
                    ShowData();
                }
                Status("Готово · " + maps.Summary());
                tab1.IsChecked = maps.Count("error") > 0 || rows == null;          // рассинхрон — на первую вкладку, иначе на проверку данных
                if (tab1.IsChecked != true) tab2.IsChecked = true;
            }
            catch (IdsError ex) { Status("Ошибка"); Msg(ex.Message); }
            catch (Exception ex) { Status("Ошибка"); Msg("Непредвиденная ошибка: " + ex.Message); }
            finally { busy = false; btnRun.IsEnabled = true; progress.IsIndeterminate = false; progress.Value = 0; }
        }

        void ShowSyntax()
        {
            // Sorts by file, then line, then severity rank from Sev.Order.
            synGrid.ItemsSource = maps.Issues.OrderBy(i => i.File).ThenBy(i => i.Line).ThenBy(i => Sev.Order(i.Sev))
                .Select(i => new SynView { File = i.File, Line = i.Line, SevTitle = Sev.Title(i.Sev), Msg = i.Msg, Sev = i.Sev }).ToList();
            int errs = maps.Count("error");
            synSummary.Text = (errs == 0 ? "Ошибок нет" : "Ошибок: " + errs) + " · " + maps.Summary();
        }
        void ShowData()
        {
            if (rows == null) { dataGrid.ItemsSource = null; dataSummary.Text = "Нажмите «Проверить» с галочкой «Проверить выгрузку данных»."; itemsGrid.ItemsSource = null; return; }
            bool only = chkOnlyProblems.IsChecked == true; string flt = (dataFilter.Text ?? "").Trim().ToLowerInvariant();
            // "Only problems" hides status "ОК" and also "Нет элементов". The text filter is a
            // lowercase substring match across entity, set, property and source.
            dataGrid.ItemsSource = rows.Where(r => !only || (r.Status != "ОК" && r.Status != "Нет элементов"))
                .Where(r => flt.Length == 0 || (r.Entity + " " + r.Pset + " " + r.Prop + " " + r.Param).ToLowerInvariant().Contains(flt))
                .Select(r => new DataView
                {
                    Cls = r.Entity, Pset = r.Pset.Length > 0 ? r.Pset : "—", Prop = r.Prop.Length > 0 ? r.Prop : (r.Status == "Не в маппинге" ? "—" : "(весь набор)"),
                    Source = r.Param, N = r.N, Filled = r.Prop.Length > 0 ? r.Filled.ToString() : "", Status = r.Status,
                    Sev = r.Status == "ОК" ? "ok" : r.Sev, Row = r
                }).ToList();
            // The summary counts only rows that name a property; classes with no IFC objects are
            // counted separately.
            var withProp = rows.Where(r => r.Prop.Length > 0).ToList();
            dataSummary.Text = "Свойств проверено: " + withProp.Count + ", выгрузились у всех объектов: " + withProp.Count(r => r.Status == "ОК")
                + ", ни у кого: " + withProp.Count(r => r.Status == "Не заполнен") + ", частично: " + withProp.Count(r => r.Status == "Частично")
                + " · классов без объектов в IFC: " + rows.Count(r => r.Status == "Нет элементов") + " (скрыты фильтром «Только проблемы»)";
        }
        void OnFilterData(object sender, RoutedEventArgs e) { if (ready && rows != null) ShowData(); }
        void OnDataSelected(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection leaves the note and item list as they were.
            if (!(dataGrid.SelectedItem is DataView v)) return;
            var r = v.Row;
            noteText.Text = r.Entity + " · " + (r.Pset.Length > 0 ? r.Pset : "—") + " · " + (r.Prop.Length > 0 ? r.Prop : "—")
                + " ← " + (r.Param.Length > 0 ? r.Param : "—") + (r.Prop.Length > 0 ? "\nОбъектов: " + r.N + " · со значением: " + r.NOk + " · без значения: " + r.NEmpty : "")
                + "\n\n" + (r.Note.Length > 0 ? r.Note : "Всё в порядке: значение выгрузилось у всех объектов.");
            itemsGrid.ItemsSource = r.Items.Select(kv => new ItemView { Name = kv.Key.Name, What = kv.Value, Uid = kv.Key.Uid }).ToList();
        }
        void OnSelectInRenga(object sender, RoutedEventArgs e)
        {
            // Items whose Uid is missing or not in byGid map to 0 and are dropped. Duplicates are
            // removed before selecting in Renga.
            var ids = itemsGrid.SelectedItems.OfType<ItemView>()
                .Select(x => byGid.TryGetValue(x.Uid ?? "", out var o) ? o.Id : 0).Where(x => x != 0).Distinct().ToList();
            if (ids.Count == 0) { Msg("Выберите объекты в таблице справа."); return; }
            try { renga.Select(ids); Status("Выделено в Renga: " + ids.Count); }
            catch (Exception ex) { Msg("Не удалось выделить: " + ex.Message); }
        }

        void RunCover()
        {
            var ids = CoverFiles();
            // Coverage needs at least one IDS and a finished mapping check. Otherwise cover
            // becomes null and the tab shows the hint.
            cover = ids.Count > 0 && maps != null ? MapCover.Coverage(ids, maps.Params) : null;
            ShowCover();
        }
        void ShowCover()
        {
            if (cover == null) { coverGrid.ItemsSource = null; coverSummary.Text = "Выберите IDS для покрытия (список общий с «Проверкой по IDS») и нажмите «Проверить»."; return; }
            bool only = chkCoverProblems.IsChecked == true; string flt = (coverFilter.Text ?? "").Trim().ToLowerInvariant();
            coverGrid.ItemsSource = cover.Where(r => !only || r.Status != "ОК")
                .Where(r => flt.Length == 0 || (r.Spec + " " + r.Cls + " " + r.Pset + " " + r.Prop + " " + r.Ids).ToLowerInvariant().Contains(flt))
                .Select(r => new CoverView
                {
                    Ids = r.Ids, Spec = r.Spec, Cls = r.Cls, Pset = r.Pset, Prop = r.Prop, Card = r.Card, Status = r.Status,
                    Note = r.Note.Replace("экспортёр", "Renga").Replace("из параметра", "из источника").Replace(" (экземпляр)", "").Replace(" (тип)", ""),
                    Sev = r.Status == "ОК" ? "ok" : r.Sev
                }).ToList();
            coverSummary.Text = MapCover.Summary(cover);
        }
        /// <summary>
        /// Refilters only after construction and only once coverage exists.
        /// </summary>
        void OnFilterCover(object sender, RoutedEventArgs e) { if (ready && cover != null) ShowCover(); }
    }
}
