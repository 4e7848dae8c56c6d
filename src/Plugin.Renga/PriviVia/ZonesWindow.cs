/*
 * Builds a WPF window from the embedded ZonesWindow.xaml text after substituting every XamlText
 * pair, then looks up its named controls and loads thresholds, check boxes and window bounds from
 * Config. Run passes control to the host. Analyze runs ZoneCore.Analyze on each plan and stores
 * (plan, area result) pairs in all. FillAreas filters all into shown, whose indexes match the rows
 * of lstAreas, and FillPlaces lists the places of the selected area. Show sends a bounding box,
 * object ids, an optional marker and a label to host.Show. Settings are read back from the
 * controls and saved before each analysis, when the OnlyBad box is clicked, and on close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;

namespace PriviVia
{
    /// <summary>Окно проверки зон и помещений. Разметка — текст ресурса ZonesWindow.xaml, в котором
    /// host заменяет подписи под свою программу (XamlText); данные даёт и показывает IZonesHost.</summary>
    public class ZonesWindow
    {
        /// <summary>
        /// Inserted into the status line after an analysis.
        /// </summary>
        public static string Cad = "";
        /// <summary>
        /// Each key is replaced by its value in the raw XAML text before parsing.
        /// </summary>
        public static Dictionary<string, string> XamlText = new Dictionary<string, string>();

        public readonly Window W;
        readonly IZonesHost host;
        readonly Config cfg;
        readonly ListBox lstScopes, lstAreas, lstPlaces;
        readonly TextBox txtShort, txtGap, txtClose, txtAngle;
        readonly CheckBox chkOnlyBad, chkAutoNav, chkSelect, chkMarker;
        readonly TextBlock statusText;
        readonly ProgressBar progress;
        /// <summary>
        /// A filtered copy of all whose order matches the rows of lstAreas; CurArea indexes it by
        /// the list's selected index.
        /// </summary>
        readonly List<Tuple<PlanIn, AreaRes>> shown = new List<Tuple<PlanIn, AreaRes>>();
        readonly List<Tuple<PlanIn, AreaRes>> all = new List<Tuple<PlanIn, AreaRes>>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public ZonesWindow(IZonesHost host, Config cfg, IntPtr owner)
        {
            this.host = host;
            this.cfg = cfg ?? Config.Load();
            string xaml;
            // The resource name has to match the embedded file; the whole markup is read as text
            // so the replacements can be applied before parsing.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PriviVia.ZonesWindow.xaml"))
            using (var r = new StreamReader(s)) xaml = r.ReadToEnd();
            foreach (var kv in XamlText) xaml = xaml.Replace(kv.Key, kv.Value);
            W = (Window)XamlReader.Parse(xaml);
            if (owner != IntPtr.Zero) new WindowInteropHelper(W).Owner = owner;
            // Looks up a named element and casts it; a name missing from the XAML gives null.
            T F<T>(string name) where T : class => (T)W.FindName(name);
            lstScopes = F<ListBox>("lstScopes"); lstAreas = F<ListBox>("lstAreas"); lstPlaces = F<ListBox>("lstPlaces");
            txtShort = F<TextBox>("txtShort"); txtGap = F<TextBox>("txtGap"); txtClose = F<TextBox>("txtClose"); txtAngle = F<TextBox>("txtAngle");
            chkOnlyBad = F<CheckBox>("chkOnlyBad"); chkAutoNav = F<CheckBox>("chkAutoNav"); chkSelect = F<CheckBox>("chkSelect"); chkMarker = F<CheckBox>("chkMarker");
            statusText = F<TextBlock>("statusText"); progress = F<ProgressBar>("progress");
            // A missing or unreadable icon leaves the window without one.
            try { var icon = Res.Png("zones.png", 32); W.Icon = icon; F<Image>("imgLogo").Source = icon; } catch (Exception) { }

            // N prints at most two decimals with invariant culture, e.g. 12.5 gives "12.5" and 3
            // gives "3".
            txtShort.Text = N(this.cfg.ShortMm); txtGap.Text = N(this.cfg.GapMm); txtClose.Text = N(this.cfg.CloseMm); txtAngle.Text = N(this.cfg.AngleDeg);
            chkOnlyBad.IsChecked = this.cfg.OnlyBad; chkAutoNav.IsChecked = this.cfg.AutoNav;
            chkSelect.IsChecked = this.cfg.Select; chkMarker.IsChecked = this.cfg.Marker;
            // Win holds Left, Top, Width and Height in that order, the order in which Closed saves
            // them.
            if (this.cfg.Win != null)
            {
                W.WindowStartupLocation = WindowStartupLocation.Manual;
                W.Left = this.cfg.Win[0]; W.Top = this.cfg.Win[1]; W.Width = this.cfg.Win[2]; W.Height = this.cfg.Win[3];
            }
            else W.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            F<Button>("btnRun").Click += (s, e) => Run();
            F<Button>("btnShow").Click += (s, e) => Show();
            // Settings are read first because FillAreas filters by cfg.OnlyBad.
            chkOnlyBad.Click += (s, e) => { ReadSettings(); FillAreas(); };
            lstAreas.SelectionChanged += (s, e) => FillPlaces();
            lstPlaces.SelectionChanged += (s, e) => { if (chkAutoNav.IsChecked == true && lstPlaces.SelectedItem != null) Show(); };
            W.Closed += (s, e) =>
            {
                ReadSettings();
                // Bounds are stored before host.Closed and cfg.Save, so the saved file includes
                // them.
                this.cfg.Win = new[] { W.Left, W.Top, W.Width, W.Height };
                host.Closed();
                this.cfg.Save();
            };
        }

        static string N(double v) { return v.ToString("0.##", Inv); }

        static double D(TextBox t, double def)
        {
            double v;
            // A comma counts as the decimal separator; text that does not parse, or a negative
            // value, keeps the previous value, e.g. "1,5" gives 1.5 and "-3" gives def.
            return double.TryParse((t.Text ?? "").Replace(',', '.'), NumberStyles.Float, Inv, out v) && v >= 0 ? v : def;
        }

        void ReadSettings()
        {
            cfg.ShortMm = D(txtShort, cfg.ShortMm); cfg.GapMm = D(txtGap, cfg.GapMm);
            cfg.CloseMm = D(txtClose, cfg.CloseMm); cfg.AngleDeg = D(txtAngle, cfg.AngleDeg);
            cfg.OnlyBad = chkOnlyBad.IsChecked == true; cfg.AutoNav = chkAutoNav.IsChecked == true;
            cfg.Select = chkSelect.IsChecked == true; cfg.Marker = chkMarker.IsChecked == true;
            // Every call writes the configuration.
            cfg.Save();
        }

        public void Run() { host.Run(this); }

        /// <summary>Прокачать очередь сообщений окна во время долгой работы.</summary>
        public static void DoEvents()
        {
            // A nested frame runs until the Background-priority callback clears Continue, so
            // queued higher-priority work, such as rendering and input, is handled first.
            var f = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { f.Continue = false; }));
            System.Windows.Threading.Dispatcher.PushFrame(f);
        }

        public void Status(string text) { Status(text, -1); }

        /// <summary>Строка состояния; percent &lt; 0 — без полосы хода.</summary>
        public void Status(string text, double percent)
        {
            statusText.Text = text;
            progress.Visibility = percent < 0 ? Visibility.Collapsed : Visibility.Visible;
            // Values above 100 are shown as 100.
            if (percent >= 0) progress.Value = Math.Min(100, percent);
        }

        /// <summary>Уровни для проверки: у уже показанных — отметки пользователя, новые отмечены.</summary>
        public void SetScopes(List<SchemeLevel> list)
        {
            // Records the (SchemeId, LevelId) keys of levels the user unticked; after the rebuild
            // only those stay unticked, and any new level starts ticked.
            var off = lstScopes.Items.OfType<CheckBox>().Where(c => c.IsChecked != true).Select(c => (SchemeLevel)c.Tag)
                .Select(s => Tuple.Create(s.SchemeId, s.LevelId)).ToList();
            lstScopes.Items.Clear();
            foreach (var s in list) lstScopes.Items.Add(new CheckBox { Content = s.ToString(), IsChecked = !off.Contains(Tuple.Create(s.SchemeId, s.LevelId)), Tag = s });
        }

        public List<SchemeLevel> Chosen()
        {
            return lstScopes.Items.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (SchemeLevel)c.Tag).ToList();
        }

        public void Analyze(List<PlanIn> plans, string title)
        {
            ReadSettings();
            var st = cfg.ToSettings();
            all.Clear();
            int places = 0;
            for (int i = 0; i < plans.Count; i++)
            {
                // The bar moves from 20 toward 100, e.g. with 4 plans it shows 20, 40, 60 and 80.
                Status("Проверка: " + plans[i].Level, 20 + 80.0 * i / Math.Max(1, plans.Count));
                DoEvents();
                var res = ZoneCore.Analyze(plans[i], st);
                foreach (var a in res.Areas) all.Add(Tuple.Create(plans[i], a));
                // Problems outside any area are shown as an extra pseudo-area per plan; the status
                // line counts only entries whose area Id is not 0 as checked.
                if (res.Orphans.Count > 0)
                    all.Add(Tuple.Create(plans[i], new AreaRes { Area = new AreaIn { Name = "вне помещений" }, Places = res.Orphans }));
                places += res.Areas.Sum(a => a.Places.Count) + res.Orphans.Count;
            }
            FillAreas();
            Status(title + " · " + Cad + ": проверено " + all.Count(x => x.Item2.Area.Id != 0) + ", с замечаниями " +
                all.Count(x => x.Item2.Places.Count > 0) + ", мест: " + places);
        }

        void FillAreas()
        {
            shown.Clear();
            // With OnlyBad set, areas without places are hidden.
            shown.AddRange(all.Where(x => !cfg.OnlyBad || x.Item2.Places.Count > 0));
            lstAreas.Items.Clear();
            foreach (var x in shown)
            {
                var a = x.Item2.Area;
                lstAreas.Items.Add(x.Item1.Level + " · " + (a.Number + " " + a.Name).Trim() + "  —  " +
                    (x.Item2.Places.Count == 0 ? "в порядке" : x.Item2.Places.Count + " мест"));
            }
            // Clearing lstAreas drops its selection, so the place list is emptied until an area is
            // picked again.
            FillPlaces();
        }

        Tuple<PlanIn, AreaRes> CurArea() { int i = lstAreas.SelectedIndex; return i >= 0 && i < shown.Count ? shown[i] : null; }

        void FillPlaces()
        {
            lstPlaces.Items.Clear();
            var cur = CurArea();
            if (cur == null) return;
            foreach (var p in cur.Item2.Places)
                lstPlaces.Items.Add(new ListBoxItem { Content = p.Text, Tag = p });
        }

        /// <summary>Показать выбранное место (или всю зону) в программе.</summary>
        void Show()
        {
            var cur = CurArea();
            if (cur == null) return;
            var a = cur.Item2.Area;
            var p = (lstPlaces.SelectedItem as ListBoxItem)?.Tag as Place;
            // Ids are sent only when Select is on: the place's objects, or else the whole area.
            var ids = cfg.Select ? (p != null ? p.Ids.ToList() : new List<long> { a.Id }) : new List<long>();
            double x0 = p?.X0 ?? 0, y0 = p?.Y0 ?? 0, x1 = p?.X1 ?? 0, y1 = p?.Y1 ?? 0;
            // Without a selected place the box spans every loop point of the area; with no place
            // and no loops it stays at zeros.
            if (p == null && a.Loops.Count > 0)
            {
                var pts = a.Loops.SelectMany(l => l).SelectMany(c => c.Pts).ToList();
                x0 = pts.Min(q => q[0]); y0 = pts.Min(q => q[1]); x1 = pts.Max(q => q[0]); y1 = pts.Max(q => q[1]);
            }
            // A marker location is passed only when Marker is on.
            host.Show(this, cur.Item1, x0, y0, x1, y1, ids, cfg.Marker ? a.Loc : null,
                (p != null ? p.Text : (a.Number + " " + a.Name).Trim()));
        }

        public void Fail(Exception ex)
        {
            Status("Ошибка: " + ex.Message);
            MessageBox.Show(W, ex.Message, W.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
