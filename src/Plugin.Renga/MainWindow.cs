/*
 * Checks a Renga project against IDS files from one window and can write the outcome back into
 * Renga. The user keeps a list of IDS files and two mapping JSON files, all stored in Config.
 * OnRun exports IFC through RengaBridge, parses and checks it on a worker thread, adds Renga names
 * and types, and can merge an extra result built from the mapping files. The results tab filters
 * specs by status and lists their items by type or by element. From there the user can select
 * objects in Renga, save HTML, XLSX or CSV reports, or write messages into a Renga property after
 * a preview. The fields res, byGid, parentOf, curItems and curGroups carry state from the run to
 * display, selection and export, and RunBusy lets only one long operation run at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace IxtaTix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Host bridge used for IFC export, GlobalId lookup, selection in Renga, reading string
        /// properties and writing the result property.
        /// </summary>
        readonly RengaBridge renga;
        /// <summary>
        /// Settings loaded once at construction; handlers change them and usually call Save at
        /// once, and the Closing handler saves them again together with the window size.
        /// </summary>
        readonly Config cfg = Config.Load();
        /// <summary>
        /// Only paths whose IDS loaded successfully are keys here; cfg.IdsPaths is pruned to these
        /// keys, so the idsFiles[path] indexers in FillIds and OnRun do not throw.
        /// </summary>
        readonly Dictionary<string, IdsFile> idsFiles = new Dictionary<string, IdsFile>();
        /// <summary>
        /// Bound to idsGrid in the constructor and rebuilt by FillIds.
        /// </summary>
        readonly ObservableCollection<IdsRow> idsRows = new ObservableCollection<IdsRow>();
        /// <summary>
        /// Result of the last run; null until the first run completes, and every report, filter and
        /// write handler checks it first.
        /// </summary>
        RunResult res;
        /// <summary>
        /// Renga objects keyed by IFC GlobalId, replaced at the start of each run before the IFC is
        /// parsed.
        /// </summary>
        Dictionary<string, RengaObject> byGid = new Dictionary<string, RengaObject>();
        /// <summary>
        /// Uid to Parent pairs from the parsed IFC, rebuilt on the worker thread at each run;
        /// duplicate Uids are skipped.
        /// </summary>
        Dictionary<string, string> parentOf = new Dictionary<string, string>();
        /// <summary>
        /// Items of the spec selected in specGrid; ShowResults resets it to empty, so select-all
        /// and element rows never refer to a spec that is no longer shown.
        /// </summary>
        List<Item> curItems = new List<Item>();
        /// <summary>
        /// (Guid, name) pairs from renga.StringProperties; propCombo shows their names in the same
        /// order, so a combo index doubles as an index into this list in SaveForm and OnSave.
        /// </summary>
        List<Tuple<Guid, string>> props = new List<Tuple<Guid, string>>();
        /// <summary>
        /// busy is the RunBusy re-entrance flag; ready stays false until the constructor ends, so
        /// OnTab, OnFilter, OnGroup and OnAutoShow ignore events raised while controls are being
        /// set from cfg.
        /// </summary>
        bool busy, ready;
        /// <summary>
        /// Status colours: red for failed specs and errors, green for passed specs, gray for
        /// not-applicable specs and info findings.
        /// </summary>
        static readonly Brush Red = new SolidColorBrush(Color.FromRgb(255, 122, 92));
        static readonly Brush Green = new SolidColorBrush(Color.FromRgb(111, 206, 111));
        static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(168, 154, 130));

        /// <summary>
        /// Filter key and button caption pairs; the order must match FltButtons (fail, ok, na,
        /// all), because the constructor, CurFlt and ShowResults index both with the same k.
        /// </summary>
        static readonly string[][] Flt = {
            new[]{ "fail", "С ошибками" }, new[]{ "ok", "Без ошибок" },
            new[]{ "na", "Не применимо" }, new[]{ "all", "Все" },
        };

        /// <summary>
        /// ObjectOf also passes parentOf to Safety.Resolve and serves selection, CSV and the
        /// property write; DirectOf looks only in byGid and is used for the type lookup in the
        /// mapping override check.
        /// </summary>
        RengaObject ObjectOf(string gid) { return Safety.Resolve(byGid, parentOf, gid); }
        RengaObject DirectOf(string gid) { return Safety.Direct(byGid, gid); }

        /// <summary>Группы текущей спецификации по типу (null — без группировки).</summary>
        List<TypeGroup> curGroups;
        /// <summary>Реквизиты последней проверки для заголовка отчёта.</summary>
        ReportMeta runMeta = new ReportMeta { Product = "Renga" };
        /// <summary>
        /// (severity, text) pairs with severity "info", "warning" or "error"; UpdateFindings
        /// rebuilds the list, and each run copies it into runMeta.
        /// </summary>
        List<Tuple<string, string>> findings = new List<Tuple<string, string>>();

        /// <summary>
        /// Order matters here: controls exist only after InitializeComponent, cfg values are pushed
        /// into them while ready is false, and ready is set last.
        /// </summary>
        public MainWindow(RengaBridge renga)
        {
            this.renga = renga;
            Safety.EnsureEncodings();
            AgrWindow.Guard();

            InitializeComponent();
            // The grid shows the observable collection directly, so FillIds only needs to clear
            // and refill it.
            idsGrid.ItemsSource = idsRows;
            // копирование ячеек одним кликом поверх встроенного выделения строк
            GridCopy.Attach(itemGrid, t => Status(t),
                new Dictionary<string, string> { ["Errs"] = "ErrsFull" },
                new Dictionary<string, string> { ["GlobalId"] = "Ids" });
            // Spec grid gets the same one-click copy, without column remapping.
            GridCopy.Attach(specGrid, t => Status(t), null, null);

            // Saved size is used when positive, otherwise the XAML size, and either is capped at
            // work area minus 40; a saved width of 2000 on a 1920-wide work area becomes 1880.
            var wa = SystemParameters.WorkArea;
            Width = Math.Min(cfg.Width > 0 ? cfg.Width : Width, wa.Width - 40);
            Height = Math.Min(cfg.Height > 0 ? cfg.Height : Height, wa.Height - 40);

            // A map path that is empty or no longer exists on disk falls back to the bridge
            // default file.
            if (string.IsNullOrEmpty(cfg.TypeMap) || !File.Exists(cfg.TypeMap)) cfg.TypeMap = renga.DefaultTypeMap;
            if (string.IsNullOrEmpty(cfg.ParamMap) || !File.Exists(cfg.ParamMap)) cfg.ParamMap = renga.DefaultParamMap;
            typeMapBox.Text = cfg.TypeMap;
            paramMapBox.Text = cfg.ParamMap;

            (cfg.Scope == "selected" ? scopeSelected : scopeAll).IsChecked = true;
            (cfg.PropMode == "existing" ? rbExisting : rbNew).IsChecked = true;
            propNewBox.Text = cfg.PropNew;
            chkClear.IsChecked = cfg.ClearOld;
            chkOk.IsChecked = cfg.WriteOk;
            okBox.Text = cfg.OkText;
            chkIdsName.IsChecked = cfg.WithIdsName;
            chkOverrides.IsChecked = cfg.Overrides;
            chkAutoShow.IsChecked = cfg.AutoShow;
            (cfg.GroupMode == "element" ? grpElem : grpType).IsChecked = true;
            // An unknown saved filter key gives -1 here and falls back to index 0, the
            // failed-specs filter.
            var fi = Array.FindIndex(Flt, x => x[0] == cfg.ResFilter);
            FltButtons[fi >= 0 ? fi : 0].IsChecked = true;
            connLbl.Text = "Renga · " + renga.ProjectName;

            // LoadIdsFiles drops unreadable paths from cfg; UpdateFindings needs cfg.TypeMap and
            // cfg.ParamMap already resolved above.
            LoadIdsFiles();
            UpdateFindings();
            // Set only after all IsChecked assignments above, so their event handlers did nothing.
            ready = true;

            // Size and form fields go into cfg just before it is written, so settings not saved by
            // a handler are kept too.
            Closing += (s, e) =>
            {
                cfg.Width = ActualWidth;
                cfg.Height = ActualHeight;
                SaveForm();
                cfg.Save();
            };
        }

        /// <summary>
        /// frac is a 0–1 share turned into a clamped percentage, so 0.3 shows 30; with frac null
        /// the progress bar keeps its current mode and value.
        /// </summary>
        void Status(string text, double? frac = null)
        {
            statusLbl.Text = text;
            if (frac != null) { progress.IsIndeterminate = false; progress.Value = Math.Max(0, Math.Min(100, frac.Value * 100)); }
            // дать шанс отрисовке в ходе долгих операций
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { }));
        }

        void Msg(string text) { MessageBox.Show(this, text, "XML-RALVEVIA IDS"); }

        /// <summary>
        /// A second call while busy returns without running work; the Run and Save buttons are
        /// disabled for the duration, and the finally block always restores them and resets the
        /// progress bar.
        /// </summary>
        async Task RunBusy(string text, Func<Task> work)
        {
            if (busy) return;
            busy = true;
            btnRun.IsEnabled = btnSave.IsEnabled = false;
            progress.IsIndeterminate = true;
            Status(text);
            try
            {
                // Continuations inside work resume on the UI thread, so work may touch controls
                // after its awaits.
                await work();
            }
            catch (IdsError ie)
            {
                // IdsError text is shown as is; any other exception gets a generic prefix in the
                // message box.
                Status("Ошибка");
                Msg(ie.Message);
            }
            catch (Exception ex)
            {
                Status("Ошибка");
                Msg("Непредвиденная ошибка: " + ex.Message);
            }
            finally
            {
                busy = false;
                btnRun.IsEnabled = btnSave.IsEnabled = true;
                progress.IsIndeterminate = false;
                progress.Value = 0;
            }
        }

        /// <summary>
        /// Each tab radio button shows its own panel and collapses the others; opening the third
        /// tab reloads Renga properties, so a property created by the last write appears in the
        /// list.
        /// </summary>
        void OnTab(object sender, RoutedEventArgs e)
        {
            if (!ready) return;
            panel1.Visibility = tab1.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panel2.Visibility = tab2.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            panel3.Visibility = tab3.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (tab3.IsChecked == true) LoadProperties();
        }

        // ---------------------------------------------------------------- ids
        void LoadIdsFiles()
        {
            // Every saved path is read from disk again; files that fail are reported in the status
            // line and removed from both cfg lists, which are stored by the next cfg.Save.
            idsFiles.Clear();
            var bad = new List<string>();
            foreach (var path in cfg.IdsPaths.ToList())
            {
                string err;
                var f = Safety.LoadIds(path, out err);
                if (f != null) idsFiles[path] = f;
                else bad.Add(Path.GetFileName(path) + ": " + err);
            }
            // Filtering keeps the user's order and leaves out failed paths, so FillIds can index
            // idsFiles safely.
            cfg.IdsPaths = cfg.IdsPaths.Where(idsFiles.ContainsKey).ToList();
            cfg.IdsChecked = cfg.IdsChecked.Where(idsFiles.ContainsKey).ToList();
            FillIds();
            if (bad.Count > 0) Status("Не удалось загрузить: " + string.Join("; ", bad));
        }

        /// <summary>
        /// Builds one row per saved path, in list order; a null Classes in the needs means the file
        /// applies to any class, otherwise class names are sorted and joined.
        /// </summary>
        void FillIds()
        {
            idsRows.Clear();
            foreach (var path in cfg.IdsPaths)
            {
                var f = idsFiles[path];
                var nd = f.GetNeeds();
                var row = new IdsRow
                {
                    Path = path, Label = f.Label, Specs = f.Specs.Count,
                    Classes = nd.Classes == null ? "любые"
                        : string.Join(", ", nd.Classes.OrderBy(x => x).Select(IfcStep.IfcName)),
                };
                // Initial checkbox state comes from cfg before Changed is attached.
                row.Use = cfg.IdsChecked.Contains(path);
                // Keeps cfg.IdsChecked in step with the row checkbox; the Contains test prevents
                // duplicate entries, and the setting is saved at once.
                row.Changed = () =>
                {
                    if (row.Use && !cfg.IdsChecked.Contains(row.Path)) cfg.IdsChecked.Add(row.Path);
                    if (!row.Use) cfg.IdsChecked.Remove(row.Path);
                    cfg.Save();
                    UpdateHint();
                };
                idsRows.Add(row);
            }
            UpdateHint();
        }

        /// <summary>
        /// Hint has three states: no files, files but none checked, or the count of checked files.
        /// </summary>
        void UpdateHint()
        {
            if (cfg.IdsPaths.Count == 0) runHint.Text = "Добавьте IDS-файлы.";
            else if (cfg.IdsChecked.Count == 0) runHint.Text = "Отметьте IDS-файлы, которые применять.";
            else runHint.Text = "Отмечено IDS: " + cfg.IdsChecked.Count + ". Нажмите «Проверить».";
        }

        /// <summary>
        /// Shows title or label, path and the number of specs with unsupported parts for the
        /// selected file; does nothing with no selection or a path not loaded.
        /// </summary>
        void OnIdsSelected(object sender, SelectionChangedEventArgs e)
        {
            var row = idsGrid.SelectedItem as IdsRow;
            IdsFile f;
            if (row == null || !idsFiles.TryGetValue(row.Path, out f)) return;
            var partial = f.Specs.Count(s => s.Unsupported.Count > 0);
            idsInfo.Text = (f.Title.Length > 0 ? f.Title : f.Label) + "\n" + f.Path
                + (partial > 0 ? "\nЧастично не проверяются: " + partial + " спец. (partOf и т. п.)" : "");
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, otherwise the chosen file, and remembers its
        /// folder for the next dialog.
        /// </summary>
        string PickFile(string title, string filter)
        {
            var dlg = new OpenFileDialog { Title = title, Filter = filter };
            if (Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
            if (dlg.ShowDialog(this) != true) return null;
            cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
            return dlg.FileName;
        }

        /// <summary>
        /// Multi-select add: each file that loads is stored, added to the list if new and checked;
        /// a path already listed is loaded again in place. All failures are shown together in one
        /// message box.
        /// </summary>
        void OnAddIds(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "IDS-файлы", Filter = "IDS (*.ids;*.xml)|*.ids;*.xml|Все файлы (*.*)|*.*", Multiselect = true };
            if (Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
            if (dlg.ShowDialog(this) != true) return;
            // With several files chosen, FileName is the first one, so its folder is remembered.
            cfg.LastDir = Path.GetDirectoryName(dlg.FileName);
            var bad = new List<string>();
            foreach (var path in dlg.FileNames)
            {
                string err;
                var f = Safety.LoadIds(path, out err);
                if (f == null) { bad.Add(Path.GetFileName(path) + " — " + err); continue; }
                idsFiles[path] = f;
                if (!cfg.IdsPaths.Contains(path)) cfg.IdsPaths.Add(path);
                if (!cfg.IdsChecked.Contains(path)) cfg.IdsChecked.Add(path);
            }
            cfg.Save();
            FillIds();
            if (bad.Count > 0) Msg("Не удалось загрузить:\n" + string.Join("\n", bad));
        }

        /// <summary>
        /// Removes every selected row from the path list, the checked list and the loaded files,
        /// then saves and rebuilds the grid.
        /// </summary>
        void OnRemoveIds(object sender, RoutedEventArgs e)
        {
            var sel = idsGrid.SelectedItems.OfType<IdsRow>().ToList();
            if (sel.Count == 0) { Msg("Выберите IDS-файл в списке."); return; }
            foreach (var row in sel)
            {
                cfg.IdsPaths.Remove(row.Path);
                cfg.IdsChecked.Remove(row.Path);
                idsFiles.Remove(row.Path);
            }
            cfg.Save();
            FillIds();
            idsInfo.Text = "";
        }

        /// <summary>
        /// Rereads all IDS files from disk; the count shown is only those that loaded.
        /// </summary>
        void OnReloadIds(object sender, RoutedEventArgs e)
        {
            LoadIdsFiles();
            Status("IDS-файлы перечитаны: " + idsFiles.Count);
        }

        /// <summary>
        /// After picking a map, findings are recomputed, because they compare it with the Renga
        /// export settings.
        /// </summary>
        void OnPickTypeMap(object sender, RoutedEventArgs e)
        {
            var p = PickFile("Сопоставление типов объектов (export_type.json)", "JSON (*.json)|*.json");
            if (p != null) { cfg.TypeMap = p; typeMapBox.Text = p; cfg.Save(); UpdateFindings(); }
        }
        void OnPickParamMap(object sender, RoutedEventArgs e)
        {
            var p = PickFile("Сопоставление параметров и свойств (export_attr_qto_pset.json)", "JSON (*.json)|*.json");
            if (p != null) { cfg.ParamMap = p; paramMapBox.Text = p; cfg.Save(); UpdateFindings(); }
        }
        /// <summary>
        /// Reads the paths Renga's IFC export settings point to and uses each one only if the file
        /// exists, otherwise the bridge default.
        /// </summary>
        void OnDefaultMaps(object sender, RoutedEventArgs e)
        {
            var o = RengaMapCheck.ExportSettings(renga.InstallFolder);
            string v;
            cfg.TypeMap = o.TryGetValue("IfcEntityTypeMappingFilePath", out v) && File.Exists(v) ? v : renga.DefaultTypeMap;
            cfg.ParamMap = o.TryGetValue("IfcMappingFilePath", out v) && File.Exists(v) ? v : renga.DefaultParamMap;
            typeMapBox.Text = cfg.TypeMap;
            paramMapBox.Text = cfg.ParamMap;
            cfg.Save();
            UpdateFindings();
            // The status line reads o["_ini"] whenever the settings dictionary is not empty, so it
            // expects ExportSettings to include that key whenever it returns entries.
            Status(o.Count > 0
                ? "Файлы из настроек экспорта IFC Renga (" + o["_ini"] + ")"
                : "Настройки экспорта Renga не найдены — взяты стандартные файлы");
        }

        // ---------------------------------------------------------------- run
        async void OnRun(object sender, RoutedEventArgs e)
        {
            // Checked files are taken in the order of the path list; the run stops before any
            // export if none are checked or a mapping file is missing.
            var files = cfg.IdsPaths.Where(p => cfg.IdsChecked.Contains(p)).Select(p => idsFiles[p]).ToList();
            if (files.Count == 0) { Msg("Отметьте хотя бы один IDS-файл."); return; }
            foreach (var p in new[] { cfg.TypeMap, cfg.ParamMap })
                if (!File.Exists(p)) { Msg("Не найден файл сопоставления:\n" + p); return; }
            // Scope and override choice are saved and copied into locals, so changing the controls
            // during the run does not affect this run.
            cfg.Scope = scopeSelected.IsChecked == true ? "selected" : "all";
            cfg.Overrides = chkOverrides.IsChecked == true;
            cfg.Save();
            bool selected = cfg.Scope == "selected";
            bool overrides = cfg.Overrides;

            await RunBusy("Выгрузка IFC из Renga…", async () =>
            {
                var started = DateTime.Now;
                // ExportIfc returns the path of an IFC file that this method deletes afterwards,
                // both when the object lookup fails and after parsing.
                var ifc = renga.ExportIfc(cfg.TypeMap, cfg.ParamMap, selected);
                List<El> lastEls = null;
                Status("Сопоставление объектов…", 0.3);
                // If the GlobalId lookup throws, the exported file is deleted and the exception is
                // rethrown for RunBusy to report.
                try { byGid = renga.ObjectsByGlobalId(); }
                catch { try { File.Delete(ifc); } catch (Exception) { } throw; }
                var project = renga.ProjectName;
                Status("Разбор IFC и проверка по IDS…", 0.4);

                // Parsing and checking run on a worker thread, so Status is not called inside;
                // lastEls keeps the parsed list for the override check after the await.
                var rr = await Task.Run(() =>
                {
                    List<El> els;
                    try { els = IfcStep.Read(ifc); }
                    finally { try { File.Delete(ifc); } catch (Exception) { } }
                    lastEls = els;
                    // Built on the worker thread while the UI thread awaits; ObjectOf uses it from
                    // then on.
                    parentOf = Safety.ToDictSkipDup(els.Where(x => x.Parent != null), x => x.Uid, x => x.Parent);
                    foreach (var el in els)
                    {
                        RengaObject o;
                        // Items matched to a Renga object take its non-empty name and its type
                        // Guid as CatId; unmatched items keep the values from the IFC.
                        if (byGid.TryGetValue(el.Uid, out o))
                        {
                            if (!string.IsNullOrEmpty(o.Name)) el.Name = o.Name;
                            el.CatId = o.Type.ToString();
                        }
                    }
                    // The model is named after the project, or "Renga" when the project has no
                    // name; the same fallback is used in the report meta below.
                    var model = new Model(string.IsNullOrEmpty(project) ? "Renga" : project, els, null);
                    // Every checked IDS file is paired with the same single-model list and all are
                    // run in one call.
                    var results = Ids.Run(files.Select(f => Tuple.Create(f, new List<Model> { model })).ToList(), null, null);
                    // тип объекта из TypeName IFC
                    var tn = Safety.ToDictSkipDup(els.Where(x => x.Attrs.ContainsKey("TypeName")), x => x.Uid, x => x.Attrs["TypeName"]);
                    foreach (var r in results.Results)
                        foreach (var it in r.Items)
                        {
                            string t;
                            if (tn.TryGetValue(it.Id, out t)) it.Type = t;
                        }
                    return results;
                });
                res = rr;
                // Built on the UI thread after the await; findings are copied with ToList, so a
                // later UpdateFindings does not change this run's report.
                runMeta = new ReportMeta
                {
                    Title = "Проверка модели «" + (string.IsNullOrEmpty(project) ? "Renga" : project) + "» по IDS",
                    Product = "Renga",
                    Date = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                    Models = new List<string> { string.IsNullOrEmpty(project) ? "Renga" : project },
                    Ids = files.Select(f => f.Label).ToList(),
                    Mapping = cfg.TypeMap + "; " + cfg.ParamMap,
                    Scope = selected ? "выделенные в Renga объекты" : "все объекты проекта",
                    Findings = findings.ToList(),
                };
                // When overrides are on, the mapping check becomes one more Result merged into
                // res; its type lookup returns the Renga type Guid in braces ("B" format) or null
                // for unknown uids.
                if (overrides && lastEls != null)
                {
                    var maps = RengaMapCheck.Check(cfg.TypeMap, cfg.ParamMap);
                    MergeResult(res, RengaMapCheck.OverridesResult(maps, lastEls,
                        uid => { var o = DirectOf(uid); return o != null ? o.Type.ToString("B") : null; },
                        string.IsNullOrEmpty(project) ? "Renga" : project));
                }
                // ShowResults fills the spec grid with the saved filter before the results tab is
                // switched on.
                ShowResults();
                Status(string.Format("Готово за {0:0.0} с: проверено объектов {1}, с ошибками {2}",
                    (DateTime.Now - started).TotalSeconds, res.Checked, res.FailedCount));
                tab2.IsChecked = true;
            });
        }

        // ---------------------------------------------------------------- results
        RadioButton[] FltButtons { get { return new[] { fltFail, fltOk, fltNa, fltAll }; } }

        /// <summary>
        /// Filter buttons and the text box only redraw the list once a result exists and
        /// construction has finished.
        /// </summary>
        void OnFilter(object sender, RoutedEventArgs e)
        {
            if (ready && res != null) ShowResults();
        }

        /// <summary>
        /// Returns the key of the first checked filter button, or "fail" when none is checked.
        /// </summary>
        string CurFlt()
        {
            var bs = FltButtons;
            for (int k = 0; k < bs.Length; k++) if (bs[k].IsChecked == true) return Flt[k][0];
            return "fail";
        }

        /// <summary>
        /// Recomputes button counters, filters specs by status and by text, and clears the item
        /// side. The chosen filter goes into cfg.ResFilter and is saved with the config later.
        /// </summary>
        void ShowResults()
        {
            if (res == null) return;
            var flt = CurFlt();
            cfg.ResFilter = flt;
            // Text filter is trimmed and lowercased and matched as a substring of the spec name or
            // the IDS label.
            var q = (resFilter.Text ?? "").Trim().ToLowerInvariant();
            // счётчики на кнопках
            var cnt = new Dictionary<string, int>
            {
                ["fail"] = 0, ["ok"] = 0, ["na"] = 0, ["all"] = res.Results.Count,
            };
            // The "all" counter is preset to the number of results; every other counter is counted
            // here, and an "unchecked" status is counted as "na".
            foreach (var r in res.Results)
            {
                var s = Report.StatusOf(r);
                // Only the four preset keys exist, so StatusOf is expected to return fail, ok, na
                // or unchecked.
                cnt[s == "unchecked" ? "na" : s]++;
            }
            var bs = FltButtons;
            for (int k = 0; k < bs.Length; k++) bs[k].Content = Flt[k][1] + "  " + cnt[Flt[k][0]];
            var rows = new List<SpecRow>();
            for (int k = 0; k < res.Results.Count; k++)
            {
                var r = res.Results[k];
                var s = Report.StatusOf(r);
                // Status rule: "all" passes everything, "na" passes both na and unchecked, any
                // other filter passes only its own status.
                if (flt != "all" && s != flt && !(flt == "na" && s == "unchecked")) continue;
                if (q.Length > 0 && !r.Name.ToLowerInvariant().Contains(q) && !r.Ids.ToLowerInvariant().Contains(q)) continue;
                // Index keeps the position in res.Results, so OnSpecSelected finds the right
                // result however the list was filtered.
                rows.Add(new SpecRow
                {
                    Index = k, Ids = r.Ids, Name = Ids.SpecTitle(r.Name), Total = r.Total, Failed = r.Failed,
                    St = s == "fail" ? "✗" : s == "ok" ? "✓" : "–",
                    StBrush = s == "fail" ? Red : s == "ok" ? Green : Gray,
                });
            }
            specGrid.ItemsSource = rows;
            itemGrid.ItemsSource = null;
            curItems = new List<Item>();
            hintBox.Visibility = Visibility.Collapsed;
            // Object counts come from res; the failed-spec count is the filtered counter and the
            // total is res.Applicable.
            resSummary.Text = string.Format("ОБЪЕКТОВ С ОШИБКАМИ: {0} из {1}  ·  СПЕЦИФИКАЦИЙ С ОШИБКАМИ: {2} из {3}",
                res.FailedCount, res.Checked, cnt["fail"], res.Applicable);
        }

        /// <summary>
        /// The mode is stored in cfg; if a spec is selected, its item list is rebuilt with null
        /// arguments, which OnSpecSelected does not read.
        /// </summary>
        void OnGroup(object sender, RoutedEventArgs e)
        {
            if (!ready) return;
            cfg.GroupMode = grpElem.IsChecked == true ? "element" : "type";
            if (res != null && specGrid.SelectedItem != null) OnSpecSelected(null, null);
        }

        void OnAutoShow(object sender, RoutedEventArgs e)
        {
            if (ready) cfg.AutoShow = chkAutoShow.IsChecked == true;
        }

        /// <summary>Выбрана спецификация: причины и строки по типам объектов.</summary>
        void OnSpecSelected(object sender, SelectionChangedEventArgs e)
        {
            // sel.Index points into res.Results, which is never null here because specGrid is
            // filled only from an existing result.
            var sel = specGrid.SelectedItem as SpecRow;
            if (sel == null) return;
            var r = res.Results[sel.Index];
            curItems = r.Items;
            string note;
            // One row per type group, whose Index is the group position; Errs shows the first
            // message and the number of others, so three messages give "first (+2)".
            if (grpType.IsChecked == true)
            {
                curGroups = Report.GroupByType(curItems);
                itemGrid.ItemsSource = curGroups.Select((g, k) => new ItemRow
                {
                    Index = k,
                    Name = g.Type.Length > 0 ? g.Type : "—",
                    Count = g.Ids.Count.ToString(),
                    Level = g.Category,
                    Errs = g.Errs[0] + (g.Errs.Count > 1 ? " (+" + (g.Errs.Count - 1) + ")" : ""),
                    ErrsFull = string.Join(" • ", g.Errs),
                    Ids = string.Join(", ", g.Ids),
                }).ToList();
                note = "";
            }
            else
            {
                curGroups = null;
                // Only the first 20,000 items get rows; Take keeps order, so Index equals the
                // position in curItems, which RowItems relies on.
                itemGrid.ItemsSource = curItems.Take(20000).Select((it, k) => new ItemRow
                {
                    Index = k,
                    Name = it.Name,
                    Count = "",
                    Level = it.Level,
                    Errs = it.Errs[0] + (it.Errs.Count > 1 ? " (+" + (it.Errs.Count - 1) + ")" : ""),
                    ErrsFull = string.Join(" • ", it.Errs),
                    Ids = it.Id,
                }).ToList();
                // The note states that select-all and reports still use all items, not only the
                // rows shown.
                note = curItems.Count > 20000 ? "В таблице первые 20 000 из " + curItems.Count + " (в отчёт и в Renga попадут все)." : "";
            }
            // Hint lines: description, instructions, applicability and whether the spec is
            // mandatory, notes, the most common error, advice for missing properties, and the row
            // limit note.
            var hint = new List<string>();
            if (r.Description.Length > 0) hint.Add(OneLine(r.Description));
            if (r.Instructions.Length > 0) hint.Add("Указания: " + OneLine(r.Instructions));
            hint.Add("Применяется к: " + r.Applicability + (r.Mandatory ? "  ·  обязательна" : ""));
            hint.AddRange(r.Notes.Select(n => "⚠ " + n));
            if (r.ErrorGroups.Count > 0) hint.Add("Чаще всего: " + r.ErrorGroups[0].Msg + " — " + r.ErrorGroups[0].Count + " об.");
            // Advice is added when any error group message starts with one of the two checker
            // texts for a missing property or a missing set, compared ordinally.
            if (r.ErrorGroups.Any(g => g.Msg.StartsWith("Нет свойства", StringComparison.Ordinal) || g.Msg.StartsWith("Нет набора", StringComparison.Ordinal)))
                hint.Add("Если свойства нет у многих объектов — добавьте его в файл сопоставления параметров (psets нужного класса IFC) или заполните свойство Renga, из которого оно берётся. Что описано в сопоставлении — в «Проверке сопоставления».");
            if (note.Length > 0) hint.Add(note);
            hintText.Text = string.Join("\n", hint);
            hintBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Splits on spaces, tabs and line breaks and drops empty pieces, so "a\n  b" becomes "a
        /// b".
        /// </summary>
        static string OneLine(string s)
        {
            return string.Join(" ", s.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Maps a grid row back to items: a whole group in type mode, one item in element mode; an
        /// index out of range gives an empty list.
        /// </summary>
        List<Item> RowItems(ItemRow row)
        {
            if (curGroups != null)
                return row.Index >= 0 && row.Index < curGroups.Count ? curGroups[row.Index].Items : new List<Item>();
            return row.Index >= 0 && row.Index < curItems.Count ? new List<Item> { curItems[row.Index] } : new List<Item>();
        }

        /// <summary>
        /// Acts only on a single selected row; details replace the spec hint, and with auto-show on
        /// the objects are selected in Renga without a message box on ordinary errors.
        /// </summary>
        void OnItemSelected(object sender, SelectionChangedEventArgs e)
        {
            if (itemGrid.SelectedItems.Count != 1) return;
            var row = itemGrid.SelectedItem as ItemRow;
            if (row == null) return;
            var its = RowItems(row);
            if (its.Count == 0) return;
            if (curGroups != null)
            {
                var g = curGroups[row.Index];
                // Group GlobalIds are listed up to 200; with 250 ids, 200 are shown followed by a
                // note of 50 more.
                hintText.Text = (g.Type.Length > 0 ? g.Type : "—") + " · " + g.Category + " · объектов: " + g.Ids.Count
                    + "\n" + string.Join("\n", g.Errs.Select(x => "• " + x))
                    + "\nGlobalId (" + g.Ids.Count + "): " + string.Join(", ", g.Ids.Take(200)) + (g.Ids.Count > 200 ? " ... ещё " + (g.Ids.Count - 200) : "");
            }
            else
            {
                var it = its[0];
                hintText.Text = it.Name + "  (" + it.Ifc + (it.Level.Length > 0 ? ", " + it.Level : "") + ")\n"
                    + string.Join("\n", it.Errs.Select(x => "• " + x))
                    + "\nGlobalId: " + it.Id;
            }
            hintBox.Visibility = Visibility.Visible;
            if (chkAutoShow.IsChecked == true) SelectItems(its, true);
        }

        /// <summary>
        /// With no rows selected, asks before selecting every item of the spec; otherwise selects
        /// the union of the selected rows' items.
        /// </summary>
        void OnSelectInRenga(object sender, RoutedEventArgs e)
        {
            var rows = itemGrid.SelectedItems.OfType<ItemRow>().ToList();
            List<Item> its;
            if (rows.Count == 0)
            {
                if (curItems.Count == 0) return;
                if (MessageBox.Show(this, "Строки не выбраны. Выделить все объекты этой спецификации (" + curItems.Count + ")?",
                    "XML-RALVEVIA IDS", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                its = curItems;
            }
            else its = rows.SelectMany(RowItems).ToList();
            SelectItems(its, false);
        }

        /// <summary>
        /// Items are turned into Renga object ids through ObjectOf; unresolved ones become 0 and
        /// are dropped, and duplicates are removed before the call.
        /// </summary>
        void SelectItems(List<Item> items, bool quiet)
        {
            var ids = items.Select(i => { var o = ObjectOf(i.Id); return o != null ? o.Id : 0; })
                .Where(x => x != 0).Distinct().ToList();
            try
            {
                renga.Select(ids);
                // The extra status note appears when any item has no Renga object to select.
                Status("Выделено в Renga: " + ids.Count + (items.Any(i => ObjectOf(i.Id) == null) ? " (проект, здание и участок выделить нельзя)" : ""));
            }
            catch (Exception ex)
            {
                Status("Не удалось выделить: " + ex.Message);
                // In quiet mode only an IdsError opens a message box; other errors go to the
                // status line only.
                if (!quiet || ex is IdsError) Msg("Не удалось выделить: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- report
        string ReportPath(string ext, string title)
        {
            // Invalid file-name characters in the project name become '_', and the proposed name
            // is IDS_, that name, and the current date and time.
            if (res == null) { Msg("Сначала выполните проверку."); return null; }
            var safe = new string((renga.ProjectName ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var dlg = new SaveFileDialog { Title = title, Filter = ext.ToUpperInvariant() + " (*." + ext + ")|*." + ext, FileName = "IDS_" + safe + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + "." + ext };
            if (Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        void OnReportHtml(object sender, RoutedEventArgs e)
        {
            var path = ReportPath("html", "Сохранить отчёт HTML");
            if (path == null) return;
            // HTML is written as UTF-8 without a byte order mark and then opened with the shell's
            // default program; a failure to open is ignored.
            try { File.WriteAllText(path, Report.BuildHtml(res, runMeta), new UTF8Encoding(false)); }
            catch (Exception ex) { Status("Отчёт не сохранён"); Msg("Не удалось сохранить отчёт HTML:\n" + path + "\n\n" + ex.Message); return; }
            Status("Отчёт сохранён: " + path);
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception) { }
        }
        void OnReportXlsx(object sender, RoutedEventArgs e)
        {
            var path = ReportPath("xlsx", "Сохранить отчёт XLSX");
            if (path == null) return;
            // An IOException gets its own message suggesting the file is open elsewhere; other
            // errors also set the status line.
            try { File.WriteAllBytes(path, Report.BuildXlsx(res, runMeta)); }
            catch (IOException ioe) { Msg("Не удалось сохранить (файл открыт в Excel?): " + ioe.Message); return; }
            catch (Exception ex) { Status("Отчёт не сохранён"); Msg("Не удалось сохранить отчёт XLSX:\n" + path + "\n\n" + ex.Message); return; }
            Status("Отчёт сохранён: " + path);
        }

        // ---------------------------------------------------------------- findings
        void UpdateFindings()
        {
            // Rebuilds findings from two sources: Renga's export settings compared with the chosen
            // maps, and the error count of the mapping check.
            findings.Clear();
            var exp = RengaMapCheck.ExportSettings(renga.InstallFolder);
            if (exp.Count == 0)
                findings.Add(Tuple.Create("info", "Настройки экспорта IFC Renga (Settings.ini) не найдены — файлы сопоставления выберите сами."));
            else
            {
                // For each setting present: an error if its file is missing, a warning if its full
                // path differs, ignoring case, from the map used for checking.
                foreach (var kv in new[] {
                    Tuple.Create("IfcEntityTypeMappingFilePath", cfg.TypeMap, "сопоставления типов"),
                    Tuple.Create("IfcMappingFilePath", cfg.ParamMap, "сопоставления параметров") })
                {
                    string p;
                    if (!exp.TryGetValue(kv.Item1, out p)) continue;
                    if (!File.Exists(p)) findings.Add(Tuple.Create("error", "Файл " + kv.Item3 + " из настроек экспорта Renga не найден: " + p + "."));
                    else if (!string.Equals(Path.GetFullPath(p), Path.GetFullPath(kv.Item2 ?? ""), StringComparison.OrdinalIgnoreCase))
                        findings.Add(Tuple.Create("warning", "В настройках экспорта IFC Renga выбран другой файл " + kv.Item3 + ": " + p + ", а проверка идёт по " + kv.Item2 + ". Заказчик получит IFC по файлу из настроек Renga."));
                }
            }
            // A mapping check that throws adds no finding.
            try
            {
                var m = RengaMapCheck.Check(cfg.TypeMap, cfg.ParamMap);
                int errs = m.Count("error");
                if (errs > 0) findings.Add(Tuple.Create("warning", "В файлах сопоставления ошибок: " + errs + " — часть данных не выгрузится. Подробно — в «Проверке сопоставления»."));
            }
            catch (Exception) { }
            // Findings are redrawn from scratch; warnings get a yellow brush, info uses gray.
            findingsPanel.Children.Clear();
            foreach (var f in findings)
                findingsPanel.Children.Add(new TextBlock
                {
                    Text = "●  " + f.Item2, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2), FontSize = 12.5,
                    Foreground = f.Item1 == "error" ? Red : f.Item1 == "warning" ? new SolidColorBrush(Color.FromRgb(243, 197, 83)) : Gray,
                });
        }

        /// <summary>
        /// Appends extra to rr and records each item under the key "model|id" in CheckedKeys, used
        /// as a set, and in Elements. Totals are then recomputed: a result counts as applicable
        /// when it has items or is mandatory.
        /// </summary>
        static void MergeResult(RunResult rr, Result extra)
        {
            rr.Results.Add(extra);
            foreach (var it in extra.Items)
            {
                var key = it.Model + "|" + it.Id;
                if (!rr.CheckedKeys.ContainsKey(key)) rr.CheckedKeys[key] = "";
                ElementRecord rec;
                if (!rr.Elements.TryGetValue(key, out rec))
                    rr.Elements[key] = rec = new ElementRecord { Model = it.Model, Id = it.Id, Category = it.Category, Name = it.Name, Ifc = it.Ifc };
                rec.Entries.Add(Tuple.Create(extra.Ids, extra.Name, it.Errs));
            }
            var appl = rr.Results.Where(r => r.Total > 0 || r.Mandatory).ToList();
            rr.Specs = rr.Results.Count;
            rr.Applicable = appl.Count;
            rr.SpecsFailed = appl.Count(r => !r.Ok);
            rr.Checked = rr.CheckedKeys.Count;
            rr.FailedCount = rr.Elements.Count;
        }

        /// <summary>
        /// Writes one semicolon-separated line per item of every result, with a header line; each
        /// field is quoted and inner quotes are doubled, so a"b becomes "a""b".
        /// </summary>
        void OnCsv(object sender, RoutedEventArgs e)
        {
            if (res == null) { Msg("Сначала выполните проверку."); return; }
            var dlg = new SaveFileDialog { Title = "Сохранить отчёт", Filter = "CSV (*.csv)|*.csv", FileName = "IDS_ошибки.csv" };
            if (dlg.ShowDialog(this) != true) return;
            var sb = new StringBuilder();
            Func<string, string> q = v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
            sb.Append(string.Join(";", new[] { "IDS", "Спецификация", "Объект", "Класс IFC", "Этаж", "Id Renga", "GlobalId", "Ошибки" }.Select(q))).Append("\r\n");
            int n = 0;
            foreach (var r in res.Results)
                foreach (var it in r.Items)
                {
                    var o = ObjectOf(it.Id);
                    // Renga Id column stays empty for items ObjectOf cannot resolve.
                    var rid = o != null ? o.Id.ToString() : "";
                    sb.Append(string.Join(";", new[] { r.Ids, Ids.SpecTitle(r.Name), it.Name, it.Ifc, it.Level, rid, it.Id, string.Join(" • ", it.Errs) }.Select(q))).Append("\r\n");
                    n++;
                }
            // UTF-8 with a byte order mark and CRLF line ends.
            try { File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true)); }
            catch (Exception ex) { Status("CSV не сохранён"); Msg("Не удалось сохранить CSV:\n" + dlg.FileName + "\n\n" + ex.Message); return; }
            Status("Сохранено строк: " + n + " — " + dlg.FileName);
        }

        // ---------------------------------------------------------------- save
        void OnGoSave(object sender, RoutedEventArgs e) { tab3.IsChecked = true; }

        /// <summary>
        /// Result is at most n characters including the ellipsis, so Trunc("abcdef", 4) gives
        /// "abc…".
        /// </summary>
        static string Trunc(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        void OnReloadProps(object sender, RoutedEventArgs e) { LoadProperties(); }

        /// <summary>
        /// Fills the combo from Renga's string properties and reselects the saved property by name;
        /// any error is swallowed and the previous list is kept.
        /// </summary>
        void LoadProperties()
        {
            try
            {
                props = renga.StringProperties();
                propCombo.ItemsSource = props.Select(p => p.Item2).ToList();
                var i = props.FindIndex(p => p.Item2 == cfg.PropExisting);
                if (i >= 0) propCombo.SelectedIndex = i;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies form fields into cfg without saving; PropExisting changes only when the combo
        /// index is valid for props.
        /// </summary>
        void SaveForm()
        {
            cfg.PropMode = rbExisting.IsChecked == true ? "existing" : "new";
            cfg.PropNew = (propNewBox.Text ?? "").Trim();
            if (propCombo.SelectedIndex >= 0 && propCombo.SelectedIndex < props.Count)
                cfg.PropExisting = props[propCombo.SelectedIndex].Item2;
            cfg.ClearOld = chkClear.IsChecked == true;
            cfg.WriteOk = chkOk.IsChecked == true;
            cfg.OkText = (okBox.Text ?? "").Trim();
            cfg.WithIdsName = chkIdsName.IsChecked == true;
        }

        /// <summary>
        /// Treats a name starting with "IDS" (ignoring case) or equal to the configured
        /// new-property name as a result property; it only decides which warnings the preview
        /// shows.
        /// </summary>
        bool IsIdsProperty(string name)
        {
            return !string.IsNullOrEmpty(name) && (name.StartsWith("IDS", StringComparison.OrdinalIgnoreCase) || string.Equals(name, cfg.PropNew, StringComparison.Ordinal));
        }

        async void OnSave(object sender, RoutedEventArgs e)
        {
            // SaveForm runs first, so cfg.PropMode and cfg.PropNew reflect the form.
            if (res == null) { Msg("Сначала выполните проверку."); return; }
            SaveForm();
            Guid? existing = null;
            string name;
            if (cfg.PropMode == "existing")
            {
                if (propCombo.SelectedIndex < 0) { Msg("Выберите существующее свойство или переключитесь на новое."); return; }
                // Existing mode takes the Guid and name at the combo index from props.
                existing = props[propCombo.SelectedIndex].Item1;
                name = props[propCombo.SelectedIndex].Item2;
            }
            else
            {
                name = cfg.PropNew;
                if (name.Length == 0) { Msg("Укажите имя нового свойства."); return; }
            }
            cfg.Save();
            // With the OK text option off, checked objects without errors get an empty value.
            string okText = cfg.WriteOk ? cfg.OkText : "";
            var values = new Dictionary<int, string>();
            int spatial = 0;
            // Builds text per Renga object id from the failing records; records without a Renga
            // object are counted in spatial and skipped.
            foreach (var kv in res.Elements)
            {
                var o = ObjectOf(kv.Value.Id);
                if (o == null) { spatial++; continue; }
                var txt = Ids.ElementText(kv.Value.Entries, cfg.WithIdsName, 4000);
                string cur;
                // When two records resolve to the same object with different non-empty texts, they
                // are joined with " | " and cut to 4000 characters.
                values[o.Id] = values.TryGetValue(o.Id, out cur) && cur.Length > 0 && cur != txt ? Trunc(cur + " | " + txt, 4000) : txt;
            }
            // проверенным объектам без ошибок ставится текст «без ошибок» (или пустое значение)
            if (okText.Length > 0 || cfg.ClearOld)
                foreach (var key in res.CheckedKeys.Keys)
                {
                    // CheckedKeys are "model|gid", so the GlobalId is taken after the last '|'.
                    var gid = key.Substring(key.LastIndexOf('|') + 1);
                    var o = ObjectOf(gid);
                    // Only objects without error text get okText, which may be empty and then
                    // clears the value.
                    if (o != null && !values.ContainsKey(o.Id)) values[o.Id] = okText;
                }

            // предпросмотр перед записью
            RengaBridge.WritePreview pv;
            // Preview reports whether the property exists, how many values get overwritten and how
            // many other objects get cleared; if it throws, nothing is written.
            try { pv = renga.PreviewWrite(existing, name, values, cfg.ClearOld); }
            catch (Exception ex) { Status("Запись отменена"); Msg(ex.Message); return; }
            var q = new StringBuilder();
            q.Append("Проект: «").Append(renga.BoundProjectName).Append("»\n");
            q.Append("Записать результат в свойство «").Append(name).Append("» (").Append(values.Count).Append(" объектов)?\n");
            if (!pv.PropertyExists) q.Append("Свойство будет создано.\n");
            if (pv.Overwrites > 0) q.Append("\nУ ").Append(pv.Overwrites).Append(" из этих объектов в свойстве уже есть другое значение — оно будет заменено.\n");
            if (cfg.ClearOld) q.Append("\nОчистка старых значений включена: у ").Append(pv.OthersToClear).Append(" других объектов проекта (вне этой проверки) значение свойства будет стёрто.\n");
            // Extra warning for an existing property that IsIdsProperty does not recognise, worded
            // for clearing or overwriting.
            if (existing != null && !IsIdsProperty(name))
                q.Append("\n⚠ «").Append(name).Append("» — существующее свойство, не созданное этим плагином для ошибок IDS. ").Append(cfg.ClearOld ? "Все его значения у объектов вне проверки будут очищены, в том числе введённые вручную. " : "Значения у проверенных объектов будут перезаписаны. ").Append("Убедитесь, что это нужное свойство.\n");
            q.Append("\nОперацию можно отменить в Renga (Ctrl+Z).");
            // Warning icon for that case or when other objects will be cleared, question icon
            // otherwise; anything but Yes cancels.
            if (MessageBox.Show(this, q.ToString(), "XML-RALVEVIA IDS", MessageBoxButton.YesNo,
                (existing != null && !IsIdsProperty(name)) || pv.OthersToClear > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question)
                != MessageBoxResult.Yes) return;

            // The write runs synchronously inside RunBusy and returns a completed task, so the
            // buttons stay disabled until it ends.
            await RunBusy("Запись в Renga…", () =>
            {
                // Returns created, assigned, written, ok, cleared and failed counts plus the first
                // error, which are summarised into the log text.
                var st = renga.WriteProperty(existing, name, values, okText, cfg.ClearOld);
                var lines = new List<string>();
                if (st.Created) lines.Add("Создано свойство «" + name + "».");
                if (st.Assigned > 0) lines.Add("Свойство назначено типам объектов: " + st.Assigned + ".");
                lines.Add("Записаны ошибки: " + st.Written + (st.Ok > 0 ? ", «" + okText + "»: " + st.Ok : "")
                    + (st.Cleared > 0 ? ", очищено старых значений: " + st.Cleared : "") + ".");
                if (st.Failed > 0) lines.Add("⚠ Не записано у " + st.Failed + " объектов: " + st.FirstError);
                if (spatial > 0) lines.Add("Ошибки проекта, здания, участка и этажей (" + spatial + ") в свойство не пишутся — они есть в окне и в CSV.");
                logText.Text = string.Join("\n", lines);
                Status("Записано в Renga");
                // Properties are reloaded so a newly created property can be picked in the combo.
                LoadProperties();
                return Task.CompletedTask;
            });
        }
    }
}
