/*
 * Lets the user write building (RUS_Object) and section (RUS_Object_Sub) values onto groups of
 * Renga model objects. OnFind keeps only objects whose type appears in the IFC type-class map. It
 * either limits them to the current selection or splits them into groups by plan outline through
 * RBuildings.Group, and records each group's IFC classes and current values. Fill turns the groups
 * into an editable table, whose h_i column points back into the group list. OnRun writes the
 * edited values for ticked rows inside one ROp, skips objects that already hold both values, and
 * tallies results and error reasons per row. Property sources are resolved per IFC class through
 * the mapping and cached until the next LoadMap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using Renga;

namespace IxtaTix
{
    /// <summary>«Нумерация корпусов / секций»: RUS_Object / RUS_Object_Sub группам объектов —
    /// весь проект, корпуса по геометрии или выбранные.</summary>
    public partial class BuildingsWindow : AgrWindow
    {
        /// <summary>
        /// One group: its object ids, plus the distinct IFC classes and the distinct current
        /// building and section values read from those objects; Fill uses the value sets both for
        /// the "now" columns and for prefilling.
        /// </summary>
        class Grp { public List<int> Ids = new List<int>(); public HashSet<string> Classes = new HashSet<string>(), Obj = new HashSet<string>(), Sub = new HashSet<string>(); }
        List<Grp> groups = new List<Grp>();
        /// <summary>
        /// Maps a Renga object type to its IFC class name; OnFind drops objects whose type is
        /// absent, and both OnFind and OnRun index it directly by object type.
        /// </summary>
        Dictionary<Guid, string> typeCls = new Dictionary<Guid, string>();
        /// <summary>
        /// Keyed by "class|property"; entries depend on the loaded mapping, so LoadMap empties the
        /// cache.
        /// </summary>
        readonly Dictionary<string, RSrc> srcCache = new Dictionary<string, RSrc>();
        /// <summary>
        /// ready stays false until the constructor has set up the combo and scope buttons, so
        /// OnMapChanged ignores change events raised during setup and only the final LoadMap call
        /// runs.
        /// </summary>
        RMap map; AgrTable table; bool ready;

        public BuildingsWindow(RengaBridge bridge)
        {
            InitializeComponent();
            Init(bridge);
            FillMapCombo(mapCombo, "");
            // The saved scope defaults to "all"; when neither geometry nor selection is checked,
            // OnFind also treats the scope as "all".
            string sc = acfg.S("bld_scope", "all");
            scopeGeom.IsChecked = sc == "geom"; scopeSel.IsChecked = sc == "sel";
            ready = true;
            LoadMap();
        }

        RSrc Src(string cls, string prop)
        {
            RSrc s;
            // Each class/property pair is resolved once and then reused, e.g. Src("IfcWall",
            // "RUS_Object") serves every wall in both OnFind and OnRun.
            if (!srcCache.TryGetValue(cls + "|" + prop, out s)) srcCache[cls + "|" + prop] = s = RAgr.Resolve(Project, map, cls, prop);
            return s;
        }

        void OnMapBrowse(object s, RoutedEventArgs e) { BrowseMapping(mapCombo); }
        void OnMapChanged(object s, RoutedEventArgs e) { if (ready) LoadMap(); }
        void LoadMap()
        {
            string note;
            map = LoadMap(mapCombo, out note);
            // Cleared before the Src calls below, so the label is built from sources resolved
            // against the new mapping.
            srcCache.Clear();
            typeCls = RAgr.TypeClasses(TypeMapPath());
            paramInfo.Text = (note.Length > 0 ? note + " " : "") + "Корпус → " + Src("IfcWall", "RUS_Object").Label + ", секция → " +
                Src("IfcWall", "RUS_Object_Sub").Label + " (для каждого класса IFC — по файлу сопоставления; класс — по «" +
                System.IO.Path.GetFileName(TypeMapPath()) + "»)";
        }

        // контур объекта в плане: стена — по контуру IWallParams, помещение — по области
        static List<double[]> Outline(IModelObject o)
        {
            var pts = new List<double[]>();
            try
            {
                if (o.GetInterfaceByName("IWallParams") is IWallParams wp && wp.GetContour()?.GetContour() is ICurve2D c)
                    pts.AddRange(PriviVia.RengaZonesHost.Curve(c, o.Id).Pts);
                else if (o.GetInterfaceByName("IRoom") is IRoom r && r.CalculateRegion(r.ControlPoint)?.Region is IRegion2D reg)
                    for (int k = 0; k < reg.GetContourCount(); k++) pts.AddRange(PriviVia.RengaZonesHost.Curve(reg.GetContour(k), o.Id).Pts);
            }
            catch (Exception) { }
            // An exception ends collection, and whatever points were gathered before it are
            // returned; an object with neither interface yields an empty list.
            return pts;
        }

        void OnFind(object s, RoutedEventArgs e)
        {
            if (Project == null) { Msg("Откройте проект Renga."); return; }
            // Reloads the mapping and type file on every search, so the groups and values read
            // below use the current files.
            LoadMap();
            if (typeCls.Count == 0)
            { Msg("Не найден файл сопоставления типов IFC Renga (export_type.json) — по нему определяется класс IFC объекта."); return; }
            string scope = scopeGeom.IsChecked == true ? "geom" : scopeSel.IsChecked == true ? "sel" : "all";
            acfg.Set("bld_scope", scope); acfg.Save();
            // A null set means no selection filter; in "sel" scope an empty selection stops the
            // search here.
            var sel = scope == "sel" ? new HashSet<int>(SelectedIds()) : null;
            if (sel != null && sel.Count == 0) { Msg("В Renga ничего не выбрано."); return; }
            Status("Сбор объектов…", 0.2);
            var objs = RAgr.Objects(Project).Where(o => typeCls.ContainsKey(o.ObjectType) && (sel == null || sel.Contains(o.Id))).ToList();
            var ids = new List<List<int>>();
            if (scope == "geom")
            {
                // At least three points are needed for a plan outline, so in geometry scope
                // objects without a usable outline belong to no group at all.
                var outlines = objs.Select(o => Tuple.Create(o.Id, Outline(o))).Where(t => t.Item2.Count > 2).ToList();
                ids = RBuildings.Group(outlines);
            }
            else if (objs.Count > 0) ids.Add(objs.Select(o => o.Id).ToList());
            var mc = Project.Model.GetObjects();
            groups = ids.Select(g =>
            {
                var grp = new Grp { Ids = g };
                foreach (int id in g)
                {
                    var o = mc.GetById(id);
                    string cls = typeCls[o.ObjectType];
                    grp.Classes.Add(cls);
                    grp.Obj.Add(RAgr.Read(o, Src(cls, "RUS_Object")));
                    grp.Sub.Add(RAgr.Read(o, Src(cls, "RUS_Object_Sub")));
                }
                return grp;
            }).ToList();
            Fill(scope == "geom");
            Status("Объектов: " + groups.Sum(g => g.Ids.Count) + ", групп: " + groups.Count +
                (scope == "geom" ? " (стены и помещения по контуру в плане)" : ""), 1);
        }

        /// <summary>
        /// Joins a value set for display: empty values are shown as "—", and the list is sorted
        /// with TepCore.Natural.
        /// </summary>
        static string Cur(HashSet<string> v) { return string.Join(", ", v.Select(x => x.Length > 0 ? x : "—").OrderBy(x => x, TepCore.Natural)); }

        void Fill(bool numbered)
        {
            // Arguments come in triples of column key, header and type; h_i holds the group index
            // that OnRun uses, and h_st holds the status key that OnRun sets.
            table = new AgrTable("on", "✓", typeof(bool), "n", "Группа", typeof(int), "cnt", "Объектов", typeof(int),
                "cls", "Классы IFC", typeof(string), "cur_obj", "RUS_Object сейчас", typeof(string), "cur_sub", "RUS_Object_Sub сейчас", typeof(string),
                "obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "state", "Результат", typeof(string),
                "h_i", "", typeof(int), "h_st", "", typeof(string));
            table.Editable.Add("on"); table.Editable.Add("obj"); table.Editable.Add("sub");
            table.Widths["on"] = 40; table.Widths["cls"] = "*";
            string defSub = acfg.S("bld_sub", "");
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                string one = g.Obj.Count == 1 ? g.Obj.First() : "";
                // In geometry scope groups are numbered 1, 2, …; otherwise a group whose objects
                // all share one value keeps it, e.g. all "A" gives "A", while mixed "A"/"B" falls
                // back to the last written bld_obj, or "1".
                string obj = numbered ? (i + 1).ToString(Inv) : one.Length > 0 ? one : acfg.S("bld_obj", "1");
                // The section is prefilled only when every object shares one non-empty value;
                // otherwise the last written section is used.
                string sub = g.Sub.Count == 1 && g.Sub.First().Length > 0 ? g.Sub.First() : defSub;
                table.Add(true, i + 1, g.Ids.Count, string.Join(", ", g.Classes.OrderBy(x => x)), Cur(g.Obj), Cur(g.Sub), obj, sub, "", i, "");
            }
            Bind(grid, table);
            summary.Text = "Групп: " + groups.Count;
        }

        void OnRun(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            // Commits the cell being edited, so typed values reach the DataTable before the rows
            // are read.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            var tick = table.Dt.Rows.Cast<DataRow>().Where(r => r["on"] is bool on && on).ToList();
            if (tick.Count == 0) { Msg("Отметьте группы."); return; }
            int total = tick.Sum(r => groups[(int)r["h_i"]].Ids.Count);
            if (!Ask("Записать корпус и секцию в " + total + " объектов (" + tick.Count + " групп)?")) return;
            RememberMapping(mapCombo);
            int done = 0, kept = 0, bad = 0;
            var reasons = new Dictionary<string, int>();
            var mc = Project.Model.GetObjects();
            try
            {
                using (var op = new ROp(Project))
                {
                    foreach (DataRow r in tick)
                    {
                        // Values are trimmed, and the equality test below compares against these
                        // trimmed strings.
                        string obj = Convert.ToString(r["obj"], Inv).Trim(), sub = Convert.ToString(r["sub"], Inv).Trim();
                        int dOk = 0, dKp = 0, dEr = 0;
                        foreach (int id in groups[(int)r["h_i"]].Ids)
                        {
                            var o = mc.GetById(id);
                            string cls = typeCls[o.ObjectType];
                            RSrc so = Src(cls, "RUS_Object"), ss = Src(cls, "RUS_Object_Sub");
                            // An object already holding both values is counted as unchanged and is
                            // not written.
                            if (RAgr.Read(o, so) == obj && RAgr.Read(o, ss) == sub) { dKp++; continue; }
                            // Both writes are attempted even if the first one fails; a non-null
                            // result is the error text.
                            string e1 = RAgr.Write(Project, o, so, obj), e2 = RAgr.Write(Project, o, ss, sub);
                            if (e1 == null && e2 == null) { dOk++; continue; }
                            dEr++;
                            // Reasons are counted by their text across all rows, so identical
                            // messages merge into one line of the summary.
                            foreach (string x in new[] { e1, e2 }.Where(x => x != null)) reasons[x] = reasons.TryGetValue(x, out int k) ? k + 1 : 1;
                        }
                        done += dOk; kept += dKp; bad += dEr;
                        r["state"] = "записано " + dOk + (dKp > 0 ? ", без изменений " + dKp : "") + (dEr > 0 ? ", ошибок " + dEr : "");
                        r["h_st"] = dEr > 0 ? "error" : "ok";
                        // The values of the last processed row become the defaults for the next
                        // Fill.
                        acfg.Set("bld_obj", obj); acfg.Set("bld_sub", sub);
                    }
                    // All rows are committed together; an exception before this point reaches the
                    // catch, which clears the row results.
                    op.Commit();
                }
            }
            catch (Exception ex)
            {
                foreach (DataRow r in tick) { r["state"] = ""; r["h_st"] = ""; } // операция отменена
                LoadMap(); Msg("Запись не выполнена: " + ex.Message); return;
            }
            acfg.Save();
            // Reloads so that cached sources and the type map are fresh after the write.
            LoadMap();
            string result = "Записано: " + done + " · без изменений: " + kept + " · не удалось: " + bad;
            Status(result);
            if (reasons.Count > 0)
                Msg(result + "\n\nПричины:\n" + string.Join("\n", reasons.OrderByDescending(kv => kv.Value).Take(12).Select(kv => "• " + kv.Key + " — " + kv.Value)));
        }

        void OnXlsx(object s, RoutedEventArgs e)
        {
            if (table == null) return;
            SaveXlsx("Корпуса_секции.xlsx", new List<Report.Sheet> { SheetOf("Корпуса и секции", table) });
        }
    }
}
