/*
 * Computes indicator values from spaces and civil elements: Compute places each space into report
 * rows by its RusName, FNO, basement and residential-room flags, adding its area to result keys.
 * It then groups apartment spaces into apartments, classifies civil elements by name words and
 * adds notes on gaps. Compute clears and refills each space's Rows, so it mutates its input, and
 * apartment grouping relies on those rows. The XML side reads a file with its encoding, reads
 * indicator values from root child tags named in Indicators, and returns an updated XML text
 * without writing it. Backup copies a file beside the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace IxtaTix
{
    /// <summary>Помещение (IfcSpace) для подсчёта ТЭП.</summary>
    public class TepSpace
    {
        public string Model = "", Id = "", Uid = "", Number = "", RoomName = "", RusName = "", MsskName = "", MsskCode = "";
        public string GroupType = "", GroupNum = "", Obj = "", Sub = "", Storey = "", Fno = "";
        /// <summary>
        /// AreaFromRenga marks areas from that source; Add also sums these separately into
        /// FromRenga.
        /// </summary>
        public bool Host, AreaFromRenga;
        public double Area;
        /// <summary>
        /// Nullable flags: Compute treats only true as true, so null acts like false.
        /// </summary>
        public bool? Basement, ResRoom;
        /// <summary>Строки ТЭП, в которые вошло помещение («3. СПП», «4.1 наземная», …).</summary>
        public List<string> Rows = new List<string>();
        /// <summary>
        /// True once Compute has put the space into at least one row.
        /// </summary>
        public bool Matched => Rows.Count > 0;
        public bool IsApt => GroupType.IndexOf("кварт", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// A \x01 separator keeps the object, section and number from running together; the number
        /// is trimmed.
        /// </summary>
        public string AptKey => Obj + "\x01" + Sub + "\x01" + GroupNum.Trim();
    }

    /// <summary>Элемент благоустройства (IfcCivilElement).</summary>
    public class TepCivil { public string Model = "", Id = "", Name = ""; public double Area; }

    /// <summary>
    /// Filled by Compute from apartment spaces that share one AptKey.
    /// </summary>
    public class TepApartment
    {
        public string Obj = "", Sub = "", Num = "", Range = "";
        public List<string> Storeys = new List<string>();
        public int Rooms;
        public List<TepSpace> Spaces = new List<TepSpace>();
        public double NoSummer, Summer, Total;
        public List<string> Notes = new List<string>();
    }

    public class TepResult
    {
        /// <summary>
        /// Sums keyed by indicator Key; Counts holds how many contributions each sum got, and for
        /// aptCount it holds the apartment count.
        /// </summary>
        public Dictionary<string, double> Values = new Dictionary<string, double>();
        public Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>Часть значения от помещений, площадь которых взята из Renga.</summary>
        public Dictionary<string, double> FromRenga = new Dictionary<string, double>();
        public List<string> Notes = new List<string>();
        public List<TepSpace> Spaces = new List<TepSpace>();
        public List<TepApartment> Apartments = new List<TepApartment>();
    }

    public class TepIndicator
    {
        public string Key = "", Title = "";
        /// <summary>
        /// XML element local names; reading tries them in order, and an element that has to be
        /// added uses the first one.
        /// </summary>
        public string[] Tags = new string[0];
        public bool IsCount;
    }

    /// <summary>ТЭП по помещениям (правила сайта PELRANO) и XML АГР: чтение, запись, копия.</summary>
    public static class TepCore
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static TepIndicator I(string key, string title, params string[] tags) { return new TepIndicator { Key = key, Title = title, Tags = tags }; }

        /// <summary>
        /// List order sets the order of ReadXml results and of elements appended by WriteXml.
        /// </summary>
        public static readonly List<TepIndicator> Indicators = new List<TepIndicator>
        {
            I("siteArea", "Площадь участка", "Area"),
            I("sppTotal", "Суммарная поэтажная площадь (СПП)", "TotalFloorArea"),
            I("sppResidential", "СПП жилых зданий", "ResidentialPartArea"),
            I("sppResLiving", "СПП жилой части", "ResidentialPartOfResidentialArea"),
            I("sppResNonLiving", "СПП нежилой части жилых зданий", "NonResidentialPartOfResidentialArea"),
            I("sppNonResidential", "СПП нежилых зданий", "NonResidentialObjectsArea"),
            I("totalArea", "Общая площадь объекта", "TotalObjectArea"),
            I("aboveGround", "Общая площадь: наземная часть", "AboveGroundArea"),
            I("underground", "Общая площадь: подземная часть", "UndergroundArea"),
            I("nonResAboveGroundResBuilding", "Наземная нежилая часть жилых зданий", "NonResidentialAboveGroundAreaNonResidentialPart"),
            I("nonResAboveGroundNonResBuilding", "Наземная площадь нежилых зданий", "NonResidentialAboveGroundAreaNonResidentialObjects"),
            I("aptAreaNoSummer", "Площадь квартир без летних помещений", "ApartmentsAreaExSummerPremises", "ApartmentsArea"),
            I("aptTotalArea", "Общая площадь квартир (с летними)", "TotalApartmentsArea"),
            new TepIndicator { Key = "aptCount", Title = "Количество квартир", Tags = new[] { "ApartmentsCount" }, IsCount = true },
            I("greenArea", "Площадь озеленения", "GreenArea"),
            I("childPlayground", "Площадь детских площадок", "ChildrenPlaygroundArea"),
            I("adultRest", "Площадь площадок отдыха", "RecreationsArea"),
        };

        /// <summary>
        /// Substrings of MsskName that mark summer premises (loggias, balconies, terraces,
        /// verandas).
        /// </summary>
        static readonly string[] SummerWords = { "лоджи", "балкон", "террас", "веранд" };

        static bool Residential(string fno)
        {
            string f = (fno ?? "").Trim().ToLowerInvariant();
            // True for an FNO such as "Ф1.3", "f 1" or "1", where a 1 is followed by a dot or the
            // end, and for any FNO containing "жил" but not "нежил". "Ф10", "2.1" and an empty FNO
            // give false, so they count as non-residential.
            return Regex.IsMatch(f, @"^[фf]?\s*1(\.|$)") || (f.Contains("жил") && !f.Contains("нежил"));
        }

        static void Add(TepResult r, string key, double v, bool fromRenga)
        {
            // Missing keys start at zero; each call adds the value and increments the count by
            // one.
            r.Values[key] = (r.Values.TryGetValue(key, out double x) ? x : 0) + v;
            r.Counts[key] = (r.Counts.TryGetValue(key, out int n) ? n : 0) + 1;
            if (fromRenga) r.FromRenga[key] = (r.FromRenga.TryGetValue(key, out double y) ? y : 0) + v;
        }

        static void Row(TepResult r, TepSpace s, string row, params string[] keys)
        {
            // One space can go into several rows and keys, and each key gets its full area.
            s.Rows.Add(row);
            foreach (string k in keys) Add(r, k, s.Area, s.AreaFromRenga);
        }

        public static TepResult Compute(List<TepSpace> spaces, List<TepCivil> civil, double? site)
        {
            // The result keeps the same list of spaces, whose Rows are changed below.
            var r = new TepResult { Spaces = spaces };
            // The site area is stored directly rather than summed, with a count of 1.
            if (site.HasValue) { r.Values["siteArea"] = site.Value; r.Counts["siteArea"] = 1; }
            foreach (var s in spaces)
            {
                // Clearing first keeps a repeated Compute on the same spaces from doubling rows.
                s.Rows.Clear();
                bool res = Residential(s.Fno), under = s.Basement == true, living = s.ResRoom == true;
                string name = s.RusName.Trim();
                if (string.Equals(name, "СПП в ГНС", StringComparison.OrdinalIgnoreCase))
                {
                    // Every "СПП в ГНС" space goes into sppTotal and then one split. Example: area
                    // 50, FNO "Ф1.3", ResRoom true adds 50 to sppTotal, sppResidential and
                    // sppResLiving.
                    Row(r, s, "3. СПП в ГНС", "sppTotal");
                    if (!res) Row(r, s, "3.2 СПП нежилых зданий", "sppNonResidential");
                    else if (living) Row(r, s, "3.1.1 СПП жилой части", "sppResidential", "sppResLiving");
                    else Row(r, s, "3.1.2 СПП нежилой части жилого здания", "sppResidential", "sppResNonLiving");
                }
                else if (string.Equals(name, "Общая площадь", StringComparison.OrdinalIgnoreCase))
                {
                    Row(r, s, "4. Общая площадь", "totalArea");
                    // Basement spaces go to underground only; the residential split applies to
                    // above-ground spaces.
                    if (under) Row(r, s, "4.2 подземная", "underground");
                    else if (!res) Row(r, s, "4.1 наземная (6. нежилые здания)", "aboveGround", "nonResAboveGroundNonResBuilding");
                    else if (!living) Row(r, s, "4.1 наземная (5. нежилая часть жилого здания)", "aboveGround", "nonResAboveGroundResBuilding");
                    else Row(r, s, "4.1 наземная", "aboveGround");
                }
                else if (s.IsApt)
                {
                    // Reached only when RusName is neither summary name; a summer word anywhere in
                    // MsskName puts the area in the total only, e.g. "Лоджия" adds to aptTotalArea
                    // but not aptAreaNoSummer.
                    string mssk = s.MsskName.ToLowerInvariant();
                    if (SummerWords.Any(w => mssk.Contains(w))) Row(r, s, "7. летнее помещение квартиры", "aptTotalArea");
                    else Row(r, s, "8. квартира без летних", "aptAreaNoSummer", "aptTotalArea");
                }
            }

            // квартиры: объект, секция и номер группы
            foreach (var g in spaces.Where(x => x.IsApt && x.Matched).GroupBy(x => x.AptKey))
            {
                var a = new TepApartment { Obj = g.First().Obj, Sub = g.First().Sub, Num = g.First().GroupNum.Trim(), Spaces = g.ToList() };
                a.Storeys = g.Select(x => x.Storey).Where(x => x.Length > 0).Distinct().OrderBy(x => x, Natural).ToList();
                a.Rooms = g.Count(x => x.ResRoom == true);
                a.Summer = g.Where(x => x.Rows.Any(t => t.StartsWith("7.", StringComparison.Ordinal))).Sum(x => x.Area);
                a.NoSummer = g.Where(x => x.Rows.Any(t => t.StartsWith("8.", StringComparison.Ordinal))).Sum(x => x.Area);
                a.Total = a.NoSummer + a.Summer;
                // Ranges by area without summer premises: 69.9 → "до 70 м²", 70 and 100 → "70–100
                // м²", 100.01 → "более 100 м²".
                a.Range = a.NoSummer < 70 ? "до 70 м²" : a.NoSummer <= 100 ? "70–100 м²" : "более 100 м²";
                if (a.Num.Length == 0) a.Notes.Add("нет номера квартиры (RUS_Group_Number)");
                if (a.Rooms == 0) a.Notes.Add("нет жилых комнат (RUS_ResidentalRoom = Да)");
                if (g.Any(x => x.Area <= 0)) a.Notes.Add("помещения без площади: " + g.Count(x => x.Area <= 0));
                r.Apartments.Add(a);
            }
            r.Apartments = r.Apartments.OrderBy(a => a.Obj, Natural).ThenBy(a => a.Sub, Natural).ThenBy(a => a.Num, Natural).ToList();
            int apts = r.Apartments.Count(a => a.Num.Length > 0);
            // Only numbered apartments are counted; the key is written, even as 0, whenever any
            // apartment space exists.
            if (apts > 0 || spaces.Any(x => x.IsApt)) { r.Values["aptCount"] = apts; r.Counts["aptCount"] = apts; }

            // благоустройство — по имени элемента
            foreach (var c in civil)
            {
                string n = c.Name.ToLowerInvariant();
                // Keywords are checked in order, so a name with both "озелен" and "детск" counts
                // as green area; other elements are ignored.
                string key = n.Contains("озелен") ? "greenArea" : n.Contains("детск") ? "childPlayground" : n.Contains("отдых") ? "adultRest" : null;
                if (key != null) Add(r, key, c.Area, false);
            }

            if (spaces.Count > 0 && !spaces.Any(x => x.Rows.Any(t => t.StartsWith("3. ", StringComparison.Ordinal))))
                r.Notes.Add("Нет помещений с RUS_Name «СПП в ГНС» — СПП не посчитана.");
            if (spaces.Count > 0 && !spaces.Any(x => x.Rows.Any(t => t.StartsWith("4.", StringComparison.Ordinal))))
                r.Notes.Add("Нет помещений с RUS_Name «Общая площадь» — общая площадь не посчитана.");
            // Counts matched spaces with an empty FNO, which Residential treats as
            // non-residential.
            int noFno = spaces.Count(x => x.Matched && x.Fno.Trim().Length == 0);
            if (noFno > 0) r.Notes.Add("У здания пуст RUS_FNO — " + noFno + " пом. посчитаны как нежилое здание.");
            int noArea = spaces.Count(x => x.Matched && x.Area <= 0);
            if (noArea > 0) r.Notes.Add("Помещений без площади (RUS_Area): " + noArea + ".");
            int noNum = r.Apartments.Count(a => a.Num.Length == 0);
            if (noNum > 0) r.Notes.Add("Помещения квартир без номера (RUS_Group_Number) — в количество квартир не вошли: " + r.Apartments.Where(a => a.Num.Length == 0).Sum(a => a.Spaces.Count) + " пом.");
            int unmatched = spaces.Count(x => !x.Matched);
            if (unmatched > 0) r.Notes.Add("Помещений вне ТЭП (не СПП, не общая площадь, не квартира): " + unmatched + " — см. вкладку «Помещения».");
            return r;
        }

        public static string Format(TepIndicator ind, double v)
        {
            // Counts are rounded to whole numbers; areas to at most two decimals with a dot and no
            // trailing zeros: 12 → "12", 7.456 → "7.46".
            return ind.IsCount ? Math.Round(v).ToString("0", Inv) : Math.Round(v, 2).ToString("0.##", Inv);
        }

        /// <summary>Сравнение строк с числами по значению: «Корпус 2» раньше «Корпус 10».</summary>
        public static readonly IComparer<string> Natural = Comparer<string>.Create((a, b) =>
        {
            // The capturing group keeps digit runs at odd indices: "Корпус 10" → ["Корпус ", "10",
            // ""].
            var x = Regex.Split(a ?? "", @"(\d+)");
            var y = Regex.Split(b ?? "", @"(\d+)");
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                // Digit runs are compared after stripping leading zeros, first by length and then
                // ordinally, so "2" < "10" and "007" equals "7". Text parts use the current
                // culture and ignore case.
                int c = i % 2 == 1
                    ? (x[i].TrimStart('0').Length != y[i].TrimStart('0').Length
                        ? x[i].TrimStart('0').Length.CompareTo(y[i].TrimStart('0').Length)
                        : string.CompareOrdinal(x[i].TrimStart('0'), y[i].TrimStart('0')))
                    : string.Compare(x[i], y[i], StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
            }
            // When all shared parts are equal, the string with fewer parts sorts first.
            return x.Length.CompareTo(y.Length);
        });

        // ---------------- XML АГР ----------------

        /// <summary>Текст файла; кодировка — по BOM или объявлению XML, чтобы записать обратно так же.</summary>
        public static string ReadFile(string path, out Encoding encoding)
        {
            Safety.EnsureEncodings();
            byte[] b = File.ReadAllBytes(path);
            // BOM detection covers UTF-8 (EF BB BF), UTF-16 little-endian (FF FE) and big-endian
            // (FE FF).
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) encoding = new UTF8Encoding(true);
            else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) encoding = Encoding.Unicode;
            else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) encoding = Encoding.BigEndianUnicode;
            else
            {
                // Without a BOM, the first 200 bytes are read as ASCII to find the XML
                // declaration. UTF-8 without BOM is the default, and a name the platform does not
                // know (ArgumentException) keeps that default.
                var m = Regex.Match(Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 200)), @"encoding\s*=\s*[""']([\w\-]+)[""']");
                encoding = new UTF8Encoding(false);
                if (m.Success && !m.Groups[1].Value.StartsWith("utf-8", StringComparison.OrdinalIgnoreCase))
                    try { encoding = Encoding.GetEncoding(m.Groups[1].Value); } catch (ArgumentException) { }
            }
            // The chosen encoding's preamble length is skipped so a BOM does not reach the text;
            // the returned encoding still reports that preamble to whoever writes the text back.
            int bom = encoding.GetPreamble().Length;
            return encoding.GetString(b, bom, b.Length - bom);
        }

        /// <summary>
        /// Looks only at direct children of the root and compares local names, so namespaces do not
        /// matter; the first match wins.
        /// </summary>
        static XElement Tag(XElement root, string name) { return root.Elements().FirstOrDefault(e => e.Name.LocalName == name); }

        /// <summary>Показатель → значение из XML; null — элемента нет или он пуст.</summary>
        public static Dictionary<string, double?> ReadXml(string text)
        {
            var root = XDocument.Parse(text).Root;
            var res = new Dictionary<string, double?>();
            foreach (var ind in Indicators)
            {
                // Every indicator gets a key, which stays null unless a tag parses.
                res[ind.Key] = null;
                foreach (string t in ind.Tags)
                {
                    var e = Tag(root, t);
                    double v;
                    // A comma is accepted as the decimal separator ("12,5" → 12.5); an empty or
                    // non-numeric element moves on to the next tag.
                    if (e != null && double.TryParse(e.Value.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out v)) { res[ind.Key] = v; break; }
                }
            }
            return res;
        }

        /// <summary>Текст XML с новыми значениями показателей: есть элемент — меняется его значение,
        /// нет — добавляется в корень; прочее остаётся как было.</summary>
        public static string WriteXml(string text, Dictionary<string, double> values, List<string> log)
        {
            // Whitespace is kept so untouched parts keep their layout.
            var doc = XDocument.Parse(text, LoadOptions.PreserveWhitespace);
            var root = doc.Root;
            foreach (var ind in Indicators)
            {
                double v;
                // Indicators missing from values leave the file as it is.
                if (!values.TryGetValue(ind.Key, out v)) continue;
                string val = Format(ind, v);
                // Every existing tag of the indicator is updated, e.g. both apartment-area tags
                // when both are present.
                var found = ind.Tags.Select(t => Tag(root, t)).Where(e => e != null).ToList();
                if (found.Count == 0)
                {
                    var e = new XElement(root.Name.Namespace + ind.Tags[0], val);
                    var last = root.Elements().LastOrDefault();
                    // The new element goes after the last child, preceded by a copy of the
                    // whitespace before that child, so it gets the same indentation. With no child
                    // elements it is simply appended.
                    if (last != null) last.AddAfterSelf(last.PreviousNode is XText ws ? new XText(ws.Value) : null, e);
                    else root.Add(e);
                    log.Add(ind.Tags[0] + ": добавлен = " + val);
                    continue;
                }
                foreach (var e in found)
                {
                    // The log records the old and new values.
                    log.Add(e.Name.LocalName + ": " + e.Value.Trim() + " → " + val);
                    e.Value = val;
                }
            }
            string body = doc.Root.ToString(SaveOptions.DisableFormatting);
            // Root.ToString omits the declaration, so it is put back on its own line.
            return doc.Declaration != null ? doc.Declaration + "\n" + body : body;
        }

        /// <summary>Копия файла рядом с ним; путь копии.</summary>
        public static string Backup(string path)
        {
            // The copy is named after the original plus a local time stamp (yyyyMMdd_HHmmss) and
            // ".bak"; a copy made within the same second is overwritten.
            string bak = path + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss", Inv) + ".bak";
            File.Copy(path, bak, true);
            return bak;
        }
    }
}
