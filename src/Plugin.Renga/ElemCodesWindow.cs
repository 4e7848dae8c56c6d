/*
 * Groups Renga model objects by IFC class, category and name, proposes an MSSK element code for
 * each group, lets the user correct the proposals in a table, and writes code and name into the
 * objects' properties. The constructor loads settings, the classifier and both mapping files.
 * OnFind builds the groups, Rematch scores candidates for them, and Fill turns them into table
 * rows. The rows hold the group's index in the groups list in the hidden h_i column, so every
 * handler reaches the objects through that list. OnWrite writes all ticked rows inside one Renga
 * operation and saves manual choices to the user dictionary for later matching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Renga;

namespace IxtaTix
{
   // Код и наименование МССК у элементов Renga — по файлу сопоставления свойств
   // и классификатору «Элементы» МССК 5.0.
   // Класс IFC объекта берётся из export_type.json (сопоставление типов объекта
   // классам IFC).
   public partial class ElemCodesWindow : AgrWindow
   {
      /// <summary>
      /// Frozen brushes are immutable and can be shared by all candidate items. In the candidate
      /// list BrOk marks dictionary hits or scores of 88 and above, BrWarn scores 62–87, and BrBad
      /// anything lower.
      /// </summary>
      static readonly Brush BrOk = Frozen(143, 214, 143), BrWarn = Frozen(243, 197, 83), BrBad = Frozen(255, 143, 122);
      static Brush Frozen(byte r, byte g, byte b)
      {
         var br = new SolidColorBrush(Color.FromRgb(r, g, b));
         br.Freeze();
         return br;
      }
      // Группы по классу, категории и имени
      class Grp { public string Cls = "", Category = "", Name = "", Norm = ""; public List<int> Ids = new List<int>(); public HashSet<string> Cur = new HashSet<string>(); public List<CodeMatch> Matches = new List<CodeMatch>(); }
      // Вариант кода в списке справа
      public class Cand { public string Code { get; set; } public string Name { get; set; } public string Pct { get; set; } public Brush PctBrush { get; set; } }
      /// <summary>
      /// Rows point into this list by position (h_i), so it must only be replaced together with a
      /// table rebuild; OnFind does that through Rematch and Fill.
      /// </summary>
      List<Grp> groups = new List<Grp>();
      List<MsskCode> cls;
      Dictionary<string, string> userDict;
      RMap map;
      Dictionary<Guid, string> typeCls;
      AgrTable table;
      /// <summary>
      /// ready becomes true at the end of the constructor, so control events raised while the
      /// window is set up do not reload the mapping or filter early. quiet is raised while the code
      /// itself writes cells, so OnCellChanged ignores those writes.
      /// </summary>
      bool ready, quiet;
      /// <summary>
      /// Resolved property sources keyed by "class|property", ignoring case; they depend on the
      /// current mapping, so LoadMap empties this cache whenever the mapping is reloaded.
      /// </summary>
      readonly Dictionary<string, RSrc> srcCache = new Dictionary<string, RSrc>(StringComparer.OrdinalIgnoreCase);

      // Классы, для которых не ищем код
      static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "IfcSpace", "IfcBuildingStorey", "IfcSite", "IfcBuilding", "IfcProject",
        "IfcGrid", "IfcAnnotation", "IfcOpeningElement", "IfcMaterial", "IfcMaterialLayerSet" };

      /// <summary>
      /// Init(bridge) runs before any acfg setting is read. A saved classifier path is loaded
      /// without error messages, and if that leaves cls null the built-in list is used. ready is
      /// set before LoadMap, so later mapping-combo changes are handled by OnMapChanged.
      /// </summary>
      public ElemCodesWindow(RengaBridge bridge)
      {
         InitializeComponent(); Init(bridge);
         userDict = acfg.Map("elcodes_dict");
         FillMapCombo(mapCombo, "");
         chkOverwrite.IsChecked = acfg.B("elcodes_overwrite", false);
         chkOnlyEmpty.IsChecked = acfg.B("elcodes_only_empty", false);
         chkSel.IsChecked = SelectedIds().Length > 0;

         string p = acfg.S("elcodes_cls", "");
         if (p.Length > 0 && System.IO.File.Exists(p)) LoadCls(p, true);
         if (cls == null) UseBuiltin();

         typeCls = RAgr.TypeClasses(TypeMapPath());
         ready = true;
         LoadMap();
         UpdateDictInfo();
      }

      // ----- Источники записи --------------------------------------------

      // Источник свойства — по файлу сопоставления свойств, с кэшем
      RSrc Src(string ifc, string prop)
      {
         // For example, Src("IfcWall", "RUS_MSSK_Element_Code") resolves once under the key
         // "IfcWall|RUS_MSSK_Element_Code" and is then reused until the next LoadMap.
         string k = ifc + "|" + prop;
         RSrc s;
         if (!srcCache.TryGetValue(k, out s)) srcCache[k] = s = RAgr.Resolve(Project, map, ifc, prop);
         return s;
      }
      RSrc SCode(string ifc) { return Src(ifc, "RUS_MSSK_Element_Code"); }
      RSrc SName(string ifc) { return Src(ifc, "RUS_MSSK_Element_Name"); }

      void OnMapBrowse(object s, RoutedEventArgs e) { BrowseMapping(mapCombo); }
      void OnMapChanged(object s, RoutedEventArgs e) { if (ready) LoadMap(); }
      void LoadMap()
      {
         string note;
         map = LoadMap(mapCombo, out note);
         // The cache is cleared before the check below, so the four classes are resolved against
         // the newly loaded mapping rather than the old one.
         srcCache.Clear();
         // Проверка, есть ли свойство кода в файле сопоставления для основных классов
         string[] cs = { "IfcWall", "IfcSlab", "IfcDoor", "IfcWindow" };
         List<string> missing = cs.Where(c => !SCode(c).Mapped).ToList();
         // Distinct labels are shown, so if all four classes map to the same property the text
         // names it only once.
         paramInfo.Text = (note.Length > 0 ? note + " " : "") +
            "Код → " + string.Join("; ", cs.Select(c => SCode(c).Label).Distinct()) +
            ", наименование → " + string.Join("; ", cs.Select(c => SName(c).Label).Distinct()) +
            " (для каждого класса IFC — по файлу сопоставления)" +
            (missing.Count > 0
               ? ".  ⚠ Нет в файле сопоставления для " + string.Join(", ", missing) +
                 " — в IFC не попадёт; добавьте кнопкой «Свойства АГР»."
               : "");
      }

      void UseBuiltin()
      {
         cls = RoomCodesCore.BuiltinElements();
         clsInfo.Text = "Встроенный: МССК 5.0, лист «Элементы» — " + cls.Count + " кодов (материалы не используются)";
      }
      void LoadCls(string path, bool quietErr = false)
      {
         // On failure cls keeps its previous value (null at startup, which makes the constructor
         // fall back to the built-in list), and the path is stored in settings only after a
         // successful load.
         try
         {
            cls = RoomCodesCore.LoadElementsXlsx(path);
            clsInfo.Text = System.IO.Path.GetFileName(path) + ", лист «Элементы» — " + cls.Count + " кодов";
            clsInfo.ToolTip = path;
            acfg.Set("elcodes_cls", path); acfg.Save();
         }
         catch (Exception ex) { if (!quietErr) Msg("Не удалось прочитать классификатор: " + ex.Message); }
      }
      void OnLoadCls(object s, RoutedEventArgs e)
      {
         var dlg = new OpenFileDialog { Title = "Классификатор МССК (XLSX)", Filter = "Excel (*.xlsx)|*.xlsx" };
         if (dlg.ShowDialog(this) != true) return;
         LoadCls(dlg.FileName);
         // Existing groups are rescored against the new classifier; with no groups yet there is
         // nothing to refresh.
         if (groups.Count > 0) Rematch();
      }
      void OnBuiltinCls(object s, RoutedEventArgs e)
      {
         UseBuiltin(); clsInfo.ToolTip = null;
         acfg.Set("elcodes_cls", ""); acfg.Save();
         if (groups.Count > 0) Rematch();
      }

      void UpdateDictInfo()
      {
         dictInfo.Text = "Словарь соответствий: " + userDict.Count + " записей (" +
            System.IO.Path.Combine(Config.Dir, "agr.json") + ")";
      }

      // Подготовка имени элемента к сопоставлению: «Стена перегородочная 150 мм
      // ПГ+МПФ-Б+ПГ-И-Н» → «Стена перегородочная ПГ+МПФ-Б+ПГ-И-Н» (размеры
      // и ':' отбрасываются)
      static string Clean(string name)
      {
         // Sizes are digit/point/comma runs followed by a unit: "Плита 200 мм: тип А" becomes
         // "Плита   тип А" after the colon is replaced and the ends trimmed; inner spaces are left
         // for normalization. A null name gives "".
         return Regex.Replace(name ?? "", @"[\d.,]+\s*(мм|м|mm)\b", " ").Replace(":", " ").Trim();
      }

      // ----- Сбор объектов -----------------------------------------------

      void OnFind(object s, RoutedEventArgs e)
      {
         if (Project == null) { Msg("Откройте проект Renga."); return; }
         // The mapping and the type-to-class table are reread on each search, so changes to those
         // files take effect without reopening the window.
         LoadMap();                                     // свойства читаются из файла сопоставления
         typeCls = RAgr.TypeClasses(TypeMapPath());
         if (typeCls.Count == 0)
         { Msg("Не найден файл сопоставления типов IFC Renga (export_type.json) — по нему определяется класс IFC объекта."); return; }

         Status("Сбор объектов…", 0.2);
         var sel = chkSel.IsChecked == true ? new HashSet<int>(SelectedIds()) : null;
         if (sel != null && sel.Count == 0)
         { Msg("В Renga ничего не выбрано — выберите объекты или снимите галочку «Только выбранные»."); return; }

         var dict = new Dictionary<string, Grp>();
         int noClass = 0;
         foreach (IModelObject o in RAgr.Objects(Project))
         {
            try
            {
               if (sel != null && !sel.Contains(o.Id)) continue;
               string c;
               // Objects whose type has no IFC class are not grouped; levels are left out of the
               // count.
               if (!typeCls.TryGetValue(o.ObjectType, out c)) { if (o.ObjectType != RengaTypes.Level) noClass++; continue; }
               if (Skip.Contains(c)) continue;
               string code = RAgr.Read(o, SCode(c));
               // With "only empty" on, objects that already carry a code are left out entirely, so
               // they appear neither in groups nor in "Сейчас в модели".
               if (chkOnlyEmpty.IsChecked == true && code.Length > 0) continue;
               string cat = RAgr.Category(o), name = (o.Name ?? "").Trim();
               // The class is upper-cased so classes differing only in case share a group, while
               // category and name must match exactly; for example "IFCWALL|Стены|Стена 200 мм".
               string key = c.ToUpperInvariant() + "|" + cat + "|" + name;
               Grp g;
               // Norm is computed once from the cleaned name and later serves as the
               // user-dictionary key when a manual choice is saved.
               if (!dict.TryGetValue(key, out g)) dict[key] = g = new Grp { Cls = c, Category = cat, Name = name, Norm = RoomCodesCore.Normalize(Clean(name)) };
               g.Ids.Add(o.Id);
               if (code.Length > 0) g.Cur.Add(code);
            }
            catch (Exception) { }
         }

         // Sorting happens before Fill, so each row's h_i is the group's position in this sorted
         // order.
         groups = dict.Values.OrderBy(g => g.Category, StringComparer.CurrentCultureIgnoreCase)
                             .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
         Rematch();
         Status("Объектов: " + groups.Sum(g => g.Ids.Count) + ", групп: " + groups.Count, 1);
      }

      void Rematch()
      {
         // Each group is matched by its size-free name together with its category, within its IFC
         // class, using both the classifier and the user dictionary.
         foreach (Grp g in groups)
            // имя без размеров + категория
            g.Matches = RoomCodesCore.MatchElement(
               new[] { Clean(g.Name), g.Category }, g.Cls, cls, userDict, 12);
         Fill();
      }

      /// <summary>
      /// For example 95 gives "ok", 70 gives "warning" and 40 gives "error"; the same 88 and 62
      /// limits are used in Fill and ShowCands.
      /// </summary>
      static string St(int score) { return score >= 88 ? "ok" : score >= 62 ? "warning" : "error"; }

      // ----- Таблица ------------------------------------------------------

      void Fill()
      {
         // h_i (group index) and h_st (status for filtering and summary) are helper columns; only
         // "on" and "code" are editable by the user.
         table = new AgrTable("on", "✓", typeof(bool),
            "name", "Объект", typeof(string), "cat", "Категория", typeof(string),
            "ifc", "Класс IFC", typeof(string), "cnt", "Кол-во", typeof(int),
            "code", "Код МССК", typeof(string), "mssk", "Наименование МССК", typeof(string),
            "pct", "Совпадение", typeof(string), "cur", "Сейчас в модели", typeof(string),
            "state", "Результат", typeof(string), "h_i", "", typeof(int), "h_st", "", typeof(string));
         table.Editable.Add("on"); table.Editable.Add("code");
         table.Widths["on"] = 40; table.Widths["name"] = "*"; table.Widths["cat"] = 130;
         table.Widths["ifc"] = 140; table.Widths["cnt"] = 72; table.Widths["code"] = 130;
         table.Widths["mssk"] = 240; table.Widths["pct"] = 110; table.Widths["cur"] = 130; table.Widths["state"] = 160;

         // quiet stays raised while rows are added, so building the table never triggers the
         // manual-edit logic.
         quiet = true;
         for (int i = 0; i < groups.Count; i++)
         {
            Grp g = groups[i];
            CodeMatch mt = g.Matches.FirstOrDefault();
            int sc = mt != null ? mt.Score : 0;
            // Only the top candidate counts: a score of 88 or more ticks the row, 62 or more fills
            // code and name, and lower leaves them empty. For example score 75 shows the code
            // unticked with status "warning", while no candidate at all shows "—" and "error".
            table.Add(sc >= 88,
               g.Name, g.Category, g.Cls, g.Ids.Count,
               mt != null && sc >= 62 ? mt.Item.Code : "",
               mt != null && sc >= 62 ? mt.Item.Name : "",
               mt == null ? "—" : sc + " %" + (mt.Source == "словарь" ? " · словарь" : ""),
               string.Join(", ", g.Cur),
               "", i, mt == null ? "error" : St(sc));
         }
         quiet = false;

         // A new DataTable is made on each Fill, so the handler is attached to the fresh table
         // each time.
         table.Dt.ColumnChanged += OnCellChanged;
         Bind(grid, table);
         ApplyFilter();
         btnWrite.IsEnabled = groups.Count > 0;
         UpdateSummary();
      }

      void UpdateSummary()
      {
         if (table == null) return;
         int ok = 0, check = 0, none = 0;
         foreach (DataRow r in table.Dt.Rows)
         {
            string st = Convert.ToString(r["h_st"], Inv);
            // Any status other than "ok" or "warning", including an empty one, is counted as not
            // found.
            if (st == "ok") ok++; else if (st == "warning") check++; else none++;
         }
         summary.Text = "Групп: " + table.Dt.Rows.Count + " · уверенно: " + ok + " · проверить: " + check +
            " · не найдено: " + none + " · объектов: " + groups.Sum(g => g.Ids.Count);
         fOk.Content = "Уверенно " + ok; fCheck.Content = "Проверить " + check; fNone.Content = "Не найдено " + none;
      }

      void OnCellChanged(object s, DataColumnChangeEventArgs e)
      {
         if (quiet || e.Column.ColumnName != "code") return;
         // The handler writes back into the same row, which would raise ColumnChanged again; quiet
         // blocks that and the finally clause always lowers it.
         quiet = true;
         try
         {
            DataRow r = e.Row;
            // Whitespace is collapsed, trimmed and upper-cased, and the "ЭЛ" prefix is added if
            // missing: "  ab   12 " becomes "ЭЛ AB 12". The result must equal a classifier code
            // exactly to be accepted.
            string code = Regex.Replace(Convert.ToString(r["code"], Inv) ?? "", @"\s+", " ").Trim().ToUpperInvariant();
            if (code.Length > 0 && !code.StartsWith("ЭЛ", StringComparison.Ordinal)) code = "ЭЛ " + code;
            MsskCode hit = cls.FirstOrDefault(c => c.Code == code);
            r["code"] = code;
            // A code not in the classifier is kept but the row is unticked and marked "error"; the
            // "вручную" mark means OnWrite will store it in the dictionary if the row is ticked
            // again.
            r["mssk"] = hit?.Name ?? (code.Length > 0 ? "нет в классификаторе" : "");
            r["pct"] = "вручную";
            r["on"] = hit != null;
            r["h_st"] = hit != null ? "ok" : "error";
            UpdateSummary();
         }
         finally { quiet = false; }
      }

      /// <summary>
      /// Callers update the summary themselves after assigning, as OnPickCandidate does once after
      /// its loop.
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
         // The first checked filter wins; with none checked the filter is empty and all rows are
         // shown.
         string st = fOk.IsChecked == true ? "ok" : fCheck.IsChecked == true ? "warning" : fNone.IsChecked == true ? "error" : "";
         table.Dt.DefaultView.RowFilter = st.Length == 0 ? "" : "h_st = '" + st + "'";
      }

      // ----- Панель выбора кода (как в окне помещений) --------------------

      List<DataRow> SelRows() { return grid.SelectedItems.OfType<DataRowView>().Select(v => v.Row).ToList(); }

      void OnRowSelected(object s, SelectionChangedEventArgs e)
      {
         List<DataRow> rows = SelRows();
         // While the search box has text the list keeps the search results; it is cleared only
         // when no row is selected.
         if (rows.Count == 0 || searchBox.Text.Trim().Length > 0) { if (rows.Count == 0) candList.ItemsSource = null; return; }
         ShowCands(groups[(int)rows[0]["h_i"]].Matches);
      }
      /// <summary>
      /// The IFC class is appended after the "  ·  " separator in Code, and OnPickCandidate splits
      /// on exactly that separator to get the bare code back. Sources "код" and "есть в имени" show
      /// no percentage.
      /// </summary>
      void ShowCands(List<CodeMatch> ms)
      {
         candList.ItemsSource = ms.Select(m => new Cand
         {
            Code = m.Item.Code + (m.Item.Ifc.Length > 0 ? "  ·  " + m.Item.Ifc : ""),
            Name = m.Item.Name,
            Pct = m.Source == "словарь" ? "словарь" : m.Source == "код" || m.Source == "есть в имени" ? "" : m.Score + " %",
            PctBrush = m.Source == "словарь" || m.Score >= 88 ? BrOk : m.Score >= 62 ? BrWarn : BrBad
         }).ToList();
      }
      void OnSearch(object s, TextChangedEventArgs e)
      {
         if (!ready) return;
         string q = searchBox.Text.Trim();
         // Clearing the search restores the selected row's own candidates; OnRowSelected does not
         // use its arguments, so nulls are passed.
         if (q.Length == 0) { OnRowSelected(null, null); return; }
         List<DataRow> rows = SelRows();
         string ifc = rows.Count > 0 ? groups[(int)rows[0]["h_i"]].Cls : "";
         List<CodeMatch> ms = RoomCodesCore.Search(q, false, cls, 60);
         // OrderBy is stable, so candidates of the selected row's IFC class move to the top in
         // their original order before the first 30 are taken.
         ShowCands(ms.OrderBy(m => string.Equals(m.Item.Ifc, ifc, StringComparison.OrdinalIgnoreCase) ? 0 : 1).Take(30).ToList());
      }
      void OnPickCandidate(object s, MouseButtonEventArgs e)
      {
         Cand c = candList.SelectedItem as Cand;
         if (c == null) return;
         string code = c.Code.Split(new[] { "  ·  " }, StringSplitOptions.None)[0];
         MsskCode hit = cls.FirstOrDefault(x => x.Code == code);
         List<DataRow> rows = SelRows();
         if (hit == null || rows.Count == 0) { Status("Выделите строки слева, затем дважды щёлкните вариант"); return; }
         // One double-click assigns the code to every selected row, each marked as a manual
         // choice.
         foreach (DataRow r in rows) Assign(r, hit);
         UpdateSummary();
         Status("Назначено «" + hit.Code + " " + hit.Name + "» строкам: " + rows.Count);
      }
      void OnSelectRenga(object s, RoutedEventArgs e)
      {
         // Selects in Renga every object of every selected group.
         SelectInRenga(SelRows().SelectMany(r => groups[(int)r["h_i"]].Ids));
      }

      // ----- Запись --------------------------------------------------------

      void OnWrite(object s, RoutedEventArgs e)
      {
         if (table == null) return;
         // Commits a cell still being edited, so a code typed just before pressing the button is
         // in the DataTable when ticked rows are collected.
         grid.CommitEdit(DataGridEditingUnit.Row, true);
         List<DataRow> tick = table.Dt.Rows.Cast<DataRow>().Where(r => r["on"] is bool on && on &&
            Convert.ToString(r["code"], Inv).Length > 0).ToList();
         if (tick.Count == 0) { Msg("Нет отмеченных строк с кодом."); return; }
         bool overwrite = chkOverwrite.IsChecked == true;
         acfg.Set("elcodes_overwrite", overwrite);
         acfg.Set("elcodes_only_empty", chkOnlyEmpty.IsChecked == true);
         RememberMapping(mapCombo);
         // Reloading here makes the write use the property names from the current mapping file and
         // starts with an empty source cache.
         LoadMap();   // имена свойств — из файла сопоставления
         int total = tick.Sum(r => groups[(int)r["h_i"]].Ids.Count);
         if (Ask("Записать коды МССК в " + total + " объектов (" + tick.Count + " групп)?" +
            (overwrite ? "\nЗаполненные значения будут перезаписаны." : "\nУже заполненные коды не меняются.")) != true) return;

         int done = 0, skipped = 0, bad = 0;
         var reasons = new Dictionary<string, int>();
         IModelObjectCollection mc = Project.Model.GetObjects();
         try
         {
            using (var op = new ROp(Project))
            {
               foreach (DataRow r in tick)
               {
                  Grp g = groups[(int)r["h_i"]];
                  string code = Convert.ToString(r["code"], Inv), mskName = Convert.ToString(r["mssk"], Inv);
                  RSrc srcCode = SCode(g.Cls), srcName = SName(g.Cls);
                  // Код и наименование МССК у элемента — парой
                  int dOk = 0, dSk = 0, dEr = 0;
                  // Each object gets code and name as a pair; an object is skipped only when it
                  // already has a different code and overwriting is off, while an equal code is
                  // simply written again.
                  foreach (int id in g.Ids)
                  {
                     IModelObject o = mc.GetById(id);
                     string cur = RAgr.Read(o, srcCode);
                     if (cur.Length > 0 && cur != code && !overwrite) { dSk++; continue; }
                     string err = RAgr.Write(Project, o, srcCode, code);
                     // The name is written only when it is a real classifier name, not the "нет в
                     // классификаторе" marker or empty.
                     string err2 = mskName.Length > 0 && mskName != "нет в классификаторе" ? RAgr.Write(Project, o, srcName, mskName) : null;
                     if (err == null && err2 == null) dOk++;
                     else { dEr++; foreach (string x in new[] { err, err2 }.Where(x => x != null)) reasons[x] = reasons.TryGetValue(x, out int z) ? z + 1 : 1; }
                  }
                  done += dOk; skipped += dSk; bad += dEr;
                  r["state"] = "записано " + dOk + (dSk > 0 ? ", оставлено " + dSk : "") + (dEr > 0 ? ", ошибок " + dEr : "");
                  // «Вручную» запоминается — точный ответ пользователя на следующий раз
                  if (Convert.ToString(r["pct"], Inv) == "вручную")
                     userDict[RoomCodesCore.ElemKey(g.Cls, g.Norm)] = code;
               }
               // All groups are written in one Renga operation that is committed only after the
               // loop; an exception anywhere goes to the catch below, clears the row results and
               // skips saving the dictionary.
               op.Commit();
            }
         }
         catch (Exception ex)
         {
            foreach (DataRow r in tick) r["state"] = ""; // операция отменена
            LoadMap(); Msg("Запись не выполнена: " + ex.Message); return;
         }

         // The dictionary is saved with values boxed to object, as the settings store expects.
         acfg.Set("elcodes_dict", userDict.ToDictionary(k => k.Key, k => (object)k.Value)); acfg.Save();
         UpdateDictInfo();
         LoadMap();   // сброс кэша свойств после записи

         string result = "Записано: " + done + " · оставлено (код уже был): " + skipped + " · не удалось: " + bad;
         Status(result);
         if (reasons.Count > 0)
            Msg(result + "\n\nПричины:\n" + string.Join("\n", reasons.OrderByDescending(kv => kv.Value)
               .Take(12).Select(kv => "• " + kv.Key + " — " + kv.Value)));
      }

      void OnClearDict(object s, RoutedEventArgs e)
      {
         // An empty dictionary is left alone without asking.
         if (userDict.Count == 0 || Ask("Очистить словарь (" + userDict.Count + " записей)?") != true) return;
         userDict.Clear(); acfg.Set("elcodes_dict", new Dictionary<string, object>()); acfg.Save();
         // Rematching drops matches that came only from the cleared dictionary.
         UpdateDictInfo(); if (groups.Count > 0) Rematch();
      }

      void OnXlsx(object s, RoutedEventArgs e)
      {
         if (table == null) return;
         // Exports the current table as one sheet under a fixed file name.
         SaveXlsx("Коды_МССК_элементов.xlsx", new List<Report.Sheet>
         { SheetOf("Коды МССК элементов", table) });
      }
   }
}
