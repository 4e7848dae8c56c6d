/*
 * Gathers ТЭП values from the open Renga project and chosen IFC files, compares them with values
 * read from an XML file, and can write selected values back into that XML. The constructor
 * restores the model list, the XML path and the options from acfg. OnRun passes the checked models
 * to RTep.Run and the collected spaces to TepCore.Compute, keeping inp and res. It then rebuilds
 * four tables: indicators against the XML, apartments, a split by building/section/floor, and all
 * spaces. The rows of the apartment and space tables map back to Renga objects through inp.Ids,
 * and the ready flag stops redraws until construction has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace IxtaTix {
	/// <summary>Окно подсчётов ТЭП: собрать из открытого проекта и сверить с XML на сайте САПР АГР.</summary>
	public partial class TepWindow : AgrWindow {
		/// <summary>
		/// Parallel lists: index i in models matches index i in modelChecks, and AddModel is the
		/// only place that appends to them, so it keeps them aligned; the Where((m, i) …)
		/// selections depend on this.
		/// </summary>
		private readonly List<RTepModel> models = new();
		private readonly List<System.Windows.Controls.CheckBox> modelChecks = new();
		/// <summary>
		/// An empty string means no XML is loaded; code tests Length rather than null.
		/// </summary>
		private string xmlPath = "";
		/// <summary>
		/// Null until a run succeeds; the tables then show placeholders or empty grids.
		/// </summary>
		private TepResult? res;
		/// <summary>
		/// Indicator key to value read from the XML, or null when no XML is loaded or it failed to
		/// parse.
		/// </summary>
		private Dictionary<string, double?>? xmlVals;
		/// <summary>
		/// Kept from the last run for its Ids map, which IdsOf uses to select spaces back in Renga.
		/// </summary>
		private RTepInput? inp;
		/// <summary>
		/// Rebuilt on every Show call and reused by OnWrite (tepT) and OnXlsx; aptT, splitT and
		/// spaceT stay null until the first run.
		/// </summary>
		private AgrTable tepT, aptT, splitT, spaceT;
		/// <summary>
		/// Filter and option handlers may fire while the constructor is still setting state; they
		/// skip redraws until this is true.
		/// </summary>
		private bool ready;

		/// <summary>
		/// The host project is always added first and checked. Saved IFC paths that still exist are
		/// added after it, checked only if listed in tep_models_on (case-insensitive).
		/// </summary>
		public TepWindow(RengaBridge bridge) {
			InitializeComponent();
			Init(bridge);
			FillMapCombo(mapCombo, "");
			// Falls back to a fixed title when the project name is empty.
			AddModel(new RTepModel { Title = rb.ProjectName.Length > 0 ? rb.ProjectName : "Текущий проект" }, true);
			var on = new HashSet<string>(acfg.List("tep_models_on"), StringComparer.OrdinalIgnoreCase);
			// Paths whose files no longer exist are dropped here; the next OnAddIfc rewrites
			// tep_ifc from the list, so they also leave the settings then.
			foreach (var ifc in acfg.List("tep_ifc").Where(File.Exists))
				AddModel(new RTepModel { Title = Path.GetFileNameWithoutExtension(ifc), Path = ifc }, on.Contains(ifc));
			UpdateModelsBtn();
			chkAreaRenga.IsChecked = acfg.B("tep_area_renga", false);
			var saved = acfg.S("tep_xml", "");
			if (File.Exists(saved)) LoadXml(saved);
			ready = true;
			ShowTep();
		}

		private void AddModel(RTepModel m, bool on)
		{
			// The label shows the title plus either the host marker or the full IFC path, so
			// models with the same title stay distinguishable.
			var cb = new System.Windows.Controls.CheckBox { Content = m.Title + "  ·  " + (m.Host ? "проект Renga" : "IFC " + m.Path), Margin = new System.Windows.Thickness(0, 2, 0, 2), IsChecked = on };
			cb.Checked += (_, _) => UpdateModelsBtn();
			cb.Unchecked += (_, _) => UpdateModelsBtn();
			models.Add(m); modelChecks.Add(cb);
			modelsPanel.Children.Add(cb);
		}

		private void UpdateModelsBtn()
		{
			// Example summaries: none checked gives "Модели не выбраны"; six of nine gives
			// "Выбрано 6 из 9: " followed by the first four titles and an ellipsis.
			var sel = models.Where((m, i) => modelChecks[i].IsChecked == true).ToList();
			modelsBtn.Content = sel.Count == 0 ? "Модели не выбраны"
				: sel.Count == 1 ? sel[0].Title + (sel[0].Host ? "  ·  проект Renga" : "  ·  IFC")
				: "Выбрано " + sel.Count + " из " + models.Count + ": " + string.Join(", ", sel.Take(4).Select(m => m.Title)) + (sel.Count > 4 ? "…" : "");
		}

		private void OnModelsDrop(object s, System.Windows.RoutedEventArgs e) { modelsPop.IsOpen = !modelsPop.IsOpen; }

		/// <summary>
		/// Only visible checkboxes are changed, so "all" and "none" act on the rows that match the
		/// current filter.
		/// </summary>
		private void SetModels(Func<RTepModel, bool> f)
		{
			for (var i = 0; i < models.Count; i++)
				if (modelChecks[i].Visibility == System.Windows.Visibility.Visible) modelChecks[i].IsChecked = f(models[i]);
		}
		private void OnModelsAll(object s, System.Windows.RoutedEventArgs e) { SetModels(_ => true); }
		private void OnModelsNone(object s, System.Windows.RoutedEventArgs e) { SetModels(_ => false); }
		/// <summary>
		/// Unlike SetModels this ignores the filter and sets every checkbox, leaving only host
		/// models checked.
		/// </summary>
		private void OnModelsHost(object s, System.Windows.RoutedEventArgs e) { for (var i = 0; i < models.Count; i++) modelChecks[i].IsChecked = models[i].Host; }
		private void OnModelsFilter(object s, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Case-insensitive substring match on the title; an empty query shows every model.
			var q = (modelsFilter.Text ?? "").Trim().ToLowerInvariant();
			for (var i = 0; i < models.Count; i++)
				modelChecks[i].Visibility = q.Length == 0 || models[i].Title.ToLowerInvariant().Contains(q) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		}

		private void OnAddIfc(object s, System.Windows.RoutedEventArgs e)
		{
			// Closes the popup so it does not stay over the file dialog.
			modelsPop.IsOpen = false;
			var dlg = new OpenFileDialog { Title = "IFC других корпусов / разделов", Filter = "IFC (*.ifc)|*.ifc",
				Multiselect = true };
			if (!string.IsNullOrEmpty(cfg.LastDir) && Directory.Exists(cfg.LastDir)) dlg.InitialDirectory = cfg.LastDir;
			if (dlg.ShowDialog(this) != true) return;
			// Paths already in the list are skipped (case-insensitive), so nothing is added twice;
			// new ones start checked.
			foreach (var f in dlg.FileNames)
				if (!models.Any(m => string.Equals(m.Path, f, StringComparison.OrdinalIgnoreCase)))
					AddModel(new RTepModel { Title = Path.GetFileNameWithoutExtension(f), Path = f }, true);
			// The remembered folder is taken from the first chosen file.
			cfg.LastDir = Path.GetDirectoryName(dlg.FileNames[0]); cfg.Save();
			// Stores every IFC path, checked or not; which ones are checked is saved only in
			// OnRun.
			acfg.Set("tep_ifc", models.Where(m => !m.Host).Select(m => m.Path).ToList());
			acfg.Save();
			UpdateModelsBtn();
		}
		private void OnMapBrowse(object s, System.Windows.RoutedEventArgs e) { BrowseMapping(mapCombo); }

		private void OnXmlBrowse(object s, System.Windows.RoutedEventArgs e)
		{
			var dlg = new OpenFileDialog { Title = "XML АГР (ArchitecturalUrbanPlanningSolution)",
				Filter = "XML (*.xml)|*.xml|Все файлы|*.*" };
			// Starts in the folder of the current XML, otherwise in the last used folder.
			var dir = xmlPath.Length > 0 ? Path.GetDirectoryName(xmlPath) : cfg.LastDir;
			if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.InitialDirectory = dir;
			if (dlg.ShowDialog(this) != true) return;
			LoadXml(dlg.FileName);
			ShowTep();
		}
		private void OnXmlOpen(object s, System.Windows.RoutedEventArgs e)
		{
			if (!File.Exists(xmlPath)) { Msg("Сначала выберите XML."); return; }
			// Opens the file with the shell's associated program.
			try { Process.Start(new ProcessStartInfo(xmlPath) { UseShellExecute = true }); } catch (Exception ex) { Msg("Не удалось открыть: " + ex.Message); }
		}

		/// <summary>
		/// Does not redraw; callers call ShowTep. On any failure the XML state is cleared, so the
		/// table shows no XML column values and the write button is disabled.
		/// </summary>
		private void LoadXml(string path)
		{
			try {
				// The detected encoding is ignored here; OnWrite reads it again to keep it when
				// saving.
				var text = TepCore.ReadFile(path, out _);
				xmlVals = TepCore.ReadXml(text);
				xmlPath = path; xmlBox.Text = path;
				acfg.Set("tep_xml", path); acfg.Save();
				Status("XML прочитан: " + Path.GetFileName(path));
			} catch (Exception ex) { xmlVals = null; xmlPath = ""; xmlBox.Text = ""; Msg("Не удалось прочитать XML: " + ex.Message); }
		}

		private void OnRun(object s, System.Windows.RoutedEventArgs e)
		{
			var selected = models.Where((m, i) => modelChecks[i].IsChecked == true).ToList();
			// The host model needs an open Renga project; IFC-only runs do not.
			if (selected.Count == 0) { Msg("Отметьте хотя бы одну модель."); return; }
			if (selected.Any(m => m.Host) && Project == null) { Msg("Откройте проект Renga."); return; }
			var map = CurMapPath(mapCombo);
			RememberMapping(mapCombo);
			var areaRenga = chkAreaRenga.IsChecked == true;
			// Saves only the IFC paths of checked models, matching how the constructor restores
			// the checked state.
			acfg.Set("tep_models_on", selected.Where(m => !m.Host).Select(m => m.Path).ToList());
			acfg.Set("tep_area_renga", areaRenga);
			acfg.Save();
			// The button is re-enabled in finally, so a failed run does not leave it disabled.
			btnRun.IsEnabled = false;
			try {
				// The progress callback forwards each message and fraction to the status line.
				inp = RTep.Run(rb, TypeMapPath(), map, selected, areaRenga, (msg, f) => Status(msg, f));
				var spaces = inp.Spaces;
				res = TepCore.Compute(spaces, inp.Civil, inp.Site);
				// Each note is inserted at index 0, so the last inserted shows first: zero area,
				// no spaces, no mapping, empty RUS_Name, augmented properties, Renga area, then
				// Compute's own notes. This one sums the areas of spaces that took their area from
				// Renga.
				if (inp.FromRenga > 0) res.Notes.Insert(0,
					"Правило «площадь Renga»: RUS_Area пуст у " + inp.FromRenga + " пом. — взята площадь пола помещения Renga (" +
					spaces.Where(x => x.AreaFromRenga).Sum(x => x.Area).ToString("#,0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) +
					" м²) — в таблице ТЭП отдельный столбец. Сайт по IFC такие помещения не посчитает, пока RUS_Area пуст.");
				// Distinct removes property names reported more than once.
				if (inp.Augmented.Count > 0) res.Notes.Insert(0,
					"Этих свойств нет в файле сопоставления — взяты из свойств Renga с тем же именем, но в IFC (и на сайт) они не попадут: " +
					string.Join("; ", inp.Augmented.Distinct()) + ". Добавьте их в файл кнопкой «Свойства АГР».");
				// Помещения есть, но RUS-свойств не получено — частая причина «нули везде»
				if (spaces.Count > 0) {
					if (spaces.All(x => x.RusName.Length == 0))
						res.Notes.Insert(0, "У всех помещений пуст RUS_Name — файл сопоставления не выгружает его (или он пуст в модели). Проверьте файл сопоставления или кнопку «Свойства АГР».");
				}
				if (map.Length == 0) res.Notes.Insert(0, "Файл сопоставления не выбран: свойства RUS_… читаются из свойств Renga с такими же именами.");
				if (spaces.Count == 0) res.Notes.Insert(0, "В выбранных моделях нет помещений (IfcSpace).");
				if (spaces.Count > 0) {
					if (spaces.All(x => x.Area <= 0))
						res.Notes.Insert(0, "У всех помещений пуст RUS_Area — проверьте файл сопоставления (из какого свойства выгружается RUS_Area) или включите «Брать площадь помещения Renga».");
				}
				Status("Собрано: помещений " + spaces.Count + ", элементов благоустройства " + inp.Civil.Count +
					(map.Length > 0 ? " · " + Path.GetFileName(map) : " · без файла сопоставления"), 1);
			} catch (Exception ex) {
				Msg("Ошибка сбора: " + ex.Message);
			} finally {
				btnRun.IsEnabled = true;
			}
			// All tables are redrawn even after an error, showing whatever res held before the
			// failed run.
			ShowTep(); ShowApt(); ShowSplit(); ShowSpaces();
		}

		private void OnTab(object s, System.Windows.RoutedEventArgs e)
		{
			// Returns while the panels do not exist yet.
			if (panelTep == null) return;
			panelTep.Visibility = tabTep.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			panelApt.Visibility = tabApt.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			panelSplit.Visibility = tabSplit.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			panelSpaces.Visibility = tabSpaces.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		}

		/// <summary>
		/// ru-RU format with digit grouping and up to two decimals, for example 1234.5 becomes "1
		/// 234,5"; null gives an empty string.
		/// </summary>
		private static string N2(double? v) { return v.HasValue ? v.Value.ToString("#,0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) : ""; }

		/// <summary>Таблица ТЭП: собранное значение, что в XML и разница.</summary>
		private void ShowTep()
		{
			if (!ready) return;
			// The "в т.ч. площадь Renga" column is added only when some indicator got part of its
			// value from Renga floor area.
			var fromR = res != null && res.FromRenga.Count > 0;
			// Columns are given as triples of name, header and type; h_key carries the indicator
			// key for OnWrite and h_st the row style.
			var cols = new List<object> { "on", "Записать", typeof(bool), "title", "Показатель", typeof(string), "tag", "Тег XML", typeof(string), "xml", "В XML", typeof(string), "got", "Собрано", typeof(string) };
			if (fromR) { cols.AddRange(new object[] { "fromrevit", "в т.ч. площадь Renga", typeof(string) }); }
			cols.AddRange(new object[] { "delta", "Δ", typeof(string), "cnt", "Помещений", typeof(string), "h_key", "", typeof(string), "h_st", "", typeof(string) });
			tepT = new AgrTable(cols.ToArray());
			// Only the "Записать" checkbox can be edited.
			tepT.Editable.Add("on");
			tepT.Widths["on"] = 80; tepT.Widths["title"] = "*"; tepT.Widths["tag"] = 250;
			foreach (var ind in TepCore.Indicators) {
				double? got = null, xml = null;
				if (res != null && res.Values.TryGetValue(ind.Key, out var v)) got = v;
				if (xmlVals != null && xmlVals.TryGetValue(ind.Key, out var x)) xml = x;
				string delta = "", st = "muted"; bool bold = false;
				if (got.HasValue || xml.HasValue) {
					// A missing side counts as 0. Counts round to whole numbers and areas to 0.01;
					// for example 1520.437 against 1520.43 gives d = 0.01, which fails the 0.005
					// tolerance and shows "+0,01".
					var d = Math.Round((got ?? 0) - (xml ?? 0), ind.IsCount ? 0 : 2);
					var ok = Math.Abs(d) < (ind.IsCount ? 0.5 : 0.005);
					delta = ok ? "=" : (d > 0 ? "+" : "") + N2(d);
					// A row gets ok/error only when both a result and an XML are present; rows
					// with neither value stay "muted".
					st = res == null || xmlVals == null ? "" : (ok ? "ok" : "error");
					// Presets "Записать" on rows where a collected value differs from the XML.
					bold = res != null && got.HasValue && !ok;
				}
				var cnt = res != null && res.Counts.TryGetValue(ind.Key, out var c) ? c.ToString(Inv) : "";
				// Count indicators print without decimals; area indicators go through N2.
				var row = new List<object> { bold, ind.Title, string.Join(" / ", ind.Tags), ind.IsCount ? (xml.HasValue ? xml.Value.ToString("0", Inv) : "") : N2(xml), ind.IsCount ? (got.HasValue ? got.Value.ToString("0", Inv) : "") : N2(got) };
				if (fromR) { row.Add(res != null && res.FromRenga.TryGetValue(ind.Key, out var rv) ? N2(rv) : ""); }
				row.AddRange(new object[] { delta, cnt, ind.Key, st });
				tepT.Add(row.ToArray());
			}
			Bind(tepGrid, tepT);
			// Writing needs both a result and an XML path.
			btnWrite.IsEnabled = res != null && xmlPath.Length > 0;
			var sb = new System.Text.StringBuilder();
			if (xmlPath.Length == 0) sb.AppendLine("XML не выбран — показаны только собранные значения. Для сравнения и записи выберите XML АГР.\n");
			if (res != null) {
				foreach (var n in res.Notes) sb.AppendLine("• " + n);
				if (res.Notes.Count == 0) sb.AppendLine("Замечаний нет.");
				sb.AppendLine();
				sb.AppendLine("Правила (как на сайте PELRANO):");
				sb.AppendLine("СПП — помещения с RUS_Name «СПП в ГНС»; общая площадь — «Общая площадь»; жилое/нежилое — RUS_FNO здания; подземная — RUS_BasementFloor = Да; жилая часть — RUS_ResidentalRoom = Да; квартиры — RUS_Group_Type содержит «кварт», летние — RUS_MSSK_SpaceAndZone_Name: лоджия, балкон, терраса, веранда.");
			} else if (xmlPath.Length > 0) sb.AppendLine("Нажмите «Собрать».");
			notesBox.Text = sb.ToString().TrimEnd();
		}

		/// <summary>Таблица квартир с замечаниями и раскладкой по площади.</summary>
		private void ShowApt()
		{
			aptT = new AgrTable("obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "num", "№ квартиры", typeof(string),
				"storey", "Этаж", typeof(string), "rooms", "Жилых комнат", typeof(int), "cnt", "Помещений", typeof(int),
				"nos", "Без летних, м²", typeof(double), "sum", "Летние, м²", typeof(double), "tot", "Общая, м²", typeof(double),
				"range", "Диапазон", typeof(string), "notes", "Замечания", typeof(string), "h_i", "", typeof(int), "h_st", "", typeof(string));
			aptT.Widths["notes"] = "*";
			var all = res?.Apartments ?? new List<TepApartment>();
			// Size bands use NoSummer: below 70, 70 to 100 inclusive, above 100; only numbered
			// apartments are counted.
			int s70 = 0, m70_100 = 0, m100 = 0;
			for (var i = 0; i < all.Count; i++) {
				var a = all[i];
				if (a.Num.Length > 0) { if (a.NoSummer < 70) s70++; else if (a.NoSummer <= 100) m70_100++; else m100++; }
				// The "with notes" filter hides rows after counting, so the summary always covers
				// every apartment.
				if (aptNotes.IsChecked == true && a.Notes.Count == 0) continue;
				// h_i keeps the index into res.Apartments so selection still works on a filtered
				// grid; a row with notes is an error without a number and a warning otherwise.
				aptT.Add(a.Obj, a.Sub, a.Num.Length > 0 ? a.Num : "(без номера)",
					string.Join(", ", a.Storeys), a.Rooms, a.Spaces.Count, Math.Round(a.NoSummer, 2), Math.Round(a.Summer, 2), Math.Round(a.Total, 2),
					a.Num.Length > 0 ? a.Range : "", string.Join("; ", a.Notes), i, a.Notes.Count > 0 ? (a.Num.Length == 0 ? "error" : "warning") : "");
			}
			Bind(aptGrid, aptT);
			var total = all.Count(a => a.Num.Length > 0);
			aptSummary.Text = res == null ? "Нажмите «Собрать»." : "Квартир: " + total + " · до 70 м²: " + s70 + " · 70–100 м²: " + m70_100 + " · более 100 м²: " + m100 + " · с замечаниями: " + all.Count(a => a.Notes.Count > 0);
		}
		private void OnAptFilter(object s, System.Windows.RoutedEventArgs e) { if (ready) ShowApt(); }

		private IEnumerable<int> IdsOf(IEnumerable<TepSpace> spaces)
		{
			// Spaces with no entry in inp.Ids are skipped rather than failing.
			return spaces.Where(x => inp != null && inp.Ids.ContainsKey(x)).Select(x => inp!.Ids[x]);
		}
		private void OnAptSelect(object s, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (res == null || aptGrid.SelectedItem is not System.Data.DataRowView v) return;
			SelectInRenga(IdsOf(res.Apartments[(int)v["h_i"]].Spaces));
		}

		/// <summary>Разбивка помещений по корпусу/этажу/секции с итогами.</summary>
		private void ShowSplit()
		{
			splitT = new AgrTable("obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "storey", "Этаж", typeof(string),
				"spp", "СПП, м²", typeof(double), "total", "Общая площадь, м²", typeof(double), "under", "в т.ч. подземная, м²", typeof(double),
				"apt", "Квартиры без летних, м²", typeof(double), "summer", "Летние, м²", typeof(double),
				"napt", "Квартир", typeof(int), "h_st", "", typeof(string));
			if (res != null) {
				// группировка: 0 — по объектам; 1 — объект+секция; 2 — объект+секция+этаж
				var mode = splitObj.IsChecked == true ? 0 : (splitSub.IsChecked == true ? 1 : 2);
				// Spaces with zero or negative area are left out. The key joins the fields with
				// \x01 so neighbouring values cannot run together, and unused levels are blank.
				// The stable sort keeps storeys in order of first appearance.
				var groups = res.Spaces.Where(x => x.Area > 0)
					.GroupBy(x => x.Obj + "\x01" + (mode >= 1 ? x.Sub : "") + "\x01" + (mode >= 2 ? x.Storey : ""))
					.Select(g => g.ToList()).OrderBy(g => g[0].Obj, TepCore.Natural).ThenBy(g => mode >= 1 ? g[0].Sub : "", TepCore.Natural)
					.ToList();
				double[] tot = new double[5];
				int napt = 0;
				foreach (var g in groups) {
					var first = g[0];
					// A space counts in every column whose prefix matches one of its rows; "3. "
					// with a space does not match rows such as "3.1", while "4.2" rows are also
					// counted under "4.".
					double spp = g.Where(x => x.Rows.Any(t => t.StartsWith("3. ", StringComparison.Ordinal))).Sum(x => x.Area);
					double total = g.Where(x => x.Rows.Any(t => t.StartsWith("4.", StringComparison.Ordinal))).Sum(x => x.Area);
					double under = g.Where(x => x.Rows.Any(t => t.StartsWith("4.2", StringComparison.Ordinal))).Sum(x => x.Area);
					double aptArea = g.Where(x => x.Rows.Any(t => t.StartsWith("8.", StringComparison.Ordinal))).Sum(x => x.Area);
					double summer = g.Where(x => x.Rows.Any(t => t.StartsWith("7.", StringComparison.Ordinal))).Sum(x => x.Area);
					// Counts distinct apartment keys in this group only, so an apartment spread
					// over two storeys counts once per storey in mode 2 and the ИТОГО count can
					// exceed the real number.
					int na = g.Where(x => x.IsApt && x.GroupNum.Trim().Length > 0).Select(x => x.AptKey).Distinct().Count();
					// A blank building or section is shown as a placeholder and marked as a
					// warning.
					splitT.Add(first.Obj.Length > 0 ? first.Obj : "(не задан)", mode >= 1 ? (first.Sub.Length > 0 ? first.Sub : "(не задана)") : "", mode >= 2 ? first.Storey : "",
						Math.Round(spp, 2), Math.Round(total, 2), Math.Round(under, 2), Math.Round(aptArea, 2), Math.Round(summer, 2), na,
						first.Obj.Length == 0 || (mode >= 1 && first.Sub.Length == 0) ? "warning" : "");
					tot[0] += spp; tot[1] += total; tot[2] += under; tot[3] += aptArea; tot[4] += summer; napt += na;
				}
				// Totals add unrounded group values and round once at the end.
				splitT.Add("ИТОГО", "", "", Math.Round(tot[0], 2), Math.Round(tot[1], 2), Math.Round(tot[2], 2), Math.Round(tot[3], 2), Math.Round(tot[4], 2), napt, "ok");
			}
			Bind(splitGrid, splitT);
		}
		private void OnSplit(object s, System.Windows.RoutedEventArgs e) { if (ready) ShowSplit(); }

		/// <summary>Список всех помещений с расчётной площадью и строками ТЭП — видно, из-за чего что-то попало или нет.</summary>
		private void ShowSpaces()
		{
			spaceT = new AgrTable("model", "Модель", typeof(string), "id", "Id", typeof(string), "num", "Номер", typeof(string),
				"name", "Имя", typeof(string), "rus", "RUS_Name", typeof(string), "mssk", "МССК имя", typeof(string), "gt", "Тип группы", typeof(string), "gn", "№ группы", typeof(string),
				"obj", "Корпус", typeof(string), "sub", "Секция", typeof(string), "storey", "Этаж", typeof(string),
				"area", "RUS_Area", typeof(double), "src", "Площадь из", typeof(string),
				"base", "Подвал", typeof(string), "resr", "Жилое пом.", typeof(string), "fno", "RUS_FNO", typeof(string),
				"rows", "Строки ТЭП", typeof(string), "h_i", "", typeof(int), "h_st", "", typeof(string));
			spaceT.Widths["rows"] = "*";
			// Null shows a dash, otherwise "Да" or "Нет".
			static string B(bool? b) { return b == null ? "—" : (b == true ? "Да" : "Нет"); }
			// The filter is a lowercase substring test over every cell's text, including the
			// hidden index and style columns.
			string flt = (spaceFilter.Text ?? "").Trim().ToLowerInvariant();
			if (res != null) {
				for (var i = 0; i < res.Spaces.Count; i++) {
					var x = res.Spaces[i];
					if (chkUnmatched.IsChecked == true && x.Matched) continue;
					// h_i is the index into res.Spaces; unmatched spaces are marked as warnings.
					var row = new object[] { x.Model, x.Id, x.Number, x.RoomName, x.RusName, x.MsskName, x.GroupType, x.GroupNum, x.Obj, x.Sub, x.Storey,
						Math.Round(x.Area, 2), x.AreaFromRenga ? "Renga" : "RUS_Area", B(x.Basement), B(x.ResRoom), x.Fno,
						string.Join("; ", x.Rows), i, x.Matched ? "" : "warning" };
					if (flt.Length > 0 && !row.Any(v => Convert.ToString(v, Inv)!.ToLowerInvariant().Contains(flt))) continue;
					spaceT.Add(row);
				}
			}
			Bind(spaceGrid, spaceT);
		}
		private void OnSpaceFilter(object s, System.Windows.RoutedEventArgs e) { if (ready) ShowSpaces(); }
		private void OnSpaceSelect(object s, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (res == null) return;
			// Handles multi-row selection and sends every selected space that has an id.
			SelectInRenga(IdsOf(spaceGrid.SelectedItems.OfType<System.Data.DataRowView>().Select(v => res.Spaces[(int)v["h_i"]])));
		}

		private void OnWrite(object s, System.Windows.RoutedEventArgs e)
		{
			if (res == null || !File.Exists(xmlPath)) { Msg("Нужны собранные значения и выбранный XML."); return; }
			// Commits a pending checkbox edit so the last click reaches the DataTable.
			tepGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
			var vals = new Dictionary<string, double>();
			foreach (System.Data.DataRow r in tepT.Dt.Rows) {
				// DBNull or false skips the row.
				var on = r["on"] is bool b && b; if (!on) continue;
				var key = (string)r["h_key"];
				// An indicator with no collected value is written as 0.
				vals[key] = res.Values.TryGetValue(key, out var v) ? v : 0;
			}
			if (vals.Count == 0) { Msg("Отметьте галочкой «Записать» показатели, которые нужно перенести в XML."); return; }
			var list = string.Join("\n", TepCore.Indicators.Where(i => vals.ContainsKey(i.Key)).Select(i => "• " + i.Title + " = " + TepCore.Format(i, vals[i.Key])));
			if (!Ask("Записать в «" + Path.GetFileName(xmlPath) + "»:\n\n" + list + "\n\nРядом будет сохранена копия файла (.bak).")) return;
			try {
				// Reads again to get the file's encoding so the rewrite keeps it.
				var text = TepCore.ReadFile(xmlPath, out var enc);
				var log = new List<string>();
				var newText = TepCore.WriteXml(text, vals, log);
				// The backup is made before the file is overwritten.
				var bak = TepCore.Backup(xmlPath);
				File.WriteAllText(xmlPath, newText, enc);
				// Reloads so the XML column shows the values just written.
				LoadXml(xmlPath); ShowTep();
				Status("Записано в XML: " + log.Count + " тегов · копия: " + Path.GetFileName(bak));
			} catch (Exception ex) { Msg("Не удалось записать XML: " + ex.Message); }
		}

		private void OnXlsx(object s, System.Windows.RoutedEventArgs e)
		{
			// tepT is filled by the constructor, so this only returns before then; the other
			// sheets are exported only after a run, as currently filtered.
			if (tepT == null) return;
			var sheets = new List<Report.Sheet> { SheetOf("ТЭП", tepT) };
			if (aptT != null) sheets.Add(SheetOf("Квартиры", aptT));
			if (splitT != null) sheets.Add(SheetOf("Разбивка", splitT));
			if (spaceT != null) sheets.Add(SheetOf("Помещения", spaceT));
			SaveXlsx("ТЭП.xlsx", sheets);
		}
	}
}
