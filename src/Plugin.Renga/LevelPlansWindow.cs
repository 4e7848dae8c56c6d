using System;
using System.Collections.Generic;
using Renga;

namespace IxtaTix
{
    public partial class LevelPlansWindow : AgrWindow
    {
        class Row { public int Id; public string Name = ""; public double Elev; }

        private readonly List<Row> all = new List<Row>();
        private AgrTable table;
        private bool ready;

        public LevelPlansWindow(RengaBridge bridge)
        {
            InitializeComponent();
            Init(bridge);
            tplBox.Text = acfg.S("levels_tpl", "{Номер} этаж");
            // The box is ticked only when "row" was saved. Any other value means numbering from
            // ground level.
            srcName.IsChecked = acfg.S("levels_num", "zero") == "row";
            Collect();
            ready = true;
            Fill();
        }

        private void Collect()
        {
            foreach (var o in RAgr.Objects(Project))
            {
                if (o.ObjectType != RengaTypes.Level) continue;
                try
                {
                    var ps = o.GetParameters();
                    var r = new Row { Id = o.Id };
                    if (ps.Contains(RengaParams.LevelName)) r.Name = ps.Get(RengaParams.LevelName).GetStringValue() ?? "";
                    if (ps.Contains(RengaParams.LevelElevation)) r.Elev = ps.Get(RengaParams.LevelElevation).GetDoubleValue();
                    all.Add(r);
                }
                catch (Exception) { }
            }
            // Numbering relies on this ascending elevation order and on the list index.
            all.Sort((a, b) => a.Elev.CompareTo(b.Elev));
        }

        private int Number(Row r)
        {
            // IndexOf compares by reference, so r must be an item of all.
            int i = all.IndexOf(r);
            if (srcName.IsChecked == true) return i + 1;
            // Ground is the first level at -1.0 or higher. Elevations -6000, -3000, 0, 3000 give
            // -2, -1, 1, 2, and no level gets 0. If every level is lower, the numbers run from
            // -Count to -1.
            int ground = all.FindIndex(x => x.Elev >= -1.0);
            if (ground < 0) ground = all.Count;          // всё заглублённое
            return i < ground ? i - ground : i - ground + 1;
        }

        // число → «+0.000» / «-3.240» / «±0.000»
        private static string Mark(double mm)
        {
            // Elevation is in millimetres and is shown in metres with three decimals. ru-RU uses a
            // comma, so 3240 becomes "+3,240". Anything under 0.0005 m shows as "±0,000".
            double m = Math.Round(mm / 1000.0, 3);
            string s = Math.Abs(m).ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            if (Math.Abs(m) < 5e-4) return "±" + s;
            return (m > 0 ? "+" : "-") + s;
        }

        private string NewName(Row r)
        {
            int n = Number(r);
            string s = (tplBox.Text ?? "")
                .Replace("{Номер2}", (n < 0 ? "-" : "") + Math.Abs(n).ToString("00", Inv))
                .Replace("{Номер}", n.ToString(Inv))
                .Replace("{Отметка}", Mark(r.Elev))
                .Replace("{Имя}", r.Name);
            // убрать двойные пробелы, если имя или номер пусты
            return string.Join(" ", s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // ---------- шаблон, источник нумерации ----------
        private void OnFill(object s, System.Windows.RoutedEventArgs e) { if (ready) Fill(); }
        private void OnRecalc(object s, System.Windows.RoutedEventArgs e) { if (ready) Recalc(); }

        private void Fill()
        {
            table = new AgrTable(
                "on", "✓", typeof(bool),
                "view", "Имя уровня", typeof(string),
                "elev", "Отметка", typeof(string),
                "newname", "Новое имя", typeof(string),
                "state", "Результат", typeof(string),
                "h_id", "", typeof(int), "h_st", "", typeof(string), "h_auto", "", typeof(string));
            table.Editable.Add("on");
            table.Editable.Add("newname");
            table.Widths["on"] = 40; table.Widths["view"] = "*"; table.Widths["elev"] = 110;
            table.Widths["newname"] = 260; table.Widths["state"] = 220;

            foreach (var r in all)
            {
                string nn = NewName(r);
                // A row is ticked only when its name would change. h_auto keeps the generated name
                // so that manual edits can be detected later.
                table.Add(nn != r.Name, r.Name, Mark(r.Elev), nn, "", r.Id, "", nn);
            }
            Bind(grid, table);
            UpdateRows();
        }

        // перестроить «Новое имя», не трогая отредактированные вручную
        private void Recalc()
        {
            if (table == null) return;
            var byId = new Dictionary<int, Row>();
            foreach (var r in all) byId[r.Id] = r;
            foreach (System.Data.DataRow dr in table.Dt.Rows)
            {
                Row r;
                if (!byId.TryGetValue((int)dr["h_id"], out r)) continue;
                // An edit counts as manual when the cell differs from the last generated value.
                // Updating h_auto keeps the check valid on the next recalculation.
                bool manual = Convert.ToString(dr["newname"], Inv) != Convert.ToString(dr["h_auto"], Inv);
                string nn = NewName(r);
                if (!manual) dr["newname"] = nn;
                dr["h_auto"] = nn;
            }
            UpdateRows();
        }

        private void UpdateRows()
        {
            int same = 0, chg = 0;
            foreach (System.Data.DataRow dr in table.Dt.Rows)
            {
                bool unch = Convert.ToString(dr["newname"], Inv) == Convert.ToString(dr["view"], Inv);
                // Rows that already have a result keep their status colour. Only rows without a
                // result are re-marked.
                if (Convert.ToString(dr["state"], Inv).Length == 0) dr["h_st"] = unch ? "muted" : "";
                if (unch) same++; else chg++;
            }
            summary.Text = "Уровней: " + table.Dt.Rows.Count + " · имя изменится: " + chg + " · уже совпадает: " + same;
        }

        // ---------- выделение ----------
        private void SetAll(Func<System.Data.DataRow, bool> f)
        {
            if (table == null) return;
            foreach (System.Data.DataRow dr in table.Dt.Rows) dr["on"] = f(dr);
        }
        private void OnCheckAll(object s, System.Windows.RoutedEventArgs e) { SetAll(r => true); }
        private void OnUncheckAll(object s, System.Windows.RoutedEventArgs e) { SetAll(r => false); }
        private void OnCheckChanged(object s, System.Windows.RoutedEventArgs e)
        {
            // Ticks exactly the rows whose new name differs from the current one.
            SetAll(r => Convert.ToString(r["newname"], Inv) != Convert.ToString(r["view"], Inv));
        }

        // ---------- переименование ----------
        private void OnRun(object s, System.Windows.RoutedEventArgs e)
        {
            if (table == null) return;
            // Commits a pending edit, so a name still being typed is the one written.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            var chosen = new List<System.Data.DataRow>();
            foreach (System.Data.DataRow dr in table.Dt.Rows)
                if (dr["on"] is bool && (bool)dr["on"]) chosen.Add(dr);
            if (chosen.Count == 0) { Msg("Отметьте уровни, которые нужно переименовать."); return; }

            acfg.Set("levels_tpl", tplBox.Text ?? "");
            acfg.Set("levels_num", srcName.IsChecked == true ? "row" : "zero");
            acfg.Save();

            int ok = 0, bad = 0, skip = 0;
            var objs = Project.Model.GetObjects();
            // The level name is written straight to the LevelName parameter, not through the
            // mapping file.
            var nameSrc = new RSrc { Kind = "param", Id = RengaParams.LevelName, Name = "LevelName" };
            try
            {
                using (var op = new ROp(Project))
                {
                    foreach (System.Data.DataRow dr in chosen)
                    {
                        string nn = (Convert.ToString(dr["newname"], Inv) ?? "").Trim();
                        if (nn.Length == 0) { dr["state"] = "пустое имя — пропущено"; dr["h_st"] = "warning"; skip++; continue; }
                        if (nn == Convert.ToString(dr["view"], Inv)) { dr["state"] = "уже так называется"; dr["h_st"] = "muted"; skip++; continue; }
                        var o = objs.GetById((int)dr["h_id"]);
                        string err = RAgr.Write(Project, o, nameSrc, nn);
                        // view takes the new name at once, so running again reports "уже так
                        // называется".
                        if (err == null) { dr["state"] = "переименован"; dr["h_st"] = "ok"; dr["view"] = nn; ok++; }
                        else { dr["state"] = "ошибка: " + err; dr["h_st"] = "error"; bad++; }
                    }
                    op.Commit();
                }
            }
            catch (Exception ex)
            {
                // операция отменена: строкам — прежние имена и пустой результат
                foreach (var r in all)
                    foreach (System.Data.DataRow dr in chosen)
                        if ((int)dr["h_id"] == r.Id) { dr["view"] = r.Name; dr["state"] = ""; }
                UpdateRows();
                Msg("Переименование не выполнено: " + ex.Message);
                return;
            }
            // обновить имена в списке уровней
            foreach (var r in all)
                foreach (System.Data.DataRow dr in table.Dt.Rows)
                    if ((int)dr["h_id"] == r.Id) { r.Name = Convert.ToString(dr["view"], Inv); break; }
            Status("Переименовано: " + ok + (skip > 0 ? " · пропущено: " + skip : "") + (bad > 0 ? " · ошибок: " + bad : ""));
            UpdateRows();
        }

        private void OnXlsx(object s, System.Windows.RoutedEventArgs e)
        {
            if (table == null) return;
            SaveXlsx("Уровни.xlsx", new List<Report.Sheet> { SheetOf("Уровни", table) });
        }
    }
}
