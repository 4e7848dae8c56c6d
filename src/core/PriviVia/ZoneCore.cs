/*
 * Holds the input and result models of the zones-and-rooms check and the static helpers around the
 * analysis. Hosts fill PlanIn with lines, wall polygons and AreaIn loops; Analyze hands a plan and
 * its thresholds to a new Analyzer and returns a PlanRes of per-area places and orphans. Problem
 * kinds are ranked by Order and titled by Titles. Num, Mm, Deg and W format numbers and curve
 * names for the Russian report texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PriviVia
{
    // Проверка зон и помещений — модели входа/выхода и движок анализа:
    // разрывы, перехлёсты, наложения, очень короткие участки, острые
    // углы, узкие места, висящие концы.
    public class Settings
    {
        public const double Eps = 0.1;
        /// <summary>
        /// Thresholds used by the analysis; each instance starts with these defaults.
        /// </summary>
        public double ShortMm = 10, GapMm = 50, CloseMm = 50, AngleDeg = 10;
    }
    public class CurveIn
    {
        /// <summary>
        /// Default −1 marks a curve without a model object.
        /// </summary>
        public long Id = -1;
        public string Kind = "line";
        public double Tol;     // отклонение хорды от кривой; 0 — прямая
        public double Width;    // стена: толщина
        public List<double[]> Pts = new List<double[]>();
        public string Name = "";   // имя стены
    }
    public class AreaIn
    {
        public long Id;
        public string Number = "", Name = "";
        public double AreaM2;
        public bool Placed = true;
        public double[] Loc;                            // (x, y) маркера в модели; null — нет
        /// <summary>
        /// Each inner list is one contour, made of one or more curves.
        /// </summary>
        public List<List<CurveIn>> Loops = new List<List<CurveIn>>();
    }
    public class PlanIn
    {
        public string Kind = "areas";   // "rooms" — помещения, иначе зоны
        /// <summary>
        /// Any kind other than "rooms", including an empty one, is treated as zones.
        /// </summary>
        public bool Rooms { get { return Kind == "rooms"; } }
        public string Scheme = "", Level = "";
        public long SchemeId = -1, LevelId = -1;
        public long ViewId = -1;
        public List<CurveIn> Lines = new List<CurveIn>();
        public List<CurveIn> Walls = new List<CurveIn>();
        public List<CurveIn> WallPolys = new List<CurveIn>();   // контуры стен в плане
        public List<AreaIn> Areas = new List<AreaIn>();
    }
    public class SchemeLevel
    {
        public string Kind = "areas";   // "rooms" — помещения, иначе зоны
        public long SchemeId, LevelId;
        public string Scheme, Level;
        public double Elevation;         // отметка уровня
        public override string ToString() { return Scheme + " · " + Level; }
    }
    public class Place
    {
        public List<string> Kinds = new List<string>();
        public List<string> Texts = new List<string>();
        public List<long> Ids = new List<long>();
        /// <summary>
        /// The first recorded kind names the place; all texts are joined with "; ".
        /// </summary>
        public string Kind { get { return Kinds.Count > 0 ? Kinds[0] : ""; } }
        public string Text { get { return string.Join("; ", Texts); } }
        public double X, Y;
        public double X0, Y0, X1, Y1;                    // ограничивающий прямоугольник в модели
    }
    public class AreaRes
    {
        public AreaIn Area;
        public List<Place> Places = new List<Place>();
        public double OutlineM2;                          // площадь по собственному контуру
        public string Ifc = "";
    }
    public class PlanRes
    {
        public PlanIn Plan;
        public List<AreaRes> Areas = new List<AreaRes>();
        public List<Place> Orphans = new List<Place>();
    }
    public static class ZoneCore
    {
        // ===== виды проблем и порядок сортировки =====
        public static readonly string[] Order = { "unenclosed", "gap", "overshoot", "overlap", "outline", "area", "short", "sharp", "narrow", "free" };
        public static readonly Dictionary<string, string> Titles = new Dictionary<string, string>()
        {
            { "unenclosed", "Не замкнуто" }, { "gap", "Недотянуто" }, { "overshoot", "Перехлёст" },
            { "overlap", "Наложение" }, { "outline", "Контур не сходится" }, { "area", "Площадь не сходится" },
            { "short", "Короткий участок" }, { "sharp", "Острый угол" }, { "narrow", "Узкое место" },
            { "free", "Висящий конец" }
        };
        /// <summary>
        /// Unknown kinds sort after every listed kind.
        /// </summary>
        public static int Rank(string kind)
        {
            int i = Array.IndexOf(Order, kind);
            return i < 0 ? Order.Length : i;
        }

        // ===== движок =====
        public static PlanRes Analyze(PlanIn plan, Settings st)
        {
            // A new Analyzer is built for every call.
            return new Analyzer(plan, st).Run();
        }
        // ===== числа и слова =====
        public static string Num(double v, int dec)
        {
            long p = 1;
            for (int i = 0; i < dec; i++) p *= 10;
            // Rounds half up at dec decimals: Num(3.14159, 2) gives p = 100 and s = floor(314.659)
            // = 314, which prints as "3,14" with a comma separator.
            long s = (long)Math.Floor(v * p + 0.5);
            if (dec == 0) return s.ToString(CultureInfo.InvariantCulture);
            // Padding keeps leading zeros in the fraction, so 3.05 prints as "3,05".
            string frac = (s % p).ToString(CultureInfo.InvariantCulture).PadLeft(dec, '0');
            return (s / p).ToString(CultureInfo.InvariantCulture) + "," + frac;
        }
        public static string Mm(double v)
        {
            if (v < 0.05) return "<0,1 мм";
            // Below 9.95 one decimal is shown (9.94 gives "9,9 мм"); below 999.5 whole millimetres
            // (12.3 gives "12 мм"); otherwise metres with two decimals (1234 gives "1,23 м").
            return Math.Floor(v * 10 + 0.5) < 100 ? Num(v, 1) + " " + "мм"
                 : Math.Floor(v + 0.5) < 1000 ? Num(v, 0) + " " + "мм" : Num(v / 1000.0, 2) + " " + "м";
        }
        /// <summary>
        /// One decimal below 9.95°, whole degrees above.
        /// </summary>
        public static string Deg(double v) { return (Math.Floor(v * 10 + 0.5) < 100 ? Num(v, 1) : Num(v, 0)) + "°"; }
        // падежные формы названия по виду кривой
        static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            { "line", new[] { "линия", "линии", "линию", "линией" } },      // им., род., вин., тв.
            { "arc", new[] { "дуга", "дуги", "дугу", "дугой" } },
            { "ellipse", new[] { "эллипс", "эллипса", "эллипс", "эллипсом" } },
            { "spline", new[] { "сплайн", "сплайна", "сплайн", "сплайном" } },
            { "curve", new[] { "кривая", "кривой", "кривую", "кривой" } },
            { "wall", new[] { "стена", "стены", "стену", "стеной" } }
        };
        public static string W(string kind, int form, bool cap = false)
        {
            string[] w;
            // Form is an index into the four case forms listed above. Unknown or null kinds use
            // the "curve" words, and cap uppercases only the first letter.
            if (!Words.TryGetValue(kind ?? "", out w)) w = Words["curve"];
            string s = w[form];
            return cap ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        }
    }
}
