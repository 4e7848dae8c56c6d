/*
 * Base WPF window for the plugin's dialogs, holding the shared helpers they use. Init must run
 * first: it installs the dispatcher exception guard, merges the theme, loads both configs, fits
 * the window to the screen and stores the Renga bridge that RApp, Project and selection calls
 * depend on. Data tables are attached to grids through Bind, which records each table by grid name
 * so the column-generation handler can apply captions, editability and widths. The same tables
 * feed clipboard copy and xlsx export. The rest handles mapping files for the combo box (candidate
 * list, browse, remember, load), selection in Renga and user messages, which switch to a log in
 * test mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Renga;

namespace IxtaTix
{
    /// <summary>Базовое окно/общие помощники: уведомления, таблицы, выделение.</summary>
    public class AgrWindow : Window
    {
        /// <summary>
        /// Bridge to the running Renga application, assigned in Init; RApp and Project read through
        /// it, so using them before Init fails.
        /// </summary>
        protected RengaBridge rb;
        protected Config cfg;
        protected AgrConfig acfg;

        protected IApplication RApp { get { return rb.App; } }
        protected IProject Project { get { return rb.App.Project; } }

        /// <summary>
        /// Culture-neutral formatting for header text, cell text and width conversion, so output
        /// does not depend on the user's locale.
        /// </summary>
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        
        // ------------------------------- защита от сбоев -------------------------------
        /// <summary>
        /// Необработанное исключение в нашем окне роняло процесс Renga, а не окно.
        /// Перехватываем всё, что относится к нашим окнам, показываем сообщение и не
        /// даём ему дойти до основного цикла приложения.
        /// </summary>
        internal static void Guard()
        {
            // The static flag keeps repeated Init calls from attaching the handler more than once
            // to the dispatcher.
            if (guard) return;
            guard = true;
            // Subscribes on the dispatcher of the calling thread, so it covers windows running on
            // that thread.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException +=
                delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                // ВАЖНО: перехватываем ТОЛЬКО исключения нашей надстройки. Остальные (Renga, .NET)
                // не трогаем — иначе проглатываются чужие сообщения.
                string st = e.Exception == null ? "" : e.Exception.ToString();
                // The full exception text includes the stack trace, so only failures whose trace
                // passes through the plugin's namespace are claimed; all others keep their normal
                // handling.
                if (st.IndexOf("IxtaTix", StringComparison.Ordinal) < 0) return;  // чужое — не наше дело
                // Marking the exception handled stops it from reaching the application loop and
                // ending the process.
                e.Handled = true;
                // If showing the message itself throws, that is ignored so the handler never
                // raises a second exception.
                try
                {
                    MessageBox.Show("Ошибка в окне PELRANO (Renga продолжает работу):\n\n" + e.Exception.Message, "PELRANO");
                }
                catch { }
            };
        }
        static bool guard;

        #region ----------------------------------- окно -----------------------------------

        /// <summary>Автоматический ответ на MessageBox (режим тестов), иначе null — диалог.</summary>
        public static Func<string, bool> AutoAnswer;
        /// <summary>Журнал сообщений в автоматическом режиме: сюда уходит текст вместо диалогов.</summary>
        public static List<string> AutoLog = new List<string>();

        /// <summary>
        /// Call once from each derived window's constructor, after its XAML is loaded, because it
        /// looks up named elements and changes sizes that XAML sets.
        /// </summary>
        protected void Init(RengaBridge bridge)
        {
            Guard();
            // The theme is merged here so FindResource calls such as the one in EditHeader can
            // find its styles and brushes.
            Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/IxtaTix.Renga;component/AgrTheme.xaml", UriKind.Relative)));
            rb = bridge;
            cfg = Config.Load();
            acfg = AgrConfig.Load();
            // диалог не должен вылезать за габариты рабочей области меньшего монитора
            try
            {
                // Example: with a 1366×728 work area and a 1400×800 window, the size becomes
                // 1326×688; MinWidth is then lowered so it never exceeds the reduced Width.
                System.Windows.Rect wa = SystemParameters.WorkArea;
                Width = Math.Min(Width, wa.Width - 40);
                Height = Math.Min(Height, wa.Height - 40);
                MinWidth = Math.Min(MinWidth, Width);
            }
            catch { }
            // Sets the WPF language for the window so bindings and converters format numbers and
            // dates the Russian way.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU");
            System.Windows.Controls.Image logo = FindName("logoImg") as System.Windows.Controls.Image;
            if (logo != null)
                try
                {
                    // The logo is optional: a window without logoImg, or a failed image load, is
                    // left without it.
                    logo.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/IxtaTix.Renga;component/logo.png"));
                }
                catch { }
        }

        /// <summary>
        /// Прокачать очередь сообщений ВНУТРИ МОДАЛЬНОГО ОКНА: иначе окно перестаёт
        /// перерисовываться во время долгой работы.
        /// </summary>
        protected static void DoEvents()
        {
            // Pushes a nested frame that ends only when a Background-priority callback runs, which
            // happens after pending higher-priority work such as input and rendering has been
            // processed.
            var f = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { f.Continue = false; }));
            System.Windows.Threading.Dispatcher.PushFrame(f);
        }

        /// <summary>
        /// frac is a 0–1 fraction scaled to the bar's 0–100 range and clamped; for example 0.537
        /// gives 53.7 and 1.2 gives 100. A null frac updates only the text.
        /// </summary>
        protected void Status(string text, double? frac = null)
        {
            var s = FindName("statusLbl") as System.Windows.Controls.TextBlock;
            if (s != null) s.Text = text;
            if (frac != null)
            {
                var pb = FindName("progress") as System.Windows.Controls.ProgressBar;
                if (pb != null) pb.Value = Math.Max(0, Math.Min(100, frac.Value * 100));
            }
            // Pumping messages here lets the label and bar repaint while the caller keeps the UI
            // thread busy.
            DoEvents();
        }

        protected void Msg(string text)
        {
            // A non-null AutoAnswer means test mode: the text goes to AutoLog and no dialog is
            // shown.
            if (AutoAnswer != null) { AutoLog.Add(text); return; }
            MessageBox.Show(this, text, Title);
        }

        protected bool Ask(string text)
        {
            // In test mode the question is logged with a "? " prefix and AutoAnswer decides the
            // reply instead of the user.
            if (AutoAnswer != null) { AutoLog.Add("? " + text); return AutoAnswer(text); }
            return MessageBox.Show(this, text, Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>Поддержать проект (донат). Ссылку меняйте здесь.</summary>
        public const string DonateUrl = "https://donate.example/single-payment/donation/target";
        protected void OnDonate(object s, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the default browser; if that fails, the
                // catch shows the address so it can be opened by hand.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DonateUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Msg("Не удалось открыть браузер: " + ex.Message + "\n\n" + DonateUrl);
            }
        }

        #endregion

        #region ----------------------------- таблицы / выделение --------------------------

        /// <summary>
        /// Grid name to table being shown. The handler finds the table by the grid name, so each
        /// bound grid needs a distinct Name.
        /// </summary>
        readonly Dictionary<string, AgrTable> tables = new Dictionary<string, AgrTable>();

        protected void Bind(System.Windows.Controls.DataGrid grid, AgrTable t)
        {
            // Handlers are attached only the first time a grid name is seen; later Binds only swap
            // the table, so no handler is added twice.
            if (!tables.ContainsKey(grid.Name))
            {
                grid.AutoGeneratingColumn += OnGenColumn;
                AddCopyMenu(grid);
            }
            tables[grid.Name] = t;
            // Clearing ItemsSource first makes the grid regenerate its columns even when the new
            // view is the same kind, so OnGenColumn runs for the new table.
            grid.ItemsSource = null;
            grid.ItemsSource = t.Dt.DefaultView;
        }

        void OnGenColumn(object sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            AgrTable t;
            // Grids not registered through Bind keep WPF's default columns.
            if (!tables.TryGetValue(((System.Windows.Controls.DataGrid)sender).Name, out t)) return;
            string col = e.PropertyName;
            // Columns whose names start with "h_" are helper data (such as row status) and never
            // get a visible column.
            if (col.StartsWith("h_", StringComparison.Ordinal)) { e.Cancel = true; return; }
            // подпись может содержать «_» (напр. «Адрес слоя») — WPF в заголовке читает «_» как
            // горячую клавишу: не рисует символ и ставит подчёркивание под текст. Экранируем.
            string head0; string capsTitle = (t.Caps.TryGetValue(col, out head0) ? head0 : col).Replace("_", "__");
            bool ed = t.Editable.Contains(col);

            // длинный текст (комментарий, названия слоёв) — переносим по словам, иначе ячейка
            // не ширится по высоте и текст режется. Редактируемые остаются в обычном поле ввода.
            if (e.PropertyType == typeof(string) && !ed)
            {
                var head = new System.Windows.Controls.DataGridTemplateColumn();
                // SortMemberPath keeps sorting working and also names the source column that
                // CopyGrid reads.
                head.Header = capsTitle; head.SortMemberPath = col; head.IsReadOnly = true;
                var tb = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                tb.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(col));
                tb.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap);
                tb.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(2, 3, 2, 3));
                tb.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                head.CellTemplate = new System.Windows.DataTemplate { VisualTree = tb };
                e.Column = head;
            }
            else
            {
                e.Column.Header = capsTitle;
                e.Column.IsReadOnly = !ed;
                // An editable bool column becomes a centred CheckBox bound TwoWay with
                // PropertyChanged, so the row value changes on the click itself, not when the cell
                // loses focus.
                if (e.Column is System.Windows.Controls.DataGridCheckBoxColumn && ed)
                {
                    // редактируемый флажок — явный CheckBox без отступов, по центру колонки
                    var cbF = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
                    cbF.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                        new System.Windows.Data.Binding(col) { Mode = System.Windows.Data.BindingMode.TwoWay,
                            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                    cbF.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                    cbF.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                    cbF.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0));
                    e.Column = new System.Windows.Controls.DataGridTemplateColumn
                    {
                        Header = capsTitle, SortMemberPath = col,
                        CellTemplate = new System.Windows.DataTemplate { VisualTree = cbF }
                    };
                }
                else if (ed)
                {
                    // Editable columns get the accent header with a tooltip so users can tell
                    // which cells can be changed.
                    e.Column.HeaderStyle = EditHeader();
                    var dtxt = e.Column as System.Windows.Controls.DataGridTextColumn;
                    if (dtxt != null)
                    {
                        var ebst = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
                        ebst.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
                        ebst.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(2, 3, 2, 3)));
                        dtxt.ElementStyle = ebst;
                    }
                }
            }
            var tc = e.Column as System.Windows.Controls.DataGridTextColumn;
            // Non-editable text columns (non-string types here, since read-only strings were
            // replaced above) get centred text with the same margins as the wrapped cells.
            if (tc != null && !ed)
            {
                var bst = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
                bst.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                    System.Windows.VerticalAlignment.Center));
                bst.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty,
                    new System.Windows.Thickness(2, 3, 2, 3)));
                tc.ElementStyle = bst;
            }
            object w;
            if (t.Widths.TryGetValue(col, out w))
            {
                string ws = w as string;
                // "*" makes a star column that takes the remaining width but not less than 200;
                // any other value is read as a fixed width, so 120 or "120" both give 120.
                if (ws != null && ws == "*")
                {
                    // колонка-расширитель тянется под окно
                    e.Column.Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star);
                    e.Column.MinWidth = 200;
                }
                else e.Column.Width = new System.Windows.Controls.DataGridLength(Convert.ToDouble(w, Inv));
            }
        }

        System.Windows.Style editHeader;
        /// <summary>
        /// Built once per window and shared by every editable column. It is based on the current
        /// implicit column-header style, so only the foreground and tooltip differ.
        /// </summary>
        System.Windows.Style EditHeader()
        {
            if (editHeader != null) return editHeader;
            editHeader = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
                (System.Windows.Style)FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
            editHeader.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, FindResource("Accent")));
            editHeader.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.ToolTipProperty, "Можно править: двойной щелчок по ячейке"));
            return editHeader;
        }

        /// <summary>
        /// Копирование таблицы в буфер — чтобы отправить по почте или вставить куда угодно.
        /// Ctrl+C(Ctrl+Insert) копирует выделенные строки в табличной форме с заголовками;
        /// правый щелчок — «копировать выделенные» или «копировать всё».
        /// </summary>
        protected void AddCopyMenu(System.Windows.Controls.DataGrid g)
        {
            // IncludeHeader makes the grid's built-in Ctrl+C also copy column headers. Setting
            // ContextMenu replaces any menu the grid had before.
            g.ClipboardCopyMode = System.Windows.Controls.DataGridClipboardCopyMode.IncludeHeader;
            var menu = new System.Windows.Controls.ContextMenu();
            var mSel = new System.Windows.Controls.MenuItem { Header = "Копировать выделенные строки" };
            mSel.Click += delegate { CopyGrid(g, false); };
            var mAll = new System.Windows.Controls.MenuItem { Header = "Копировать всю таблицу" };
            mAll.Click += delegate { CopyGrid(g, true); };
            menu.Items.Add(mSel); menu.Items.Add(mAll);
            g.ContextMenu = menu;
        }

        void CopyGrid(System.Windows.Controls.DataGrid g, bool all)
        {
            try
            {
                var dv = g.ItemsSource as System.Data.DataView;
                // Grids bound to something other than a DataView are ignored without a message.
                if (dv == null) return;
                // Only visible columns are copied; each one's SortMemberPath is used as the name
                // of its table column.
                var cols = g.Columns.Where(c => c.Visibility == System.Windows.Visibility.Visible).ToList();
                var names = cols.Select(c => c.SortMemberPath).ToList();
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(string.Join("\t", cols.Select(c => Convert.ToString(c.Header, Inv).Replace("__", "_"))));   // экранированный «_» заголовка — обратно в один символ
                // With all set, every row of the view is copied in view order, so sorting and
                // filtering apply; otherwise only the selected rows are.
                foreach (object o in (all ? dv.Cast<object>() : g.SelectedItems.Cast<object>()))
                {
                    var rv = o as System.Data.DataRowView;
                    if (rv != null)
                        sb.AppendLine(string.Join("\t", names.Select(n =>
                            string.IsNullOrEmpty(n) || !rv.Row.Table.Columns.Contains(n) ? "" : Cell(rv[n]).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
                }
                System.Windows.Clipboard.SetText(sb.ToString());
                Status("Скопировано в буфер обмена — вставьте в Excel или письмо");
            }
            catch (Exception ex) { Msg("Не удалось скопировать: " + ex.Message); }
        }

        /// <summary>Значение ячейки текстом: флажок — «да»/«нет», число — по-русски.</summary>
        static string Cell(object v)
        {
            // Example: true gives "да", 3.14159 gives "3,14", 2.0 gives "2"; any other value uses
            // invariant formatting.
            if (v is bool)
                return (bool)v ? "да" : "нет";
            if (v is double)
                return ((double)v).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU"));
            return Convert.ToString(v, Inv);
        }

        /// <summary>Таблица как есть для отчёта: подписи колонок, служебные скрыты, цвет строки сохраняется.</summary>
        protected static Report.Sheet SheetOf(string name, AgrTable t)
        {
            var dt = t.Dt;
            // Helper "h_" columns are left out of the sheet in the same way OnGenColumn hides them
            // from the grid.
            var cols = dt.Columns.Cast<System.Data.DataColumn>().Where(c => !c.ColumnName.StartsWith("h_", StringComparison.Ordinal)).ToList();
            var sheet = new Report.Sheet
            {
                Name = name,
                Header = cols.Select(c => { string h; return t.Caps.TryGetValue(c.ColumnName, out h) ? h : c.ColumnName; }).ToArray(),
                Widths = cols.Select(c => c.DataType == typeof(string) ? 30 : 14).ToArray()
            };
            bool hasStatus = dt.Columns.Contains("h_st");
            foreach (System.Data.DataRow r in dt.Rows)
            {
                string h = hasStatus ? Convert.ToString(r["h_st"], Inv) : "";
                // The h_st status text is mapped to the numeric row style code passed to Report;
                // missing or unknown text gives 0.
                int st = (h == "error") ? 2 : (h == "ok") ? 3 : (h == "warning") ? 5 : (h == "muted") ? 4 : 0;
                // DBNull becomes null so the report builder sees empty cells rather than the
                // DBNull object.
                sheet.Rows.Add(Tuple.Create(cols.Select(c => r[c] is System.DBNull ? null : r[c]).ToArray(), st));
            }
            return sheet;
        }

        /// <summary>Сохранить выбранные таблицы в один .xlsx (каждая — отдельная вкладка).</summary>
        protected void SaveXlsx(string defaultName, List<Report.Sheet> sheets)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Сохранить XLSX",
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = defaultName
            };
            // The last used folder, if it still exists, is the starting location; saving does not
            // update it.
            if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) sfd.InitialDirectory = cfg.LastDir;
            if (sfd.ShowDialog(this) != true) return;
            try
            {
                // The whole workbook is built in memory and written at once. Any failure in
                // building, writing or opening is reported through Msg.
                File.WriteAllBytes(sfd.FileName, Report.BuildXlsx(sheets));
                Status("Сохранено: " + sfd.FileName);
                if (Ask("Файл сохранён. Открыть?"))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
            }
            catch (Exception ex) { Msg("Не удалось сохранить: " + ex.Message); }
        }

        protected string ExportMapping()
        {
            // файл сопоставления из настроек IFC-экспорта Renga
            try
            {
                // Reads Renga's IFC export settings from its install folder. Any error, a missing
                // key or a missing file gives an empty string.
                Dictionary<string, string> es = RengaMapCheck.ExportSettings(rb.InstallFolder);
                string map;
                if (es.TryGetValue("IfcMappingFilePath", out map) && File.Exists(map))
                    return Path.GetFullPath(map);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Order of preference: the path saved in config, then the path from Renga's export
        /// settings, then the bridge's default; "" if none of them exists.
        /// </summary>
        protected string TypeMapPath()
        {
            // сохранённый в настройках → из настроек IFC-экспорта Renga → файл по умолчанию
            if (File.Exists(cfg.TypeMap)) return cfg.TypeMap;
            try
            {
                Dictionary<string, string> es = RengaMapCheck.ExportSettings(rb.InstallFolder);
                string tm;
                if (es.TryGetValue("IfcEntityTypeMappingFilePath", out tm) && File.Exists(tm))
                    return Path.GetFullPath(tm);
            }
            catch { }
            return File.Exists(rb.DefaultTypeMap) ? rb.DefaultTypeMap : "";
        }

        /// <summary>Список сопоставлений + выбор по умолчанию; последний пункт — «без файла».</summary>
        protected List<string> mapPaths = new List<string>();

        protected void FillMapCombo(System.Windows.Controls.ComboBox combo, string select)
        {
            // кандидаты для списка: выбранный → сохранённый → из настроек Renga → использованные → предлагаемые
            var list = new List<string>();
            Action<string> add = delegate(string p)
            {
                // Only existing files are kept, with no duplicates (case-insensitive), so the
                // first source that names a path sets its place in the list.
                if (!string.IsNullOrEmpty(p) && File.Exists(p) && !list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);
            };
            add(select); add(cfg.ParamMap); add(ExportMapping());
            foreach (string p in cfg.ParamMaps) add(p);
            add(Path.Combine(Config.Dir, "export_attr_qto_pset_PELRANO.json"));
            add(rb.DefaultParamMap);
            mapPaths = list;
            // A missing or empty select falls back to the first candidate. If there are no
            // candidates, select becomes "" and the "no file" item is chosen.
            if (string.IsNullOrEmpty(select) || !File.Exists(select))
                select = mapPaths.FirstOrDefault() ?? "";
            combo.Items.Clear();
            // Item i of the combo matches mapPaths[i], and the extra last item at index
            // mapPaths.Count stands for "no file".
            foreach (string p in mapPaths) combo.Items.Add(Path.GetFileName(p) + "   —   " + Path.GetDirectoryName(p));
            combo.Items.Add("— без файла: свойства Renga с именами RUS_… —");
            // если файла нет / передан не он — выбирается ПЕРВЫЙ в списке, а не «без файла»
            int idx = mapPaths.FindIndex(p => String.Equals(p, select, StringComparison.OrdinalIgnoreCase));
            // Example: with three files and select matching none of them, idx is -1 and the index
            // is 3, the "no file" item.
            combo.SelectedIndex = (idx >= 0) ? idx : mapPaths.Count;
        }

        protected string CurMapPath(System.Windows.Controls.ComboBox combo)
        {
            // The "no file" item and an empty selection both give "".
            return (combo.SelectedIndex >= 0 && combo.SelectedIndex < mapPaths.Count) ? mapPaths[combo.SelectedIndex] : "";
        }

        protected void BrowseMapping(System.Windows.Controls.ComboBox combo)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Файл сопоставления параметров IFC Renga",
                Filter = "Сопоставление (*.json)|*.json|Все файлы|*.*"
            };
            if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) ofd.InitialDirectory = cfg.LastDir;
            if (ofd.ShowDialog(this) != true) return;
            // The chosen file's folder becomes the next starting location, the file joins the
            // history, and the config is saved before the combo is refilled with that file
            // selected.
            cfg.LastDir = Path.GetDirectoryName(ofd.FileName);
            if (!cfg.ParamMaps.Contains(ofd.FileName, StringComparer.OrdinalIgnoreCase)) cfg.ParamMaps.Add(ofd.FileName);
            cfg.Save();
            FillMapCombo(combo, ofd.FileName);
        }

        /// <summary>Запомнить выбор в список «используемые» (применяется — попадает в историю).</summary>
        protected void RememberMapping(System.Windows.Controls.ComboBox combo)
        {
            string p = CurMapPath(combo);
            // Choosing "no file" leaves the history unchanged.
            if (p.Length == 0) return;
            if (!cfg.ParamMaps.Contains(p, StringComparer.OrdinalIgnoreCase)) cfg.ParamMaps.Add(p);
            cfg.Save();
        }

        protected RMap LoadMap(System.Windows.Controls.ComboBox combo, out string error)
        {
            error = "";
            string p = CurMapPath(combo);
            // null with an empty error means "no file" was chosen on purpose; null with a
            // non-empty error means the file could not be read.
            if (p.Length == 0) return null;
            try { return RMap.Load(p); }
            catch (Exception ex) { error = "Файл сопоставления не прочитан: " + ex.Message; return null; }
        }

        protected void SelectInRenga(IEnumerable<int> ids)
        {
            // Duplicate ids are removed; an empty list only updates the status.
            int[] a = ids.Distinct().ToArray();
            if (a.Length == 0) { Status("Нечего выделять"); return; }
            try
            {
                RApp.Selection.SetSelectedObjects(a);
                // Showing the objects works only in a model view; failure there is ignored so the
                // selection is still reported.
                try { (RApp.ActiveView as IModelView)?.ShowObjects(a); } catch { }
                Status("Выделено в Renga: " + a.Length);
            }
            catch (Exception ex) { Msg("Не удалось выделить: " + ex.Message); }
        }

        protected int[] SelectedIds()
        {
            return rb.SelectedIds();
        }

        protected static string Many(int n, string one, string few, string many)
        {
            // Chooses the Russian plural form from the last two digits: 1, 21, 101 use one; 2–4
            // and 22–24 use few; 11–19, 111–114, 5–9 and 0 use many. Example: 112 gives m=12, so
            // many.
            int m = Math.Abs(n) % 100, d = m % 10;
            return n + " " + (m > 10 && m < 20 ? many : d == 1 ? one : (d >= 2 && d <= 4 ? few : many));
        }
        #endregion
    }
}
