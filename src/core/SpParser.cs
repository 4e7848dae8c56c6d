/*
 * Turns a check report, given as a URL, an unpacked folder, a ZIP archive, a lone HTML page or a
 * BCF archive, into an SpReport tree of rules, groups, issues and element references. Load and
 * FromBytes work out which input form they have and collect the HTML text, the BCF bytes and the
 * PNG images. Build then runs ParseHtml before MergeBcf, because BCF comments are matched against
 * issues that the HTML has already produced. ParseHtml splits the page at the detailed-report
 * anchor. The part before it maps rule ids and names to sections and error counts, and the part
 * after it is cut into rules and groups that ParseApplicability, ParseTable and ParseSchema fill.
 * Images live in SpReport.Images, keyed by file name without extension, and issues refer to them
 * by that key.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxtaTix
{
    /// <summary>
    /// Разбор отчётов «СтроимПросто»: report-result.zip (report.html + collisions/*.png),
    /// ссылки на отчёт, локальной папки распаковки или отдельного report.bcf.
    /// Возвращает SpReport с деревом «правило → группа → замечание → ссылка на элемент».
    /// </summary>
    public static class SpParser
    {
        /// <summary>
        /// Used only to parse the all-digit strings that ParseSchema finds in STEP arguments.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Matches any markup tag. Clean replaces each tag with a space, so the texts of
        /// neighbouring elements stay separate words.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]+>");
        /// <summary>
        /// Group 1 is the set name, group 2 the modal verb (only «может» makes the requirement
        /// optional), group 3 the property name, and the optional group 4 is everything after «со
        /// значением» to the end of the text, line breaks included.
        /// </summary>
        private static readonly Regex ReqRe = new Regex(
            @"Требование:\s*В наборе (?:параметров|характеристик|свойств)\s*'([^']+)'\s*(должен|должна|может)\s*быть\s*(?:параметр|свойство|характеристика)\s*'([^']+)'(?:\s*со значением\s*(.+))?",
            RegexOptions.Singleline);
        /// <summary>
        /// A colon followed by at least two digits at the end of a name. For example,
        /// "Wall:Basic:141084" yields 141084, while a single digit after the colon is ignored.
        /// </summary>
        private static readonly Regex NameId = new Regex(":(\\d{2,})\\s*$");
        /// <summary>
        /// A link in the form [name](id) (Class), where the id is 32–36 hex digits or dashes. Group
        /// 3 is the class suffix, to which callers prepend "Ifc".
        /// </summary>
        private static readonly Regex MdRef = new Regex(@"\[([^\]]+)\]\(([0-9a-fA-F-]{32,36})\)\s*\((\w+)\)");
        // #N = IfcСущность('GlobalId', …) внутри «результатов проверки схемы»
        private static readonly Regex StepEnt = new Regex(
            @"#\d+\s*=\s*(Ifc\w+)\s*\(\s*'([0-9A-Za-z_$]{22})'\s*,(.*)\)\s*;?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The source is checked in a fixed order: an http/https prefix means a download, an
        /// existing directory means a folder read, and anything else is read as a file and
        /// recognised by its content.
        /// </summary>
        public static SpReport Load(string pathOrUrl)
        {
            // Null becomes empty text. Surrounding whitespace and double quotes are stripped, so a
            // quoted path works.
            string src = (pathOrUrl ?? "").Trim().Trim('"');
            if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Download rewrites a report-card link to its API address before fetching it.
                byte[] data = Download(src);
                return FromBytes(data, src);
            }
            // In the folder form, report.html and report.bcf are taken from the folder root and
            // the PNGs from the collisions subfolder. A missing piece stays null, and Build throws
            // only when both the HTML and the BCF are null.
            if (Directory.Exists(src))
            {
                var r = new SpReport { Source = src };
                string html = File.Exists(Path.Combine(src, "report.html")) ? File.ReadAllText(Path.Combine(src, "report.html"), Encoding.UTF8) : null;
                byte[] bcf = File.Exists(Path.Combine(src, "report.bcf")) ? File.ReadAllBytes(Path.Combine(src, "report.bcf")) : null;
                string cols = Path.Combine(src, "collisions");
                if (Directory.Exists(cols))
                    foreach (string f in Directory.GetFiles(cols, "*.png"))
                        r.Images[Path.GetFileNameWithoutExtension(f)] = File.ReadAllBytes(f);
                return Build(r, html, bcf);
            }
            // A plain file, or a URL that was not recognised, goes through content detection in
            // FromBytes.
            return FromBytes(File.ReadAllBytes(src), src);
        }

        /// <summary>Ссылка на карточку отчёта …/report/collision/&lt;uuid&gt; → адрес API по тому же ключу;
        /// прочие ссылки возвращаются как есть.</summary>
        public static string ArchiveUrl(string url)
        {
            var m = Regex.Match(url, @"^(https?://[^/]+)/(?:.*?/)?report/collision/([0-9a-f-]{36})",
                RegexOptions.IgnoreCase);
            return m.Success
                ? m.Groups[1].Value + "/api/report/collision/" + m.Groups[2].Value
                : url;
        }

        private static byte[] Download(string url)
        {
            // OR-ing keeps the protocols already enabled and adds TLS 1.2. If the setting is
            // rejected, the exception is swallowed and the download still goes ahead.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "PELRANO Revit";
                // The whole response is buffered in memory. HTTP and network errors propagate to
                // the caller of Load.
                return wc.DownloadData(ArchiveUrl(url));
            }
        }

        /// <summary>Разбирает архив (report-result.zip или bcfzip), отдельный report.html или report.bcf.
        /// Определение формата — по содержимому, а не по имени.</summary>
        public static SpReport FromBytes(byte[] data, string source)
        {
            var r = new SpReport { Source = source };
            // A ZIP is recognised by its "PK" signature bytes. Data of four bytes or fewer never
            // takes this branch.
            if (data.Length > 4 && data[0] == 0x50 && data[1] == 0x4B)
            {
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    var names = zip.Entries.Select(e => e.FullName).ToList();
                    // An archive that has markup.bcf entries but no .html entry is a BCF container
                    // itself, so its whole byte array goes to MergeBcf.
                    bool hasBcf = names.Any(n => n.EndsWith("markup.bcf", StringComparison.OrdinalIgnoreCase));
                    bool hasHtml = names.Any(n => n.EndsWith(".html", StringComparison.OrdinalIgnoreCase));
                    if (hasBcf && !hasHtml) return Build(r, null, data);   // сам архив — BCF

                    string html = null; byte[] bcf = null;
                    foreach (var e in zip.Entries)
                    {
                        string n = e.FullName.Replace('\\', '/');
                        // report.html always wins. Another .html is taken only while nothing has
                        // been chosen, and a later report.html overwrites it. Of several
                        // .bcf/.bcfzip entries, the last one read is kept.
                        if (n.EndsWith("report.html", StringComparison.OrdinalIgnoreCase) ||
                            (html == null && n.EndsWith(".html", StringComparison.OrdinalIgnoreCase)))
                            html = Read(e);
                        else if (n.EndsWith(".bcf", StringComparison.OrdinalIgnoreCase) ||
                                 n.EndsWith(".bcfzip", StringComparison.OrdinalIgnoreCase))
                            bcf = ReadBytes(e);
                        else if (n.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                            r.Images[Path.GetFileNameWithoutExtension(n)] = ReadBytes(e);
                    }
                    return Build(r, html, bcf);
                }
            }
            // Data that is not a ZIP is decoded as UTF-8 in full. It is accepted as HTML if it
            // contains "<html" anywhere or the rule-title class marker.
            string head = Encoding.UTF8.GetString(data);
            if (head.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                head.IndexOf("statistic--text-main", StringComparison.Ordinal) >= 0)
                return Build(r, head, null);
            throw new InvalidDataException("Это не отчёт «СтроимПросто»: ожидается report-result.zip, report.html или report.bcf");
        }

        /// <summary>
        /// Decodes a whole archive entry as UTF-8 text.
        /// </summary>
        private static string Read(ZipArchiveEntry e) { using (var s = e.Open()) using (var t = new StreamReader(s, Encoding.UTF8)) return t.ReadToEnd(); }
        /// <summary>
        /// Copies a whole archive entry into a byte array.
        /// </summary>
        private static byte[] ReadBytes(ZipArchiveEntry e) { using (var s = e.Open()) { var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); } }

        /// <summary>
        /// HTML is parsed before the BCF, because Attach looks up issues, rules and group titles
        /// that ParseHtml created.
        /// </summary>
        private static SpReport Build(SpReport r, string html, byte[] bcf)
        {
            if (html != null) ParseHtml(r, html);
            if (bcf != null)
            {
                // A broken BCF does not lose the HTML results: its error becomes an entry in
                // Notes. Exceptions from HTML parsing still propagate.
                try { MergeBcf(r, bcf); }
                catch (Exception ex) { r.Notes.Add("report.bcf не прочитан: " + ex.Message); }
            }
            if (html == null && bcf == null)
                throw new InvalidDataException("В архиве нет report.html и report.bcf");
            // Rules whose summary gave no count (0) get the sum, over their failed groups only, of
            // the larger of the group's stated error count and its number of parsed issues.
            // Example: a failed group with Errors 3 and 2 issues adds 3, a failed group with
            // Errors 0 and 5 issues adds 5, and an ok group adds nothing, for a total of 8.
            foreach (var rule in r.Rules)
                if (rule.Errors == 0)   // числа нет — считаем по группам
                    rule.Errors = rule.Groups.Where(g => g.Status == "fail").Sum(g => Math.Max(g.Errors, g.Issues.Count));
            return r;
        }

        private static string Clean(string s)
        {
            // Tags become spaces and whitespace runs collapse to one space before entities are
            // decoded. A non-breaking space from an entity inside the text therefore stays, while
            // Trim removes one at either end.
            return WebUtility.HtmlDecode(Regex.Replace(Tags.Replace(s ?? "", " "), @"\s+", " ")).Trim();
        }

        private static void ParseHtml(SpReport r, string h)
        {
            // SVG, script and style blocks are removed first, so their content cannot satisfy the
            // lazy patterns below.
            h = Regex.Replace(h, @"<svg.*?</svg>", "", RegexOptions.Singleline);
            h = Regex.Replace(h, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline);
            // The large 48px number placed just before its label. A spaced value such as "1 234"
            // becomes 1234 through Num.
            var m = Regex.Match(h, @"<div[^>]*font-size: 48px[^>]*>([\d\s]+)</div>\s*<div[^>]*>Всего ошибок");
            if (m.Success) r.TotalErrors = Num(m.Groups[1].Value);
            m = Regex.Match(h, @"<div[^>]*font-size: 48px[^>]*>([\d\s]+)</div>\s*<div[^>]*>Критических ошибок");
            if (m.Success) r.Critical = Num(m.Groups[1].Value);

            // 1) до «Детального отчета»: разделы → идентификаторы и имена правил с числом ошибок
            var detailId = new Dictionary<string, Tuple<string,int>>();   // id → (раздел, ошибок)
            // Everything before this anchor is the summary and everything from it onward is the
            // detail. Without the anchor, the whole page is scanned as summary and no rules are
            // built.
            int cut = h.IndexOf("id=\"Детальный отчет\"", StringComparison.Ordinal);
            string head = cut > 0 ? h.Substring(0, cut) : h;
            // Each h2 section runs up to the next "<h2 " or the end. Its decoded id becomes the
            // section name attached to the rows it contains.
            foreach (Match ms in Regex.Matches(head,
                @"<h2 id=""([^""]+)""[^>]*>.*?</h2>(.*?)(?=<h2 |$)", RegexOptions.Singleline))
            {
                string sub = WebUtility.HtmlDecode(ms.Groups[1].Value);
                // The model statistics table lists model files. The first cell of each row,
                // without extension, goes to Models, and the section yields no rule rows.
                if (sub == "Статистика по ЦИМ")
                {
                    foreach (Match mm in Regex.Matches(ms.Groups[2].Value, @"<tr>\s*<td>([^<]+)</td>", RegexOptions.Singleline))
                        r.Models.Add(Path.GetFileNameWithoutExtension(Clean(mm.Groups[1].Value)));
                    continue;
                }
                // A row gives an optional goToHash id from its tr attributes, a name from its
                // first cell and an error count from its second. Header rows with th cells do not
                // match.
                foreach (Match mr in Regex.Matches(ms.Groups[2].Value,
                    @"<tr[^>]*?(?:goToHash\(`([^`]+)`\))?[^>]*>\s*<td>(.*?)</td>\s*<td>(.*?)</td>",
                    RegexOptions.Singleline))
                {
                    var info = Tuple.Create(sub, Num(Clean(mr.Groups[3].Value)));
                    // Each row is stored both under its id and under "name:" plus its name, so a
                    // rule can be found later by either. A repeated key keeps the last row.
                    if (mr.Groups[1].Success) detailId[mr.Groups[1].Value] = info;
                    detailId["name:" + Clean(mr.Groups[2].Value)] = info;
                }
            }

            // 2) правила в конце
            if (cut < 0) return;
            string body = h.Substring(cut);
            // Each rule-title div starts a rule. The rule's chunk runs from that div to the next
            // such div, or to the end of the page.
            var hits = Regex.Matches(body, @"<div(?: id=""([^""]*)"")? class=""statistic--text-main"">(.*?)</div>", RegexOptions.Singleline);
            for (int i = 0; i < hits.Count; i++)
            {
                int s0 = hits[i].Index;
                int s1 = i + 1 < hits.Count ? hits[i + 1].Index : body.Length;
                var rule = new SpRule { Id = hits[i].Groups[1].Value, Name = Clean(hits[i].Groups[2].Value) };
                Tuple<string,int> info;
                // Lookup by id comes first and falls back to the cleaned name. A div without an id
                // has an empty Id, which only the name lookup can match.
                if (detailId.TryGetValue(rule.Id, out info) || detailId.TryGetValue("name:" + rule.Name, out info))
                { rule.Section = info.Item1; rule.Errors = info.Item2; }
                ParseRule(rule, body.Substring(s0, s1 - s0));
                // The section is guessed only when no summary row matched. ParseRule must run
                // first, because the guess inspects the rule's groups.
                if (rule.Section.Length == 0) rule.Section = GuessSection(rule);
                r.Rules.Add(rule);
            }
        }

        /// <summary>
        /// The checks are ordered. Any requirement or applicability text wins over name keywords,
        /// keywords are tested before duplicate issues, and collisions are the fallback. Example: a
        /// rule named "Проверка координат" with no attribute groups lands in the input-control
        /// section.
        /// </summary>
        private static string GuessSection(SpRule r)
        {
            string n = r.Name.ToLowerInvariant();
            if (r.Groups.Any(g => g.Reqs.Count > 0 || g.Applies.Length > 0)) return "Атрибутивная проверка";
            if (n.Contains("схем") || n.Contains("дублик") || n.Contains("подозрит") || n.Contains("координат") || n.Contains("нахождение")) return "Проверки входного контроля";
            if (n.Contains("xml") || n.Contains("план") || n.Contains("спп") || n.Contains("осей") || n.Contains("тэп")) return "Проверка АГР";
            if (r.Groups.SelectMany(g => g.Issues).Any(i => i.Kind == "duplicate")) return "Дубликаты";
            return "Проверка на коллизии";
        }

        /// <summary>
        /// Every non-digit is stripped before parsing, so "1 234" gives 1234 and "-5" gives 5.
        /// Empty or overflowing input gives 0.
        /// </summary>
        private static int Num(string s) { int v; return int.TryParse(Regex.Replace(s ?? "", @"\D", ""), out v) ? v : 0; }

        private static void ParseRule(SpRule rule, string chunk)
        {
            // A group header is a title div directly followed by a status div. Each group's chunk
            // runs to the next header or the end of the rule chunk.
            var gh = Regex.Matches(chunk, @"class=""action-button--title"">(.*?)</div>\s*<div class=""action-button--text (status-[\w-]+)""", RegexOptions.Singleline);
            for (int i = 0; i < gh.Count; i++)
            {
                int s0 = gh[i].Index;
                int s1 = i + 1 < gh.Count ? gh[i + 1].Index : chunk.Length;
                string g = chunk.Substring(s0, s1 - s0);
                // Any status class that starts with "status-fail" maps to fail, exactly
                // "status-ok" maps to ok, and every other class maps to skip.
                string stat = gh[i].Groups[2].Value;
                var grp = new SpGroup
                {
                    Title = Clean(gh[i].Groups[1].Value),
                    Status = stat.StartsWith("status-fail", StringComparison.Ordinal) ? "fail" : stat == "status-ok" ? "ok" : "skip"
                };
                var m = Regex.Match(g, @"Найдено ошибок:\s*([\d\s]+)");
                if (m.Success) grp.Errors = Num(m.Groups[1].Value);

                // The three parsers all append to the same group, so one group can hold table rows
                // and schema entries together.
                ParseApplicability(grp, g);
                ParseTable(grp, g, rule);
                ParseSchema(grp, g);

                // A failed group with no parsed issues and no requirements gets one placeholder
                // issue carrying its title, so the failure still has an issue to show.
                if (grp.Issues.Count == 0 && grp.Status == "fail" && grp.Reqs.Count == 0)
                    grp.Issues.Add(new SpIssue { Text = grp.Title, Kind = "other" });

                rule.Groups.Add(grp);
            }
        }

        /// <summary>«Требование: В наборе параметров'…' должен быть параметр'…' со значением …»
        /// (формулировка у сервера гуляет: и «параметр», и «характеристика», и «свойство»).</summary>
        public static SpReq ParseReq(string text)
        {
            // Null text is matched as empty and yields null. Text that does not match the
            // requirement pattern also yields null.
            var m = ReqRe.Match(text ?? "");
            if (!m.Success) return null;
            var rq = new SpReq
            {
                Pset = m.Groups[1].Value,
                Prop = m.Groups[3].Value,
                Optional = m.Groups[2].Value == "может",
                Text = text.Trim()
            };
            // For the value, an enumeration takes precedence over a pattern, and a pattern over a
            // literal. Without a value clause, none of the three is set.
            string val = m.Groups[4].Success ? m.Groups[4].Value.Trim() : "";
            var en = Regex.Match(val, @"'enumeration'\s*:\s*\[(.*?)\]", RegexOptions.Singleline);
            var pat = Regex.Match(val, @"'pattern'\s*:\s*'(.*?)'\s*}", RegexOptions.Singleline);
            // Example: {'enumeration': ['A', 'B\'C']} gives Enum ["A", "B\'C"], with the backslash
            // kept. {'pattern': '\d+'} gives Pattern "\d+", and 'abc' gives Value "abc".
            if (en.Success)
                // значения с экранированными символами (\') берём целиком
                rq.Enum = Regex.Matches(en.Groups[1].Value, @"'((?:[^'\\]|\\.)*)'").Cast<Match>()
                        .Select(x => x.Groups[1].Value).ToList();
            else if (pat.Success) rq.Pattern = pat.Groups[1].Value;
            else if (val.Length > 0) rq.Value = val.Trim().Trim('\'');
            return rq;
        }

        /// <summary>Блок «Применимость»: текст, класс IFC, фильтры по свойствам и требования группы.</summary>
        private static void ParseApplicability(SpGroup g, string part)
        {
            // Only the first applicability preview is read. Its cleaned text is stored as Applies
            // and is the source of the class and the filters.
            var am = Regex.Match(part, @"class=""ids-preview-text[^""]*""[^>]*>\s*<div>(.*?)</div>", RegexOptions.Singleline);
            if (am.Success)
            {
                g.Applies = Clean(am.Groups[1].Value);
                // With IgnoreCase, letters of either case are captured as written, for example "с
                // классом IFCWALL" gives "IFCWALL".
                var cm = Regex.Match(g.Applies, @"с классом\s+(IFC[A-Z]+)", RegexOptions.IgnoreCase);
                if (cm.Success) g.IfcClass = cm.Groups[1].Value;
                // Each filter is a tuple of set, property and value. The value is null when the
                // filter has no «со значением» clause.
                foreach (Match m in Regex.Matches(g.Applies,
                    @"имеющие в наборе (?:параметров|характеристик|свойств)\s*'([^']+)'\s*(?:параметр|свойство)\s*'([^']+)'(?:\s*со значением\s*'([^']*)')?"))
                    g.Filters.Add(Tuple.Create(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null));
            }
            // The number prefix of each row ("1. ") is skipped. Rows whose text does not match
            // ParseReq are dropped.
            foreach (Match m in Regex.Matches(part, @"class=""ids-attr-row"".*?<div>\s*\d+\.\s*(Требование:.*?)</div>", RegexOptions.Singleline))
            {
                var rq = ParseReq(Clean(m.Groups[1].Value));
                if (rq != null) g.Reqs.Add(rq);
            }
        }

        // ----- ссылки -----

        /// <summary>«ИмяКласса:Имя:141084»: число в конце имени — RevitId; GUID «-» считается пустым.</summary>
        public static SpRef RefFromName(string name, string guid, string model)
        {
            // Nulls become empty text and every part is trimmed. Example: "Стена:Базовая:141084"
            // gives RevitId 141084. A trailing number too large for long leaves RevitId unset.
            var r = new SpRef { Name = (name ?? "").Trim(), Guid = (guid ?? "").Trim(), Model = (model ?? "").Trim() };
            var m = NameId.Match(r.Name);
            long id;
            if (m.Success && long.TryParse(m.Groups[1].Value, out id)) r.RevitId = id;
            // A "-" GUID becomes empty, and Attach fills empty GUIDs from BCF viewpoints.
            if (r.Guid == "-") r.Guid = "";
            return r;
        }

        /// <summary>Таблицы «Список ошибок»/«Список замечаний»: две ссылки в одной строке плюс «Расстояние».</summary>
        private static void ParseTable(SpGroup g, string part, SpRule rule)
        {
            // Every details table in the group chunk is read. Its header texts fix the column
            // positions used for each body row.
            foreach (Match tm in Regex.Matches(part, @"<table class=""table-details"">(.*?)</table>", RegexOptions.Singleline))
            {
                var heads = Regex.Matches(tm.Groups[1].Value, @"<th[^>]*>(.*?)</th>", RegexOptions.Singleline).Cast<Match>()
                                 .Select(x => Clean(x.Groups[1].Value)).ToList();
                // Returns the index of the header that matches the given text exactly, ignoring
                // case, or -1 when no header matches.
                int Col(string s) { return heads.FindIndex(x => x.Equals(s, StringComparison.OrdinalIgnoreCase)); }
                var body = Regex.Match(tm.Groups[1].Value, @"<tbody>(.*?)</tbody>", RegexOptions.Singleline);
                // A table without tbody yields no issues.
                if (!body.Success) continue;
                foreach (Match rw in Regex.Matches(body.Groups[1].Value, @"<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline))
                {
                    var cells = Regex.Matches(rw.Groups[1].Value, @"<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Cast<Match>()
                                     .Select(x => Clean(x.Groups[1].Value)).ToList();
                    // Rows without td cells, such as header rows, are skipped.
                    if (cells.Count == 0) continue;
                    // Gives "" for a missing column or a row shorter than the header list, so
                    // later checks can test Length instead of null.
                    Func<string, string> c = u => { int i = Col(u); return i >= 0 && i < cells.Count ? cells[i] : ""; };
                    var issue = new SpIssue();
                    // The presence of an element-A column selects the paired collision layout. Any
                    // other table becomes one "other" issue per row.
                    if (Col("Наименование элемента A") >= 0)
                    {
                        string kind = c("Тип");
                        // The type text decides the kind: anything mentioning «дублик» becomes
                        // duplicate, and everything else becomes collision.
                        issue.Kind = kind.IndexOf("дублик", StringComparison.OrdinalIgnoreCase) >= 0 ? "duplicate" : "collision";
                        string ma = c("Модель элемента A"), mb = c("Модель элемента B"), sec = c("Раздел");
                        // Without model columns, a section such as "AR / KR" gives model A "AR"
                        // and model B "KR". Parts after the second are ignored.
                        if (ma.Length == 0 && sec.Contains("/")) { var sp = sec.Split('/'); ma = sp[0].Trim(); mb = sp[1].Trim(); }
                        var ra = RefFromName(c("Наименование элемента A"), c("ifcGlobalIdA"), ma);
                        var rb = RefFromName(c("Наименование элемента B"), c("ifcGlobalIdB"), mb);
                        var mdr = c("Описание");   // «[Имя](guid) (Класс)»
                        // Description links are assigned in order: the first class goes to A and
                        // the second to B. With fewer links, the remaining references keep no
                        // class.
                        var mm = MdRef.Matches(mdr);
                        if (mm.Count > 0) ra.IfcClass = "Ifc" + mm[0].Groups[3].Value;
                        if (mm.Count > 1) rb.IfcClass = "Ifc" + mm[1].Groups[3].Value;
                        issue.Refs.Add(ra); issue.Refs.Add(rb);
                        string dist = c("Расстояние");
                        // Example: type "Пересечение", A "Wall:1:101", B "Pipe:2:202" and distance
                        // "15 мм" give "Пересечение: Wall:1:101 ↔ Pipe:2:202 (15 мм)". A "-"
                        // distance is left out.
                        issue.Text = (kind.Length > 0 ? kind + ": " : "") + ra.Name + " ↔ " + rb.Name
                                   + (dist.Length > 0 && dist != "-" ? " (" + dist + ")" : "");
                        issue.Detail = c("Описание");
                    }
                    else
                    {
                        // The name comes from the «Наименование» column or else from the first
                        // cell. The detail joins every cell with " · ".
                        issue.Kind = "other";
                        string name = c("Наименование");
                        if (name.Length == 0) name = cells[0];
                        issue.Refs.Add(RefFromName(name, c("ifcGlobalId"), c("Модель")));
                        issue.Text = name; issue.Detail = string.Join(" · ", cells);
                    }
                    g.Issues.Add(issue);
                }
            }
        }

        /// <summary>«Результаты проверки схемы»: пары &lt;div class="pre"&gt;текст&lt;/div&gt; + &lt;pre&gt; с контекстом.
        /// Модель берётся из заголовка группы «Модель: … /».</summary>
        private static void ParseSchema(SpGroup g, string part)
        {
            // Each entry pairs the message div with the modal pre that follows it and holds the
            // context text.
            var entries = Regex.Matches(part, @"<div class=""pre"">(.*?)</div>\s*</div>\s*<pre[^>]*id=""modal-check-[^""]*"">(.*?)</pre>", RegexOptions.Singleline);
            // Example: a title "Модель: KR.ifc / ..." gives "KR.ifc". Without that prefix, the
            // model is empty text.
            string sch = Regex.Match(g.Title, @"Модель:\s*([^/]+?)\s*/").Groups[1].Value;
            foreach (Match en in entries)
            {
                string text = WebUtility.HtmlDecode(en.Groups[1].Value).Trim();
                var issue = new SpIssue
                {
                    Kind = "schema",
                    Text = text,
                    Detail = WebUtility.HtmlDecode(en.Groups[2].Value).Trim()
                };
                // A message that is a STEP instance line gives the entity class (group 1), the
                // 22-character GlobalId (group 2) and the remaining arguments (group 3).
                var sm = StepEnt.Match(text);
                if (sm.Success)
                {
                    // Quoted arguments are collected with doubled quotes kept as written, and the
                    // first one is taken as the element name.
                    var strs = Regex.Matches(sm.Groups[3].Value, @"'((?:[^']|'')*)'").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
                    string nm = strs.Count > 0 ? strs[0] : "";
                    var row = RefFromName(nm, sm.Groups[2].Value, sch);
                    row.IfcClass = sm.Groups[1].Value;
                    // When the name has no trailing id, the last argument made only of two or more
                    // digits becomes RevitId.
                    string last = strs.LastOrDefault(x => Regex.IsMatch(x, @"^\d{2,}$"));
                    if (row.RevitId == 0 && last != null) row.RevitId = long.Parse(last, Inv);
                    // IfcRel* and IfcProperty* lines give no element reference, though the issue
                    // itself is still added.
                    if (!sm.Groups[1].Value.StartsWith("IfcRel", StringComparison.OrdinalIgnoreCase)
                     && !sm.Groups[1].Value.StartsWith("IfcProperty", StringComparison.OrdinalIgnoreCase))
                        issue.Refs.Add(row);
                }
                // The first context line that is not blank and not an "On instance", "#" or "^"
                // line goes in front of the message, giving "line — message".
                string first = issue.Detail.Split('\n').Select(x => x.Trim()).FirstOrDefault(x =>
                    x.Length > 0 && !x.StartsWith("On instance", StringComparison.Ordinal)
                    && !x.StartsWith("#", StringComparison.Ordinal) && !x.StartsWith("^", StringComparison.Ordinal));
                if (!string.IsNullOrEmpty(first)) issue.Text = first + " — " + text;
                g.Issues.Add(issue);
            }
        }

        /// <summary>report.bcf: комментарии тем с GUID элементов из .bcfv и снимками .png;
        /// каждый комментарий привязывается к замечанию отчёта или попадает в правило «BCF: …».</summary>
        private static void MergeBcf(SpReport r, byte[] bcf)
        {
            // The BCF bytes are opened as a ZIP. Any failure here propagates to Build, which
            // records it in Notes.
            using (var zip = new ZipArchive(new MemoryStream(bcf), ZipArchiveMode.Read))
            {
                foreach (var mk in zip.Entries.Where(e => e.FullName.EndsWith("markup.bcf", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    // The folder prefix of the markup entry is the topic folder, where the
                    // viewpoint and snapshot files are looked up.
                    string dir = mk.FullName.Substring(0, mk.FullName.Length - "markup.bcf".Length);
                    string markup = Read(mk);
                    string title = WebUtility.HtmlDecode(Regex.Match(markup, @"<Title>(.*?)</Title>", RegexOptions.Singleline).Groups[1].Value.Trim());
                    // Each comment gives its own guid, its text and an optional viewpoint guid.
                    var cms = Regex.Matches(markup,
                        @"<Comment Guid=""([^""]+)"">.*?<Comment>(.*?)</Comment>.*?(?:<Viewpoint Guid=""([^""]+)""/>)?\s*</Comment>",
                        RegexOptions.Singleline);
                    // Topics without comments add nothing.
                    if (cms.Count == 0) continue;
                    // The model is everything after «Модель:» in the topic title, or empty text
                    // when the title has no such part.
                    string model = Regex.Match(title, @"Модель:\s*(.+)$").Groups[1].Value.Trim();
                    foreach (Match cm in cms)
                    {
                        string text = WebUtility.HtmlDecode(cm.Groups[2].Value).Trim();
                        // The explicit viewpoint guid is used when present, otherwise the comment
                        // guid. This id names both the .bcfv and the .png looked up in the topic
                        // folder.
                        string vp = cm.Groups[3].Success ? cm.Groups[3].Value : cm.Groups[1].Value;
                        var guids = new List<string>();
                        var bcv = zip.GetEntry(dir + vp + ".bcfv");
                        // Element GlobalIds are collected in the order they appear in the
                        // viewpoint file. Attach pairs them with references by position.
                        if (bcv != null)
                            guids = Regex.Matches(Read(bcv), "IfcGuid=\"([^\"]+)\"").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
                        var png = zip.GetEntry(dir + vp + ".png");
                        // An image already stored under this key is kept. The first image wins,
                        // unlike the archive and folder reads, where a later image overwrites.
                        if (png != null && !r.Images.ContainsKey(vp)) r.Images[vp] = ReadBytes(png);
                        Attach(r, title, model, text, guids, vp);
                    }
                }
            }
        }

        /// <summary>
        /// A comment is placed by the first rule that applies, in order: attach to a matching
        /// issue, drop it as redundant, add it to a same-titled group as a requirement, or put it
        /// under a BCF rule.
        /// </summary>
        private static void Attach(SpReport r, string title, string model, string text,
                                   List<string> guids, string vp)
        {
            // Matching compares the whitespace-collapsed comment text with each issue's Detail and
            // Text. The first issue found, in rule, group and issue order, takes the comment.
            string norm = Regex.Replace(text, @"\s+", " ").Trim();
            foreach (var x in r.Rules)
                foreach (var gr in x.Groups)
                    foreach (var i in gr.Issues)
                        if (Regex.Replace(i.Detail, @"\s+", " ").Trim() == norm ||
                            Regex.Replace(i.Text, @"\s+", " ").Trim() == norm)
                        {
                            // GUIDs fill only empty reference GUIDs, by position. Extra GUIDs, or
                            // extra references, are left as they are.
                            for (int j = 0; j < guids.Count && j < i.Refs.Count; j++)
                                if (i.Refs[j].Guid.Length == 0) i.Refs[j].Guid = guids[j];
                            if (i.Image.Length == 0 && r.Images.ContainsKey(vp)) i.Image = vp;
                            return;
                        }
            // From here on, each test that returns drops the comment. A requirement comment
            // without GUIDs is dropped first.
            if (text.StartsWith("Требование:", StringComparison.Ordinal) && guids.Count == 0) return;
            // STEP-строка уже есть в одном из замечаний — дубль не берём.
            var step = Regex.Match(text, @"#\d+=\s*Ifc\w+\('[^']{22}'");
            // The prefix "#12= IfcWall('<22 chars>'" is searched for in issue texts. The pattern
            // requires "=" to follow the number directly.
            if (step.Success && r.Rules.SelectMany(x => x.Groups).SelectMany(x => x.Issues)
                                    .Any(i => i.Text.Contains(step.Value))) return;
            // Без GUID: то же сообщение уже лежит в правиле с тем же именем.
            if (guids.Count == 0 && r.Rules.Any(x => x.Name == title &&
                x.Groups.Any(g => g.Title == norm || g.Issues.Any(i => i.Text == norm)))) return;
            // Без GUID: правило с тем же именем не провалено.
            if (guids.Count == 0 && r.Rules.Any(x => x.Name == title && !x.Failed)) return;
            // Без GUID: группа с тем же заголовком вне правил BCF уже содержит замечания.
            if (guids.Count == 0 && r.Rules.Any(x => !x.Id.StartsWith("bcf:", StringComparison.Ordinal) &&
                x.Groups.Any(g => g.Title == title && g.Issues.Count > 0))) return;
            // Требование с элементами — в группу с тем же заголовком.
            if (text.StartsWith("Требование:", StringComparison.Ordinal))
            {
                // The first group anywhere whose title equals the topic title takes the issue,
                // with bare GUID references, and is marked failed. Without such a group, the
                // comment falls through to the BCF rule.
                var side = r.Rules.SelectMany(x => x.Groups).FirstOrDefault(x => x.Title == title);
                if (side != null)
                {
                    var ii = new SpIssue { Text = text, Detail = text, Kind = "attr" };
                    foreach (string gg in guids) ii.Refs.Add(new SpRef { Guid = gg, Model = model });
                    side.Issues.Add(ii);
                    if (side.Status != "fail") side.Status = "fail";
                    return;
                }
            }
            // The host rule name uses the model when there is one, otherwise the title. Topics
            // from the same model therefore share one host rule whatever their titles.
            var host = r.Rules.FirstOrDefault(x => x.Name == "BCF: " + (model.Length > 0 ? "модель " + model : title));
            if (host == null)
            {
                // The new rule's id carries the title of the topic that created it. The "bcf:"
                // prefix is what the group-title check above uses to tell BCF rules apart.
                host = new SpRule { Id = "bcf:" + title, Name = "BCF: " + (model.Length > 0 ? "модель " + model : title), Section = "Замечания BCF" };
                r.Rules.Add(host);
            }
            // All comments for a host go into its first group, titled after the first topic, even
            // when later topics have other titles.
            var grp = host.Groups.FirstOrDefault();
            if (grp == null) { grp = new SpGroup { Title = title, Status = "fail" }; host.Groups.Add(grp); }
            // The kind comes from the text prefix: «Несоответствующее значение» gives xml,
            // «Требование:» gives attr, and everything else gives other.
            var ni = new SpIssue { Text = text, Detail = text,
                Kind = text.StartsWith("Несоответствующее значение", StringComparison.Ordinal) ? "xml"
                     : text.StartsWith("Требование:", StringComparison.Ordinal) ? "attr" : "other" };
            // Links in the text give named references with their IFC classes. These references
            // start without GUIDs.
            foreach (Match m in MdRef.Matches(text))
            {
                var rr = RefFromName(m.Groups[1].Value, "", model);
                rr.IfcClass = "Ifc" + m.Groups[3].Value;
                ni.Refs.Add(rr);
            }
            // Viewpoint GUIDs fill the linked references by position. GUIDs left over become bare
            // references for the topic's model.
            for (int i = 0; i < guids.Count; i++)
            {
                if (i < ni.Refs.Count) ni.Refs[i].Guid = guids[i];
                else ni.Refs.Add(new SpRef { Guid = guids[i], Model = model });
            }
            if (r.Images.ContainsKey(vp)) ni.Image = vp;
            if (ni.Kind == "attr")
            {
                // A parsed requirement goes into the group's Reqs. The issue itself is added only
                // if it has references, so a requirement with no elements appears only as a
                // requirement.
                var reqPart = ParseReq(text);
                if (reqPart != null) { grp.Reqs.Add(reqPart); if (ni.Refs.Count == 0) return; }
            }
            grp.Issues.Add(ni);
        }

        // IFC GlobalId (22 символа, своя base64-кодировка) → GUID в hex (32 символа)
        private const string B64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        /// <summary>
        /// Any input that is not exactly 22 characters gives "".
        /// </summary>
        public static string GuidHex(string ifc)
        {
            if (ifc == null || ifc.Length != 22) return "";
            System.Numerics.BigInteger v = System.Numerics.BigInteger.Zero;
            foreach (char c in ifc.ToCharArray())
            {
                // A character outside the 64-symbol alphabet makes the result "".
                int d = B64.IndexOf(c);
                if (d < 0) return "";
                // Digits are read most significant first. Twenty-two base-64 digits hold 132 bits,
                // four more than a 128-bit GUID.
                v = v * 64 + d;
            }
            // "x32" pads to at least 32 hex digits. If the first digit is above 3, the value
            // exceeds 128 bits and only the last 32 hex digits are kept.
            string h = v.ToString("x32");
            return h.Length <= 32 ? h : h.Substring(h.Length - 32);
        }
    }
}
