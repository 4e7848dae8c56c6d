/*
 * Adapts the zones-and-rooms check to Renga. The constructor sets the window's static CAD label
 * and Renga wording. Run has Scopes group rooms and walls by level, lets the user pick levels,
 * then passes the same room and wall dictionaries into Collect, so Scopes must run first within
 * one Run. Collect turns each chosen level into a PlanIn, using Curve and Tess to convert Renga
 * curves into point lists that carry a chord tolerance. Show selects found objects in Renga by
 * their ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Renga;
using IxtaTix;

namespace PriviVia
{
    // Проверка зон и помещений — адаптер для Renga: помещения и стены уровня
    // собираются в план проверки, найденные объекты выделяются в модели.
    public class RengaZonesHost : IZonesHost
    {
        private readonly IApplication app;

        public RengaZonesHost(IApplication a)
        {
            app = a;
            // These are static fields of ZonesWindow, so the values set here are shared by every
            // window, not only the one this host serves.
            ZonesWindow.Cad = "Renga";
            // Each entry pairs a fragment of the window text with its Renga wording; the last
            // entry adds a Visibility attribute that collapses the marker checkbox.
            ZonesWindow.XamlText = new Dictionary<string, string>()
            {
                { "Проверка зон и помещений", "Проверка помещений" },
                { "Границы зон (Area) и помещений (Room): разрывы и перехлёсты, наложения, очень короткие участки, острые углы, узкие места у дуг и линий",
                  "Контуры помещений Renga: разрывы и перехлёсты, заход в стену у помещений с ручным контуром, очень короткие участки, острые углы, узкие места" },
                { "ЗОНЫ / ПОМЕЩЕНИЯ", "ПРОВЕРЯТЬ" },
                { "ЗОНЫ И ПОМЕЩЕНИЯ", "ПОМЕЩЕНИЯ" },
                { "Content=\"Показать зону\"", "Content=\"Показать помещение\"" },
                // у Renga флажок метки скрыт
                { "x:Name=\"chkMarker\" Content=\"Метка\"", "x:Name=\"chkMarker\" Visibility=\"Collapsed\" Content=\"Метка\"" },
            };
        }

        // кривая Renga в точки модели; дуга дробится так, чтобы отклонение хорды было мало
        static void Tess(ICurve2D c, CurveIn ci)
        {
            switch (c.Curve2DType)
            {
                case Curve2DType.Curve2DType_LineSegment:
                    // Only the two ends are added; Add drops a begin point equal to the previous
                    // end, so chained segments share one vertex.
                    Add(ci, c.GetBeginPoint()); Add(ci, c.GetEndPoint()); return;
                case Curve2DType.Curve2DType_PolyCurve:
                    // Segments are appended in order into the same CurveIn. If the polycurve
                    // interface is not returned, control falls through to the parameter sampling
                    // below.
                    if (c.GetInterfaceByName("IPolyCurve2D") is IPolyCurve2D pc)
                    {
                        for (int i = 0; i < pc.GetSegmentCount(); i++) Tess(pc.GetSegment(i), ci);
                        return;
                    }
                    break;
            }
            double lo = c.MinParameter, hi = c.MaxParameter;
            double len = c.GetLength();
            var arc = c.GetInterfaceByName("IArc2D") as IArc2D;
            int n;
            if (arc != null)
            {
                double r = Math.Max(arc.GetRadius(), 1e-6);
                double arcLen = len / r;            // длина дуги в радианах
                // Angle whose chord sags exactly one unit below the arc, from r·(1 − cos(θ/2)) =
                // 1; for r = 1000 it is about 0.0894 rad, and for r below 0.5 the clamp gives
                // acos(−1), so the cell is a full turn.
                double cell = 2 * Math.Acos(Math.Max(-1.0, 1.0 - 1.0 / r));
                // For a quarter arc of radius 1000: π/2 / 0.0894 ≈ 17.6, so n = 18; the result is
                // clamped to 2…720.
                n = Math.Max(2, Math.Min(720, (int)Math.Ceiling(arcLen / Math.Max(cell, 0.001))));
                double step = arcLen / n;
                // Sagitta of one step, about 0.95 for the example above; the largest value over
                // all pieces is kept, because one CurveIn can hold several curves.
                ci.Tol = Math.Max(ci.Tol, r * (1.0 - Math.Cos(step / 2)));
                // Only the default kind is upgraded, so a caller's kind such as "wall" survives an
                // arc.
                if (ci.Kind == "line") ci.Kind = "arc";
            }
            else
            {
                // прочие кривые: примерно одна точка на 50 единиц длины
                n = Math.Max(8, Math.Min(400, (int)(len / 50.0)));
                ci.Tol = Math.Max(ci.Tol, 1.0);
                ci.Kind = "curve";
            }
            // Samples n + 1 points evenly in parameter, not in length, from MinParameter to
            // MaxParameter inclusive.
            for (int i = 0; i <= n; i++) Add(ci, c.GetPointOn(lo + (hi - lo) * i / n));
        }
        static void Add(CurveIn ci, Point2D p)
        {
            var last = ci.Pts.Count > 0 ? ci.Pts[ci.Pts.Count - 1] : null;
            // Skips a point within 1e-6 of the previous one on both axes, so repeated joints do
            // not create zero-length segments.
            if (last == null || Math.Abs(last[0] - p.X) > 1e-6 || Math.Abs(last[1] - p.Y) > 1e-6)
                ci.Pts.Add(new[] { p.X, p.Y });
        }
        internal static CurveIn Curve(ICurve2D c, long id, string kind = "line")
        {
            // Entry point for one Renga curve: a fresh CurveIn with the given id and kind, filled
            // by Tess.
            var ci = new CurveIn { Id = id, Kind = kind };
            Tess(c, ci);
            return ci;
        }
        static string Par(IModelObject o, Guid id)
        {
            try
            {
                var ps = o.GetParameters();
                // Any missing parameter set, absent parameter, null value or exception yields an
                // empty string, so callers never see null.
                return ps != null && ps.Contains(id) ? ps.Get(id).GetStringValue() ?? "" : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Sorts every project object into levels, rooms and walls, and returns one scope per level
        /// that has rooms, ordered by elevation. The out dictionaries are keyed by the level id
        /// from RAgr.LevelId.
        /// </summary>
        List<SchemeLevel> Scopes(out Dictionary<int, List<IModelObject>> rooms, out Dictionary<int, List<IModelObject>> walls)
        {
            var levels = new Dictionary<int, IModelObject>();
            rooms = new Dictionary<int, List<IModelObject>>();
            walls = new Dictionary<int, List<IModelObject>>();
            foreach (var o in RAgr.Objects(app.Project))
            {
                // Levels are only remembered for names and elevations; they are not grouped.
                if (o.ObjectType == RengaTypes.Level) { levels[o.Id] = o; continue; }
                var map = o.ObjectType == RengaTypes.Room ? rooms
                    : o.ObjectType == RengaTypes.Wall ? walls : null;
                if (map == null) continue;
                int lvl = RAgr.LevelId(o);
                if (!map.TryGetValue(lvl, out var list)) map[lvl] = list = new List<IModelObject>();
                list.Add(o);
            }
            var res = new List<SchemeLevel>();
            foreach (var kv in rooms)
            {
                // A room's level id may have no matching level object; then lvl stays null, the
                // elevation is 0 and the name falls back to "уровень" plus the id.
                levels.TryGetValue(kv.Key, out var lvl);
                double z = 0;
                // An elevation that cannot be read leaves z at 0 rather than dropping the level.
                try { z = lvl != null ? lvl.GetParameters().Get(RengaParams.LevelElevation).GetDoubleValue() : 0; }
                catch (Exception) { }
                res.Add(new SchemeLevel { Kind = "rooms", SchemeId = 0, LevelId = kv.Key,
                    Scheme = "Помещения", Level = lvl?.Name ?? "уровень " + kv.Key, Elevation = z });
            }
            // Lowest level first; levels with equal elevation keep their relative order, since
            // OrderBy is stable.
            return res.OrderBy(s => s.Elevation).ToList();
        }

        /// <summary>
        /// Builds one PlanIn per chosen scope. Walls become closed contour polygons in WallPolys;
        /// rooms become AreaIn records with number, name, area, marker and outline loops. Errors in
        /// one wall or room are caught locally, so the remaining objects are still collected.
        /// </summary>
        public List<PlanIn> Collect(IEnumerable<SchemeLevel> chosen, Dictionary<int, List<IModelObject>> rooms, Dictionary<int, List<IModelObject>> walls)
        {
            var plans = new List<PlanIn>();
            foreach (var sc in chosen)
            {
                var p = new PlanIn { Kind = "rooms", Scheme = sc.Scheme, Level = sc.Level, SchemeId = sc.SchemeId, LevelId = sc.LevelId };
                // Levels without walls simply produce no wall polygons.
                if (walls.TryGetValue((int)sc.LevelId, out var levelWalls))
                    foreach (var o in levelWalls)
                        try
                        {
                            if (!(o.GetInterfaceByName("IWallParams") is IWallParams wp)) continue;
                            // Wall footprint contour; a wall without one is skipped.
                            var c = wp.GetContour()?.GetContour();
                            if (c == null) continue;
                            var ci = Curve(c, o.Id, "wall");
                            // Reassigned after Curve because Tess sets the kind to "curve" for
                            // non-arc curves.
                            ci.Kind = "wall"; ci.Name = o.Name ?? ""; ci.Width = wp.Thickness;
                            // Contours with fewer than three points are not kept. Kept ones are
                            // closed by repeating the first point when the ends differ by more
                            // than 1e-6.
                            if (ci.Pts.Count >= 3)
                            {
                                var a0 = ci.Pts[0]; var a1 = ci.Pts[ci.Pts.Count - 1];
                                if (Math.Abs(a0[0] - a1[0]) > 1e-6 || Math.Abs(a0[1] - a1[1]) > 1e-6)
                                    ci.Pts.Add(new[] { a0[0], a0[1] });
                                p.WallPolys.Add(ci);
                            }
                        }
                        catch (Exception) { }
                foreach (var o in rooms[(int)sc.LevelId])
                {
                    var a = new AreaIn { Id = o.Id,
                        Number = Par(o, RengaParams.RoomNumber), Name = Par(o, RengaParams.RoomName) };
                    // If the quantity text does not parse as an invariant-culture number, TryParse
                    // leaves AreaM2 at 0.
                    double.TryParse(RAgr.Read(o,
                            new RSrc { Kind = "qty", Id = RengaQty.GrossFloorArea }),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out a.AreaM2);
                    try
                    {
                        // Objects without the IRoom interface keep no marker or loops and are
                        // marked as not placed.
                        if (o.GetInterfaceByName("IRoom") is IRoom r)
                        {
                            var mk = r.MarkerPosition;            // точка маркера помещения
                            a.Loc = new[] { mk.X, mk.Y };
                            // контур — по вычисленной области помещения; если её нет —
                            // по базовой линии. Каждый контур области — своя группа.
                            IRegion2D reg = null;
                            // A failing region calculation is swallowed so the baseline fallback
                            // below can still run.
                            try { reg = r.CalculateRegion(r.ControlPoint)?.Region; }
                            catch (Exception) { }
                            // Fallback: the baseline becomes a single loop holding one CurveIn.
                            if (reg == null || reg.GetContourCount() == 0)
                            {
                                if (o.GetInterfaceByName("IBaseline2DObject") is IBaseline2DObject bl)
                                {
                                    var baseline = bl.GetBaseline();
                                    if (baseline != null)
                                        a.Loops.Add(new List<CurveIn> { Curve(baseline, o.Id) });
                                }
                            }
                            if (reg != null)
                                for (int k = 0; k < reg.GetContourCount(); k++)
                                {
                                    var kc = reg.GetContour(k);
                                    var group = new List<CurveIn>();
                                    // A polycurve contour is split so that each segment becomes
                                    // its own CurveIn in the group, keeping segment ids and kinds
                                    // apart. Any other contour is one curve.
                                    if (kc.Curve2DType == Curve2DType.Curve2DType_PolyCurve
                                        && kc.GetInterfaceByName("IPolyCurve2D") is IPolyCurve2D pc)
                                    {
                                        for (int s = 0; s < pc.GetSegmentCount(); s++)
                                            group.Add(Curve(pc.GetSegment(s), o.Id));
                                    }
                                    else group.Add(Curve(kc, o.Id));
                                    // Empty groups are not added, so every loop in Loops has at
                                    // least one curve.
                                    if (group.Count > 0) a.Loops.Add(group);
                                }
                        }
                        else a.Placed = false;
                    }
                    catch (Exception) { }
                    // у помещений с ручным контуром его участки идут и в отдельные линии
                    try
                    {
                        // The same CurveIn objects are added to Lines, so they are shared between
                        // the room's loops and the plan's lines, not copied.
                        if (o.GetInterfaceByName("IRoom") is IRoom r && !r.Automatic)
                            foreach (var l in a.Loops.SelectMany(l => l)) p.Lines.Add(l);
                    }
                    catch (Exception) { }
                    p.Areas.Add(a);
                }
                plans.Add(p);
            }
            return plans;
        }

        public void Run(ZonesWindow ui)
        {
            try
            {
                // Without an open project only a hint is shown and nothing is collected.
                if (app.Project == null)
                {
                    ui.Status("Откройте проект Renga и нажмите «Проверить».");
                    return;
                }
                Dictionary<int, List<IModelObject>> rooms, walls;
                // Scopes fills rooms and walls here; Collect below reuses them for the levels the
                // user chose.
                ui.SetScopes(Scopes(out rooms, out walls));
                var chosen = ui.Chosen();
                ui.Status("Сбор помещений и стен…",
                    10);
                // Lets the window process pending messages so the status text appears before the
                // collection starts.
                ZonesWindow.DoEvents();
                var fileName = app.Project.FilePath;
                // The report name is the project file name without extension, or a generic label
                // when the project has no path yet.
                ui.Analyze(Collect(chosen, rooms, walls),
                           string.IsNullOrEmpty(fileName) ? "проект Renga" : System.IO.Path.GetFileNameWithoutExtension(fileName));
            }
            catch (Exception e) { ui.Fail(e); }
        }

        public void Show(ZonesWindow ui, PlanIn plan, double x0, double y0, double x1, double y1, List<long> ids, double[] marker, string ok)
        {
            try
            {
                // Ids are narrowed to int for the Renga API; non-positive ids and duplicates are
                // dropped.
                var shown = ids.Select(x => (int)x).Where(x => x > 0).Distinct().ToArray();
                if (shown.Length == 0) { ui.Status(ok); return; }
                // Selection happens first; the view is asked to show the objects only when the
                // active view is a model view.
                app.Selection.SetSelectedObjects(shown);
                (app.ActiveView as IModelView)?.ShowObjects(shown);
                ui.Status(ok + " · " + "выделено в Renga" + ": " + shown.Length);
            }
            catch (Exception e) { ui.Status("Не удалось показать" + ": " + e.Message); }
        }

        public void Closed()
        {
        }
    }
}
