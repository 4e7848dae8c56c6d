/*
 * A WPF window that compares a template of IFC property definitions from RAgr.Defs with the
 * selected parameter mapping file and shows each definition's Renga source and status in a grid.
 * On run, it registers missing properties in the project, assigns them to object types and appends
 * rows to the mapping file. Refresh rebuilds the Row list and the AgrTable together, because each
 * grid row points back to its Row through the hidden h_i column. The ready flag stops combo and
 * refresh events from calling Refresh before the constructor has finished.
 */
using Renga;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxtaTix {
  public partial class AgrPropsWindow : AgrWindow {
    RMap map; Dictionary<Guid, string> typeCls; AgrTable table; bool ready;
    /// <summary>
    /// One template definition with its Renga source, the label found in the current mapping file
    /// (empty means not mapped), and the object type ids the property should be assigned to.
    /// </summary>
    class Row { public AgrDef Def; public RSrc Src; public string Mapped = ""; public List<Guid> Types = new List<Guid>(); }
    List<Row> rows = new List<Row>();

    public AgrPropsWindow(RengaBridge bridge) {
      InitializeComponent();
      Init(bridge);
      FillMapCombo(mapCombo, "");
      chkNative.IsChecked = acfg.B("props_native", true);
      ready = true; Refresh();
    }
    void OnMapBrowse(object s, RoutedEventArgs e) { BrowseMapping(mapCombo); }
    void OnMapChanged(object s, RoutedEventArgs e) { if (ready) Refresh(); }
    void OnRefresh(object s, RoutedEventArgs e) { if (ready) Refresh(); }

    // типы объектов класса: по сопоставлению типов + здание/участок
    List<Guid> TypesOf(string cls) {
      var ids = typeCls.Where(kv => string.Equals(kv.Value, cls, StringComparison.OrdinalIgnoreCase))
                       .Select(kv => kv.Key).ToList();
      // Building and site ids are added even when the type map has no entry for them, and Distinct
      // removes the duplicate when it does.
      if (cls.Equals("IfcBuilding", StringComparison.OrdinalIgnoreCase)) ids.Add(RengaTypes.Building);
      if (cls.Equals("IfcSite", StringComparison.OrdinalIgnoreCase)) ids.Add(RengaTypes.Site);
      return ids.Distinct().ToList();
    }

    void Refresh() {
      string why; map = LoadMap(mapCombo, out why);
      typeCls = RAgr.TypeClasses(TypeMapPath());
      bool useNative = chkNative.IsChecked == true;

      rows = new List<Row>();
      foreach (var d in RAgr.Defs) {
        var r = new Row { Def = d, Types = TypesOf(d.Cls) };
        // Mapped is filled only when the mapping file already has this class and name, and its
        // length later decides whether the row counts as ok.
        if (map?.Get(d.Cls, d.Name) != null) r.Mapped = RAgr.Resolve(Project, map, d.Cls, d.Name).Label;
        var nat = useNative ? RAgr.Native(d.Cls, d.Name) : null;
        // With the native option on, a built-in Renga parameter or quantity is used: Item1 is its
        // id, and Item2 is "param" or, in any other case, it is named as a quantity. Otherwise the
        // source comes from Resolve without a mapping.
        if (nat != null)
          r.Src = new RSrc { Kind = nat.Item2, Id = nat.Item1,
            Name = nat.Item2 == "param" ? RengaParams.Name(nat.Item1) : RengaQty.Name(nat.Item1), Cls = d.Cls, IfcProp = d.Name };
        else r.Src = RAgr.Resolve(Project, null, d.Cls, d.Name);
        rows.Add(r);
      }

      // Columns are given as key, header and type triples, and h_i (the index into rows) and h_st
      // (the status) have empty headers.
      table = new AgrTable(
        "on", "✓", typeof(bool), "cls", "Класс IFC", typeof(string), "pset", "Набор", typeof(string),
        "prop", "Свойство", typeof(string), "type", "Тип", typeof(string),
        "src", "Источник в Renga", typeof(string), "types", "Типов объектов Renga", typeof(int),
        "file", "Сейчас в файле сопоставления", typeof(string),
        "state", "Результат", typeof(string), "h_i", "", typeof(int), "h_st", "", typeof(string));
      table.Editable.Add("on"); table.Widths["on"] = 40; table.Widths["src"] = "*"; table.Widths["file"] = 260;

      int missing = 0;
      for (int i = 0; i < rows.Count; i++) {
        var r = rows[i];
        bool ok = r.Mapped.Length > 0;
        if (!ok) missing++;
        // Unmapped rows start checked. The status is "ok" when mapped, "warning" when unmapped and
        // no object types were found, otherwise empty. For example, an unmapped property whose
        // class has 3 types is checked, shows "— нет" and has an empty status.
        table.Add(!ok, r.Def.Cls, r.Def.Pset, r.Def.Name, r.Def.Type, r.Src.Label, r.Types.Count,
          ok ? r.Mapped : "— нет", "", i, ok ? "ok" : (r.Types.Count == 0 ? "warning" : ""));
      }
      Bind(grid, table);
      string cur = CurMapPath(mapCombo);
      // The message covers three cases: no file, so a new one is made in Config.Dir; a file inside
      // the Renga install folder, so a copy is written to Config.Dir; or any other file, which is
      // appended in place next to a .bak.
      paramInfo.Text = (why.Length > 0 ? why + " " : "") +
        (cur.Length == 0 ? "Файл не выбран — будет создан новый: " + Path.Combine(Config.Dir, "export_attr_qto_pset_PELRANO.json") :
         RAgr.InInstallDir(cur, rb.InstallFolder) ? "Файл из папки Renga не меняется — дополненная копия запишется в " +
           Path.Combine(Config.Dir, "export_attr_qto_pset_PELRANO.json") :
         "Свойства будут дописаны в этот файл (рядом — резервная копия .bak)") +
        ". Типы объектов — по «" + Path.GetFileName(TypeMapPath()) + "».";
      summary.Text = "Свойств шаблона: " + rows.Count + " · есть в файле сопоставления: " + (rows.Count - missing) +
        " · не хватает: " + missing;
    }

    void SetAll(Func<DataRow, bool> f) { if (table != null) foreach (DataRow r in table.Dt.Rows) r["on"] = f(r); }
    void OnCheckAll(object s, RoutedEventArgs e) { SetAll(r => true); }
    void OnUncheckAll(object s, RoutedEventArgs e) { SetAll(r => false); }
    /// <summary>
    /// Checks every row whose status is not "ok", including the warning rows.
    /// </summary>
    void OnCheckMissing(object s, RoutedEventArgs e) { SetAll(r => Convert.ToString(r["h_st"], Inv) != "ok"); }

    void OnRun(object s, RoutedEventArgs e) {
      if (table == null) return;
      // Commits a pending checkbox edit so the DataTable holds the latest "on" values before they
      // are read.
      grid.CommitEdit(DataGridEditingUnit.Row, true);
      List<DataRow> bad = table.Dt.Rows.Cast<DataRow>().Where(r => r["on"] is bool v && v).ToList();
      if (bad.Count == 0) { Msg("Отметьте свойства."); return; }
      acfg.Set("props_native", chkNative.IsChecked == true); acfg.Save();

      string mapPath = CurMapPath(mapCombo);
      // The count in the question includes only rows whose source is neither param nor qty, that
      // is, properties that need creating.
      if (!Ask("Создать в проекте свойства (" +
          bad.Count(r => rows[(int)r["h_i"]].Src.Kind != "param" && rows[(int)r["h_i"]].Src.Kind != "qty") +
          "), назначить их типам объектов и дописать " + bad.Count + " строк в файл сопоставления?")) return;

      var pm = Project.PropertyManager;
      int made = 0, assigned = 0;
      var toAdd = new List<Tuple<string, string, string, Guid>>();
      try {
        using (var op = new ROp(Project)) {
          foreach (var r in bad) {
            var row = rows[(int)r["h_i"]];
            // An "agr" source is registered only if its id is not registered yet, and made counts
            // only new registrations. The kind is switched to "prop" so the assignment and mapping
            // steps below handle it.
            if (row.Src.Kind == "agr") {                  // регистрируем свойство
              if (!pm.IsPropertyRegistered(row.Src.Id)) {
                pm.RegisterProperty(row.Src.Id, new PropertyDescription { Name = row.Def.Name, Type = RAgr.PType(row.Def.Type) });
                made++;
              }
              row.Src.Kind = "prop";
            }
            if (row.Src.Kind == "prop")                   // назначаем каждому типу объектов класса
              foreach (var tg in row.Types) {
                // A failed assignment to one type is ignored so the other types still get the
                // property, and assigned counts only new assignments.
                try { if (!pm.IsPropertyAssignedToType(row.Src.Id, tg)) { pm.AssignPropertyToType(row.Src.Id, tg); assigned++; } }
                catch (Exception) { }
              }
            // Rows with any other source kind are left out of the mapping file.
            if (row.Src.Kind == "prop" || row.Src.Kind == "param" || row.Src.Kind == "qty")
              toAdd.Add(Tuple.Create(row.Def.Cls, row.Def.Pset, row.Def.Name, row.Src.Id));
          }
          // If an exception escapes before this point, the error is reported, the window is
          // refreshed and the mapping file is not written.
          op.Commit();
        }
      }
      catch (Exception ex) { Msg("Свойства не созданы: " + ex.Message); Refresh(); return; }

      string outFile; int added; string bak;
      // AddToMapping returns the path it actually wrote, which may differ from mapPath, and
      // reports the number of rows added and the backup path, where empty means none is shown.
      try { outFile = RAgr.AddToMapping(mapPath, rb.InstallFolder, toAdd, out added, out bak); }
      catch (Exception ex) { Msg("Свойства созданы, но файл сопоставления не записан: " + ex.Message); Refresh(); return; }
      // The written file becomes the current mapping and is added to the list only once, compared
      // case-insensitively.
      cfg.ParamMap = outFile;
      if (!cfg.ParamMaps.Contains(outFile, StringComparer.OrdinalIgnoreCase)) cfg.ParamMaps.Add(outFile);
      cfg.Save(); FillMapCombo(mapCombo, outFile);
      // Refresh runs after the combo is reloaded, so the statuses reflect the newly written file.
      Refresh();
      string report = "Создано свойств: " + made + " · назначений типам: " + assigned + " · добавлено в файл сопоставления: " + added +
        "\n\nФайл: " + outFile + (bak.Length > 0 ? "\nРезервная копия: " + Path.GetFileName(bak) : "") +
        "\n\nВыберите этот файл в Renga (Настройки экспорта IFC → файл сопоставления параметров) — тогда свойства попадут в IFC. " +
        "В «Проверке по IDS» он уже выбран.";
      Status("Создано: " + made + " · в файл добавлено: " + added, null);
      Msg(report);
    }

    void OnXlsx(object s, RoutedEventArgs e) {
      if (table == null) return;
      // Exports the grid's current table, including the check and status columns, as one sheet.
      SaveXlsx("Свойства_АГР.xlsx", new List<Report.Sheet> { AgrWindow.SheetOf("Свойства АГР", table) });
    }
  }
}
