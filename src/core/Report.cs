/*
 * Writes reports from checking results. BuildXlsx(List<Sheet>) assembles a minimal .xlsx package
 * by hand: it writes each Sheet as a worksheet part into an in-memory zip and keeps the content
 * types and workbook relationships in step with sheet numbers. It also adds a fixed stylesheet
 * whose cell-format index equals the row style number held in Sheet.Rows. The RunResult overload
 * turns an IDS run into summary, specification and object sheets for that builder, and BuildHtml
 * renders the same data as one page. StatusOf supplies the key that picks both the spreadsheet
 * style, via Row, and the HTML row class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;

namespace IxtaTix
{
    public class ReportMeta
    {
        public string Title = "", Product = "Revit", Date = "", Mapping = "", Scope = "", Catmap = "";
        public List<string> Models = new List<string>();
        public List<string> Ids = new List<string>();
        /// <summary>
        /// Each finding is a severity key and a message; the key chooses the spreadsheet style and
        /// becomes the HTML class.
        /// </summary>
        public List<Tuple<string, string>> Findings = new List<Tuple<string, string>>();
    }

    public class TypeGroup
    {
        public string Model = "", Category = "", Type = "", Ifc = "";
        public List<string> Errs = new List<string>();
        public List<string> Ids = new List<string>();
        public List<Item> Items = new List<Item>();
    }

    /// <summary>Отчёты: книга Excel (.xlsx) из таблиц и отчёт проверки по IDS в Excel и HTML.</summary>
    public static class Report
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Вкладка книги: заголовок, ширины колонок, строки со статусом
        /// (2 ошибка, 3 в порядке, 5 предупреждение, 4 приглушено, 0 без заливки).</summary>
        public class Sheet
        {
            public string Name = "";
            public string[] Header = new string[0];
            public int[] Widths = new int[0];
            /// <summary>
            /// Each row is its cell values plus a style number; a null value leaves its cell out.
            /// </summary>
            public List<Tuple<object[], int>> Rows = new List<Tuple<object[], int>>();
        }

        /// <summary>Статус спецификации: fail, ok, na (не применялась), unchecked (не проверялась).</summary>
        public static string StatusOf(Result r)
        {
            // Tests run in this order, so an unchecked result is never reported as failed. A
            // passing result with no objects counts as not applied only when optional; with
            // Mandatory set it stays ok.
            if (r.Unchecked) return "unchecked";
            if (!r.Ok) return "fail";
            if (r.Total == 0 && !r.Mandatory) return "na";
            return "ok";
        }

        static string StatusTitle(string s)
        {
            // Any key other than the three named ones reads as not checked.
            return s == "fail" ? "Ошибки" : s == "ok" ? "Выполнена" : s == "na" ? "Не применялась" : "Не проверялась";
        }

        /// <summary>Объекты с ошибками по типам: модель, категория, тип и класс IFC.</summary>
        public static List<TypeGroup> GroupByType(List<Item> items)
        {
            // Groups are keyed by the four fields joined with "|". Errors and ids are kept without
            // duplicates while every item is kept, so Items.Count can exceed Ids.Count.
            var res = new List<TypeGroup>();
            var by = new Dictionary<string, TypeGroup>();
            foreach (Item it in items)
            {
                string key = it.Model + "|" + it.Category + "|" + it.Type + "|" + it.Ifc;
                TypeGroup g;
                if (!by.TryGetValue(key, out g))
                {
                    by[key] = g = new TypeGroup { Model = it.Model, Category = it.Category, Type = it.Type, Ifc = it.Ifc };
                    res.Add(g);
                }
                foreach (string e in it.Errs) if (!g.Errs.Contains(e)) g.Errs.Add(e);
                if (!g.Ids.Contains(it.Id)) g.Ids.Add(it.Id);
                g.Items.Add(it);
            }
            // The sort is stable, so equal sizes keep the order in which the groups first
            // appeared.
            return res.OrderByDescending(g => g.Items.Count).ToList();
        }

        // ---------------- Excel ----------------

        static string Esc(string s)
        {
            // Drops control characters other than newline and tab, carriage return included, since
            // XML 1.0 rejects most of them.
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '&') sb.Append("&amp;");
                else if (c == '"') sb.Append("&quot;");
                else if (c >= ' ' || c == '\n' || c == '\t') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a zero-based index to letters: 0 → A, 25 → Z, 26 → AA, 27 → AB, 702 → AAA.
        /// </summary>
        static string Col(int i) { return i < 26 ? ((char)('A' + i)).ToString() : Col(i / 26 - 1) + (char)('A' + i % 26); }

        /// <summary>
        /// Numbers go out raw, in round-trip invariant form, so the spreadsheet can compute with
        /// them. Everything else, bools as да/нет, becomes an inline string, which needs no
        /// shared-strings part; style 0 writes no s attribute.
        /// </summary>
        static void Cell(StringBuilder sb, int row, int col, object v, int style)
        {
            if (v == null) return;
            string r = Col(col) + row, s = style > 0 ? " s=\"" + style + "\"" : "";
            if (v is double || v is int || v is long || v is decimal || v is float)
                sb.Append("<c r=\"").Append(r).Append('"').Append(s).Append("><v>")
                  .Append(Convert.ToDouble(v, Inv).ToString("R", Inv)).Append("</v></c>");
            else
            {
                string t = v is bool ? ((bool)v ? "да" : "нет") : Convert.ToString(v, Inv);
                sb.Append("<c r=\"").Append(r).Append('"').Append(s).Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                  .Append(Esc(t)).Append("</t></is></c>");
            }
        }

        /// <summary>
        /// The entry is written as UTF-8 without a byte-order mark. Disposing the writer closes the
        /// entry, which a zip in Create mode requires before the next one opens.
        /// </summary>
        static void Entry(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }

        /// <summary>Книга .xlsx: вкладка на таблицу, строка заголовка, ширины колонок, числа числами,
        /// заливка строки по статусу.</summary>
        public static byte[] BuildXlsx(List<Sheet> sheets)
        {
            const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
            const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var names = new List<string>();
            foreach (Sheet sh in sheets)
            {
                // Strips characters forbidden in sheet names and falls back to "Лист" when nothing
                // is left. Cutting to 28 characters leaves room for a numeric suffix within the
                // 31-character limit.
                string n = new string((sh.Name ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
                if (n.Length == 0) n = "Лист";
                if (n.Length > 28) n = n.Substring(0, 28);
                string u = n;
                // Duplicates are compared ignoring case: "Data", "data", "DATA" become "Data",
                // "data 2", "DATA 3".
                for (int k = 2; names.Contains(u, StringComparer.OrdinalIgnoreCase); k++) u = n + " " + k;
                names.Add(u);
            }
            // leaveOpen keeps the stream usable after the archive's disposal writes the central
            // directory, so ToArray runs after the using block.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                var ct = new StringBuilder(Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                // Sheet i gets sheetId i+1 and relationship rId(i+1); the styles relationship uses
                // "rIdS" so it cannot collide with them.
                var wb = new StringBuilder(Head + "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>");
                var wbRels = new StringBuilder(Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rIdS\" Type=\"" + Rel + "/styles\" Target=\"styles.xml\"/>");
                for (int i = 0; i < sheets.Count; i++)
                {
                    Sheet sh = sheets[i];
                    ct.Append("<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    wb.Append("<sheet name=\"" + Esc(names[i]) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>");
                    wbRels.Append("<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + Rel + "/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>");
                    // Freezes the first row so the header stays visible while scrolling.
                    var x = new StringBuilder(Head + "<worksheet xmlns=\"" + Main + "\"><sheetViews><sheetView workbookViewId=\"0\">"
                        + "<pane ySplit=\"1\" topLeftCell=\"A2\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
                    if (sh.Widths.Length > 0)
                    {
                        x.Append("<cols>");
                        for (int c = 0; c < sh.Widths.Length; c++)
                            x.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" + sh.Widths[c] + "\" customWidth=\"1\"/>");
                        x.Append("</cols>");
                    }
                    // Header cells use style 1; data rows start at row 2, and every cell in a row
                    // takes that row's style.
                    x.Append("<sheetData><row r=\"1\">");
                    for (int c = 0; c < sh.Header.Length; c++) Cell(x, 1, c, sh.Header[c], 1);
                    x.Append("</row>");
                    for (int r = 0; r < sh.Rows.Count; r++)
                    {
                        x.Append("<row r=\"" + (r + 2) + "\">");
                        object[] vals = sh.Rows[r].Item1;
                        for (int c = 0; c < vals.Length; c++) Cell(x, r + 2, c, vals[c], sh.Rows[r].Item2);
                        x.Append("</row>");
                    }
                    x.Append("</sheetData></worksheet>");
                    Entry(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", x.ToString());
                }
                // Written last because it collects one override per sheet during the loop.
                Entry(zip, "[Content_Types].xml", ct.Append("</Types>").ToString());
                Entry(zip, "_rels/.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Entry(zip, "xl/workbook.xml", wb.Append("</sheets></workbook>").ToString());
                Entry(zip, "xl/_rels/workbook.xml.rels", wbRels.Append("</Relationships>").ToString());
                // стили по номеру: 0 обычная, 1 заголовок, 2 ошибка, 3 в порядке, 4 приглушено, 5 предупреждение
                var fills = new[] { "FFF4CCCC", "FFD9EAD3", "FFEFEFEF", "FFFFF2CC" };
                // Fills 0 and 1 are the two reserved patterns, so the four solid fills get ids 2
                // to 5 and cell format n uses fill n; format 4 also uses the grey font.
                var st = new StringBuilder(Head + "<styleSheet xmlns=\"" + Main + "\">"
                    + "<fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font>"
                    + "<font><sz val=\"11\"/><color rgb=\"FF808080\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"6\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>");
                foreach (string f in fills) st.Append("<fill><patternFill patternType=\"solid\"><fgColor rgb=\"" + f + "\"/></patternFill></fill>");
                st.Append("</fills><borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs><cellXfs count=\"6\">"
                    + "<xf/><xf fontId=\"1\" applyFont=\"1\"/>"
                    + "<xf fillId=\"2\" applyFill=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>"
                    + "<xf fillId=\"3\" applyFill=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>"
                    + "<xf fontId=\"2\" fillId=\"4\" applyFont=\"1\" applyFill=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>"
                    + "<xf fillId=\"5\" applyFill=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf></cellXfs></styleSheet>");
                Entry(zip, "xl/styles.xml", st.ToString());
            }
            return ms.ToArray();
        }

        // ---------------- отчёт проверки по IDS ----------------

        static List<Tuple<string, string>> Header(ReportMeta m)
        {
            // Entries whose value is empty or null are dropped by the final filter.
            var h = new List<Tuple<string, string>>
            {
                Tuple.Create("Программа", m.Product),
                Tuple.Create("Дата", m.Date),
                Tuple.Create("Модели", string.Join(", ", m.Models)),
                Tuple.Create("IDS", string.Join(", ", m.Ids)),
                Tuple.Create("Сопоставление", m.Mapping),
                Tuple.Create("Область", m.Scope),
            };
            if (m.Catmap.Length > 0) h.Add(Tuple.Create("Категории", m.Catmap));
            return h.Where(x => !string.IsNullOrEmpty(x.Item2)).ToList();
        }

        /// <summary>
        /// Fail maps to 2 and ok to 3; not applied and not checked are muted as 4.
        /// </summary>
        static int Row(string status) { return status == "fail" ? 2 : status == "ok" ? 3 : 4; }

        /// <summary>Отчёт проверки в Excel: сводка, спецификации со статусом, объекты с ошибками.</summary>
        public static byte[] BuildXlsx(RunResult res, ReportMeta meta)
        {
            // The title sits in the header row; finding rows are styled 2 for Sev.Error, 5 for
            // Sev.Warning and 0 otherwise.
            var sum = new Sheet { Name = "Сводка", Header = new[] { meta.Title, "" }, Widths = new[] { 24, 100 } };
            foreach (var h in Header(meta)) sum.Rows.Add(Tuple.Create(new object[] { h.Item1, h.Item2 }, 0));
            sum.Rows.Add(Tuple.Create(new object[] { "Спецификаций", res.Applicable + " применимых из " + res.Specs + ", с ошибками " + res.SpecsFailed }, 0));
            sum.Rows.Add(Tuple.Create(new object[] { "Объектов", res.Checked + " проверено, с ошибками " + res.FailedCount }, res.FailedCount > 0 ? 2 : 3));
            foreach (var f in meta.Findings)
                sum.Rows.Add(Tuple.Create(new object[] { Sev.Title(f.Item1), f.Item2 }, f.Item1 == Sev.Error ? 2 : f.Item1 == Sev.Warning ? 5 : 0));

            var specs = new Sheet { Name = "Спецификации", Header = new[] { "IDS", "Спецификация", "Статус", "Объектов", "С ошибками", "Замечания" },
                Widths = new[] { 20, 60, 16, 12, 12, 60 } };
            var objs = new Sheet { Name = "Объекты", Header = new[] { "IDS", "Спецификация", "Объект", "Класс IFC", "Этаж", "GlobalId", "Ошибки" },
                Widths = new[] { 20, 40, 40, 22, 20, 26, 80 } };
            foreach (Result r in res.Results)
            {
                string s = StatusOf(r);
                specs.Rows.Add(Tuple.Create(new object[] { r.Ids, Ids.SpecTitle(r.Name), StatusTitle(s), r.Total, r.Failed, string.Join("; ", r.Notes) }, Row(s)));
                foreach (Item it in r.Items)
                    objs.Rows.Add(Tuple.Create(new object[] { r.Ids, Ids.SpecTitle(r.Name), it.Name, it.Ifc, it.Level, it.Id, string.Join("; ", it.Errs) }, 2));
            }
            return BuildXlsx(new List<Sheet> { sum, specs, objs });
        }

        static string H(string s) { return HttpUtility.HtmlEncode(s ?? ""); }

        /// <summary>Отчёт проверки одной страницей HTML (стили внутри).</summary>
        public static string BuildHtml(RunResult res, ReportMeta meta)
        {
            var sb = new StringBuilder();
            // The row classes fail, ok, na and unchecked match StatusOf's keys, so row colours
            // follow status; error and warning colour findings whose key has that value.
            sb.Append("<!DOCTYPE html>\n<html lang=\"ru\"><head><meta charset=\"utf-8\"><title>").Append(H(meta.Title)).Append("</title><style>"
                + "body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222}table{border-collapse:collapse;margin:8px 0 20px;width:100%}"
                + "th,td{border:1px solid #ccc;padding:4px 8px;text-align:left;vertical-align:top}th{background:#f0f0f0}"
                + ".fail{background:#f4cccc}.ok{background:#d9ead3}.na,.unchecked{background:#efefef;color:#808080}"
                + ".error{color:#b00}.warning{color:#a60}</style></head><body>\n");
            sb.Append("<h1>").Append(H(meta.Title)).Append("</h1>\n<table>");
            foreach (var h in Header(meta)) sb.Append("<tr><th>").Append(H(h.Item1)).Append("</th><td>").Append(H(h.Item2)).Append("</td></tr>");
            sb.Append("<tr><th>Итог</th><td>Спецификаций применимых: ").Append(res.Applicable).Append(" из ").Append(res.Specs)
              .Append(", с ошибками: ").Append(res.SpecsFailed).Append(". Объектов проверено: ").Append(res.Checked)
              .Append(", с ошибками: ").Append(res.FailedCount).Append(".</td></tr></table>\n");
            if (meta.Findings.Count > 0)
            {
                sb.Append("<ul>");
                foreach (var f in meta.Findings) sb.Append("<li class=\"").Append(H(f.Item1)).Append("\">").Append(H(f.Item2)).Append("</li>");
                sb.Append("</ul>\n");
            }
            sb.Append("<h2>Спецификации</h2>\n<table><tr><th>IDS</th><th>Спецификация</th><th>Статус</th><th>Объектов</th><th>С ошибками</th><th>Замечания</th></tr>");
            foreach (Result r in res.Results)
            {
                string s = StatusOf(r);
                // The status key and title are fixed strings from StatusOf and StatusTitle, so
                // they go in unencoded, while other values pass through H.
                sb.Append("<tr class=\"").Append(s).Append("\"><td>").Append(H(r.Ids)).Append("</td><td>").Append(H(Ids.SpecTitle(r.Name)))
                  .Append("</td><td>").Append(StatusTitle(s)).Append("</td><td>").Append(r.Total).Append("</td><td>").Append(r.Failed)
                  .Append("</td><td>").Append(H(string.Join("; ", r.Notes))).Append("</td></tr>");
            }
            sb.Append("</table>\n");
            // Only results that list items get a detail table.
            foreach (Result r in res.Results.Where(x => x.Items.Count > 0))
            {
                sb.Append("<h2>").Append(H(Ids.SpecTitle(r.Name))).Append(" <small>(").Append(H(r.Ids)).Append(")</small></h2>\n");
                sb.Append("<table><tr><th>Объект</th><th>Класс IFC</th><th>Этаж</th><th>GlobalId</th><th>Ошибки</th></tr>");
                foreach (Item it in r.Items)
                    sb.Append("<tr><td>").Append(H(it.Name)).Append("</td><td>").Append(H(it.Ifc)).Append("</td><td>").Append(H(it.Level))
                      .Append("</td><td>").Append(H(it.Id)).Append("</td><td>").Append(H(string.Join("; ", it.Errs))).Append("</td></tr>");
                sb.Append("</table>\n");
            }
            return sb.Append("</body></html>\n").ToString();
        }
    }
}
