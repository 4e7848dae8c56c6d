/*
 * Checks one plan: zone and room outlines, drawn lines and wall polygons. The constructor wraps
 * every line and wall curve in a Poly and opens an empty issue list per area id. Run first builds
 * closed rings for each area through CheckArea, which also reports breaks, short parts, sharp
 * angles and narrow spots. It then checks area overlaps and line problems, both of which read
 * those rings, and finally compares each area's stated size with its outline. Each problem is an
 * Item filed by Put under its area id, or among the orphans when the id is not a known area. Merge
 * clusters nearby items into Places, ordered by kind rank and then by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviVia
{
    // Движок проверки контуров: по каждой зоне/помещению — замкнутость, стыки участков,
    // площадь, короткие участки, острые углы, узкие места; по линиям — недотянутые,
    // перехлёсты, заходы в стену и выход за неё, наложения и висящие концы. Близкие проблемы одной
    // зоны сливаются в одно место.
    class Analyzer
    {
        readonly PlanIn plan;
        readonly Settings st;
        readonly List<Poly> lines = new List<Poly>(), walls = new List<Poly>();
        /// <summary>
        /// Only ids of plan areas are keys, so Put can tell area issues from orphans.
        /// </summary>
        readonly Dictionary<long, List<Item>> byArea = new Dictionary<long, List<Item>>();
        readonly List<Item> orphans = new List<Item>();

        public Analyzer(PlanIn plan, Settings st)
        {
            this.plan = plan; this.st = st;
            foreach (var c in plan.Lines) lines.Add(new Poly(c, lines.Count));
            foreach (var c in plan.WallPolys) walls.Add(new Poly(c, walls.Count));
            foreach (var a in plan.Areas) byArea[a.Id] = new List<Item>();
        }

        const double Eps = Settings.Eps;

        /// <summary>
        /// Items whose id is not a plan area, e.g. those of a line belonging to no area, go to
        /// orphans.
        /// </summary>
        void Put(Item it, long areaId)
        {
            List<Item> list;
            if (byArea.TryGetValue(areaId, out list)) list.Add(it); else orphans.Add(it);
        }

        /// <summary>
        /// The first coordinate pair becomes the item's point; every pair, including the first, is
        /// passed to Item.Add.
        /// </summary>
        static Item Make(string kind, string text, double value, long id, params double[] xy)
        {
            var it = new Item(kind, false) { Text = text, Value = value, X = xy[0], Y = xy[1] };
            for (int i = 0; i + 1 < xy.Length; i += 2) it.Add(xy[i], xy[i + 1]);
            it.Id(id);
            return it;
        }

        public PlanRes Run()
        {
            var res = new PlanRes { Plan = plan };
            var rings = new Dictionary<long, List<Poly>>();
            foreach (var a in plan.Areas) rings[a.Id] = CheckArea(a);
            CheckOverlaps(rings);
            CheckLines(rings);
            foreach (var a in plan.Areas)
            {
                var ar = new AreaRes { Area = a, Places = Merge(byArea[a.Id]) };
                ar.OutlineM2 = OutlineM2(rings[a.Id]);
                // Tolerance is the larger of 0.01 m² and 0.5% of the outline, e.g. an outline of
                // 20 m² allows 0.1, so a stated 20.15 is reported, while for a 1 m² outline the
                // 0.01 floor applies.
                if (a.Placed && a.AreaM2 > 0 && rings[a.Id].Count > 0 && Math.Abs(a.AreaM2 - ar.OutlineM2) > Math.Max(0.01, ar.OutlineM2 * 0.005))
                {
                    // The note is placed at the area's location, or else at the centre of the box
                    // of its largest ring; Merge is rerun so the new item joins nearby places.
                    var r = rings[a.Id].OrderByDescending(p => Math.Abs(Signed(p))).First();
                    double x = a.Loc != null ? a.Loc[0] : (r.X0 + r.X1) / 2, y = a.Loc != null ? a.Loc[1] : (r.Y0 + r.Y1) / 2;
                    var it = Make("area", ZoneCore.Titles["area"] + ": " + ZoneCore.Num(a.AreaM2, 2) + " м², по контуру "
                        + ZoneCore.Num(ar.OutlineM2, 2) + " м²", Math.Abs(a.AreaM2 - ar.OutlineM2), a.Id, x, y);
                    it.Add(r.X0, r.Y0); it.Add(r.X1, r.Y1);
                    ar.Places = Merge(byArea[a.Id].Concat(new[] { it }).ToList());
                }
                res.Areas.Add(ar);
            }
            res.Orphans = Merge(orphans);
            return res;
        }

        // ---------------- зона: контуры ----------------

        // участки контура сцепляются по порядку; стык с разрывом — «контур не сходится»,
        // несошедшиеся концы — «не замкнуто»
        List<Poly> CheckArea(AreaIn a)
        {
            var rings = new List<Poly>();
            // A placed area without loops gets a "no outline" item at its location, or at (0, 0)
            // when it has none.
            if (a.Placed && a.Loops.Count == 0)
                Put(Make("outline", ZoneCore.Titles["outline"] + ": контура нет", 0, a.Id,
                    a.Loc != null ? a.Loc[0] : 0, a.Loc != null ? a.Loc[1] : 0), a.Id);
            foreach (var loop in a.Loops)
            {
                var pts = new List<double[]>();
                var tols = new List<double>();            // отклонение хорды для каждой точки
                foreach (var c in loop)
                {
                    if (c.Pts.Count == 0) continue;
                    ShortParts(c, a.Id);
                    var p = c.Pts;
                    if (pts.Count > 0)
                    {
                        var last = pts[pts.Count - 1];
                        double df = Dist(last, p[0]), db = Dist(last, p[p.Count - 1]);
                        // A part whose far end is nearer the previous point is reversed, so parts
                        // drawn in either direction still chain.
                        if (db < df) { p = p.AsEnumerable().Reverse().ToList(); df = db; }
                        // A break larger than Eps is reported, but the points are still appended
                        // so the ring can be built.
                        if (df > Eps)
                            Put(Make("outline", ZoneCore.Titles["outline"] + ": разрыв " + ZoneCore.Mm(df) + " между участками", df, a.Id,
                                (last[0] + p[0][0]) / 2, (last[1] + p[0][1]) / 2, last[0], last[1], p[0][0], p[0][1]), a.Id);
                    }
                    foreach (var q in p) { pts.Add(q); tols.Add(c.Tol); }
                }
                // Loops with fewer than two points form no ring; otherwise a distance between
                // first and last point above Eps is reported as not enclosed.
                if (pts.Count < 2) continue;
                double gap = Dist(pts[0], pts[pts.Count - 1]);
                if (gap > Eps)
                {
                    var e0 = pts[pts.Count - 1]; var e1 = pts[0];
                    Put(Make("unenclosed", ZoneCore.Titles["unenclosed"] + ": разрыв " + ZoneCore.Mm(gap), gap, a.Id,
                        (e0[0] + e1[0]) / 2, (e0[1] + e1[1]) / 2, e0[0], e0[1], e1[0], e1[1]), a.Id);
                }
                // The ring is closed by repeating the first point; Angles and Narrow rely on the
                // last point equalling the first.
                var ci = new CurveIn { Id = a.Id, Pts = pts.Concat(new[] { pts[0] }).ToList() };
                var ring = new Poly(ci, rings.Count);
                rings.Add(ring);
                Angles(ring, a.Id);
                Narrow(ring, Tols(ring, pts, tols), a.Id);
            }
            return rings;
        }

        static double Dist(double[] a, double[] b) { return Poly.Hyp(a[0] - b[0], a[1] - b[1]); }

        // отклонение хорды у вершин кольца (повторы точек Poly отбросил)
        static double[] Tols(Poly r, List<double[]> pts, List<double> tols)
        {
            var t = new double[r.N];
            // Walks the original points in order and gives each ring vertex the tolerance of the
            // first point equal to it within 1e-9; ring vertices left unmatched keep 0, and the
            // closing vertex copies vertex 0.
            for (int i = 0, k = 0; i < r.N && k < pts.Count; k++)
                if (Math.Abs(pts[k][0] - r.X[i]) < 1e-9 && Math.Abs(pts[k][1] - r.Y[i]) < 1e-9) t[i++] = tols[k];
            t[r.N - 1] = t[0];
            return t;
        }

        void ShortParts(CurveIn c, long id)
        {
            var p = new Poly(c, 0);
            // A curve with a chord tolerance is judged by its total length, so the short chords of
            // an approximated arc are not reported.
            if (c.Tol > 0)
            {
                if (p.Len > Eps && p.Len < st.ShortMm)
                {
                    double x, y; p.At(p.Len / 2, out x, out y);
                    Put(Make("short", ZoneCore.Titles["short"] + ": " + ZoneCore.W(p.Kind, 0) + " " + ZoneCore.Mm(p.Len), p.Len, id, x, y), id);
                }
                return;
            }
            for (int i = 0; i < p.N - 1; i++)
            {
                // S holds cumulative length along the polyline, so this difference is the segment
                // length.
                double l = p.S[i + 1] - p.S[i];
                if (l > Eps && l < st.ShortMm)
                    Put(Make("short", ZoneCore.Titles["short"] + " " + ZoneCore.Mm(l), l, id,
                        (p.X[i] + p.X[i + 1]) / 2, (p.Y[i] + p.Y[i + 1]) / 2, p.X[i], p.Y[i], p.X[i + 1], p.Y[i + 1]), id);
            }
        }

        // угол между соседними участками у каждой вершины кольца
        void Angles(Poly r, long id)
        {
            int n = r.N - 1;                                   // последняя точка кольца = первая
            if (n < 3) return;
            for (int i = 0; i < n; i++)
            {
                // Neighbours wrap around, e.g. with n = 4, vertex 0 is compared with vertices 3
                // and 1.
                int a = (i + n - 1) % n, b = (i + 1) % n;
                double ux = r.X[a] - r.X[i], uy = r.Y[a] - r.Y[i], vx = r.X[b] - r.X[i], vy = r.Y[b] - r.Y[i];
                double lu = Poly.Hyp(ux, uy), lv = Poly.Hyp(vx, vy);
                if (lu <= 0 || lv <= 0) continue;
                // The cosine is clamped against rounding; a right-angle corner gives 90, and a
                // thin spike gives a small angle, reported below AngleDeg.
                double deg = Math.Acos(Math.Max(-1, Math.Min(1, (ux * vx + uy * vy) / (lu * lv)))) * 180 / Math.PI;
                if (deg < st.AngleDeg)
                    Put(Make("sharp", ZoneCore.Titles["sharp"] + " " + ZoneCore.Deg(deg), deg, id, r.X[i], r.Y[i]), id);
            }
        }

        // две не соседние части контура ближе CloseMm: вершина против участка, до которого
        // по контуру далеко (угол, уступ и дуга не в счёт)
        void Narrow(Poly r, double[] tol, long id)
        {
            int n = r.N - 1;
            double per = r.Len;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // Segments that touch vertex i are skipped.
                    if (j == i || (j + 1) % n == i) continue;
                    double t;
                    double d = Poly.SegDist(r.X[i], r.Y[i], r.X[j], r.Y[j], r.X[j + 1], r.Y[j + 1], out t);
                    // Chord tolerances are subtracted, e.g. d = 100 with tol 5 at the vertex and
                    // 10 at the segment gives 85.
                    double eff = Math.Max(0, d - tol[i] - Math.Max(tol[j], tol[j + 1]));
                    if (eff >= st.CloseMm) continue;
                    double sq = r.S[j] + t * (r.S[j + 1] - r.S[j]), dc = Math.Abs(sq - r.S[i]);
                    // Pairs closer along the contour than 2·CloseMm + d, measured the shorter way
                    // round, are skipped, e.g. with CloseMm 300 and d 200 the points must be at
                    // least 800 apart along the outline.
                    if (Math.Min(dc, per - dc) <= 2 * st.CloseMm + d) continue;
                    double qx = r.X[j] + t * (r.X[j + 1] - r.X[j]), qy = r.Y[j] + t * (r.Y[j + 1] - r.Y[j]);
                    Put(Make("narrow", ZoneCore.Titles["narrow"] + " " + ZoneCore.Mm(eff), eff, id,
                        (r.X[i] + qx) / 2, (r.Y[i] + qy) / 2, r.X[i], r.Y[i], qx, qy), id);
                }
        }

        /// <summary>
        /// Shoelace sum over the closed ring; the sign follows the direction of traversal, so
        /// callers take the absolute value.
        /// </summary>
        static double Signed(Poly r)
        {
            double s = 0;
            for (int i = 0; i < r.N - 1; i++) s += r.X[i] * r.Y[i + 1] - r.X[i + 1] * r.Y[i];
            return s / 2;
        }

        // площадь по контуру: наибольшее кольцо — внешнее, прочие — отверстия; мм² → м²
        static double OutlineM2(List<Poly> rings)
        {
            if (rings.Count == 0) return 0;
            var a = rings.Select(r => Math.Abs(Signed(r))).OrderByDescending(x => x).ToList();
            // e.g. an outer ring of 20 000 000 mm² with a 2 000 000 mm² hole gives 18 m².
            return (a[0] - a.Skip(1).Sum()) / 1e6;
        }

        // ---------------- наложения зон ----------------

        void CheckOverlaps(Dictionary<long, List<Poly>> rings)
        {
            // Areas without rings take no part in overlap checks.
            var areas = plan.Areas.Where(a => rings[a.Id].Count > 0).ToList();
            for (int i = 0; i < areas.Count; i++)
                for (int j = i + 1; j < areas.Count; j++)
                {
                    Poly A = Outer(rings[areas[i].Id]), B = Outer(rings[areas[j].Id]);
                    // Pairs that fail Near(B, -Eps) are skipped before the costlier point tests.
                    if (!A.Near(B, -Eps)) continue;
                    // Tries a point of A inside B, then a point of B inside A, then boundaries
                    // that cross away from vertices.
                    double[] at = Overlap(A, B) ?? Overlap(B, A) ?? Crossing(A, B);
                    if (at == null) continue;
                    // Both areas get an item at the same point, each also tagged with the other
                    // area's id.
                    var first = Make("overlap", ZoneCore.Titles["overlap"] + " с «" + Label(areas[j]) + "»", 0, areas[i].Id, at[0], at[1]);
                    first.Id(areas[j].Id);
                    Put(first, areas[i].Id);
                    var it = Make("overlap", ZoneCore.Titles["overlap"] + " с «" + Label(areas[i]) + "»", 0, areas[j].Id, at[0], at[1]);
                    it.Id(areas[i].Id);
                    Put(it, areas[j].Id);
                }
        }

        static string Label(AreaIn a) { return (a.Number + " " + a.Name).Trim(); }
        static Poly Outer(List<Poly> r) { return r.OrderByDescending(p => Math.Abs(Signed(p))).First(); }

        // вершина или середина участка кольца A внутри B (не на границе) или центр A внутри B
        static double[] Overlap(Poly a, Poly b)
        {
            for (int i = 0; i < a.N - 1; i++)
                foreach (double f in new[] { 0, 0.5 })                // вершина и середина участка
                {
                    double x = a.X[i] + f * (a.X[i + 1] - a.X[i]), y = a.Y[i] + f * (a.Y[i + 1] - a.Y[i]);
                    // The point must be inside B and more than Eps from B's boundary, so shared
                    // edges do not count.
                    if (b.Inside(x, y) && b.Nearest(x, y, double.MaxValue, out _, out _, out _) > Eps) return new[] { x, y };
                }
            // Centroid fallback for rings with non-zero area, which catches overlaps where no
            // vertex or segment midpoint lies strictly inside.
            double s = Signed(a), cx = 0, cy = 0;
            if (Math.Abs(s) <= 0) return null;
            for (int i = 0; i < a.N - 1; i++)
            {
                double f = a.X[i] * a.Y[i + 1] - a.X[i + 1] * a.Y[i];
                cx += (a.X[i] + a.X[i + 1]) * f; cy += (a.Y[i] + a.Y[i + 1]) * f;
            }
            cx /= 6 * s; cy /= 6 * s;
            return b.Inside(cx, cy) && a.Inside(cx, cy) && b.Nearest(cx, cy, double.MaxValue, out _, out _, out _) > Eps ? new[] { cx, cy } : null;
        }

        // пересечение границ не в вершинах
        static double[] Crossing(Poly a, Poly b)
        {
            foreach (var c in a.Cross(b, Eps))
            {
                // c[2] and c[3] are used as positions along a and b; Seg gives the segment
                // containing each.
                int i = a.Seg(c[2]), j = b.Seg(c[3]);
                if (c[2] - a.S[i] > Eps && a.S[i + 1] - c[2] > Eps && c[3] - b.S[j] > Eps && b.S[j + 1] - c[3] > Eps)
                    return new[] { c[0], c[1] };
            }
            return null;
        }

        // ---------------- линии ----------------

        void CheckLines(Dictionary<long, List<Poly>> rings)
        {
            foreach (var l in lines)
            {
                // стены — у всех участков, сходятся их концы или нет
                IntoWall(l);
                // Wall checks run only for closed walls that pass Near within GapMm.
                foreach (var w in walls)
                    if (w.Closed && l.Near(w, st.GapMm)) { AlongWall(l, w, rings); Through(l, w); }
                // End checks run only for open lines longer than Eps.
                if (l.Closed || l.Len <= Eps) continue;
                End(l, 0);
                End(l, l.Len);
            }
            // линии, лежащие друг на друге; участки контуров двух помещений — их общая граница
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                    if (lines[i].Near(lines[j], Eps) && (lines[i].Id == lines[j].Id || !byArea.ContainsKey(lines[i].Id) || !byArea.ContainsKey(lines[j].Id)))
                        OnEachOther(lines[i], lines[j]);
        }

        // заход в стену: вершина линии внутри стены не глубже GapMm
        void IntoWall(Poly l)
        {
            // Depth is the largest distance to the boundary among the walls containing the vertex;
            // only entries deeper than Eps and no deeper than GapMm are reported.
            for (int i = 0; i < l.N; i++)
            {
                double depth = 0, bx = 0, by = 0, qx, qy, qs;
                foreach (var w in walls)
                {
                    if (!w.Closed || !w.Inside(l.X[i], l.Y[i])) continue;
                    double d = w.Nearest(l.X[i], l.Y[i], double.MaxValue, out qx, out qy, out qs);
                    if (d > depth) { depth = d; bx = qx; by = qy; }
                }
                if (depth > Eps && depth <= st.GapMm)
                    Put(Make("overshoot", ZoneCore.Titles["overshoot"] + ": заход в стену " + ZoneCore.Mm(depth), depth, l.Id, l.X[i], l.Y[i], bx, by), l.Id);
            }
        }

        // участок вдоль грани стены, не дошедший до неё: параллелен грани ближе GapMm,
        // полоса между ними не в стене и не в своём помещении
        void AlongWall(Poly l, Poly w, Dictionary<long, List<Poly>> rings)
        {
            List<Poly> own;
            rings.TryGetValue(l.Id, out own);
            for (int i = 0; i < l.N - 1; i++)
                for (int j = 0; j < w.N - 1; j++)
                {
                    double dx = w.X[j + 1] - w.X[j], dy = w.Y[j + 1] - w.Y[j], lw = w.S[j + 1] - w.S[j];
                    if (lw <= 0) continue;
                    // With a unit edge direction, h is the signed perpendicular offset from the
                    // edge line and t the position along it.
                    dx /= lw; dy /= lw;
                    double h0 = (l.X[i] - w.X[j]) * dy - (l.Y[i] - w.Y[j]) * dx, h1 = (l.X[i + 1] - w.X[j]) * dy - (l.Y[i + 1] - w.Y[j]) * dx;
                    // Keeps only segments parallel to the edge, not on it, and no farther than
                    // GapMm from it.
                    if (Math.Abs(h0 - h1) > Eps || Math.Abs(h0) <= Eps || Math.Abs(h0) > st.GapMm) continue;
                    double t0 = (l.X[i] - w.X[j]) * dx + (l.Y[i] - w.Y[j]) * dy, t1 = (l.X[i + 1] - w.X[j]) * dx + (l.Y[i + 1] - w.Y[j]) * dy;
                    // The overlap of the segment's projection with the edge, clipped to the edge
                    // length.
                    double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(lw, Math.Max(t0, t1));
                    if (hi - lo <= Eps) continue;
                    double m = (lo + hi) / 2, h = (h0 + h1) / 2, fx = w.X[j] + dx * m, fy = w.Y[j] + dy * m;
                    // A probe point halfway across the strip; an odd count of the area's rings
                    // containing it means it lies inside the area itself, allowing for holes.
                    double cx = fx + dy * h / 2, cy = fy - dx * h / 2;
                    if (w.Inside(cx, cy) || (own != null && own.Count(r => r.Inside(cx, cy)) % 2 == 1)) continue;
                    Put(Make("gap", ZoneCore.Titles["gap"] + " " + ZoneCore.Mm(Math.Abs(h)) + " до " + ZoneCore.W(w.Kind, 1), Math.Abs(h), l.Id,
                        fx + dy * h, fy - dx * h, fx, fy), l.Id);
                }
        }

        // участок проходит стену насквозь: выход за дальнюю грань — меньший из концов за стеной
        void Through(Poly l, Poly w)
        {
            for (int i = 0; i < l.N - 1; i++)
            {
                double lo = double.MaxValue, hi = double.MinValue, t;
                for (int j = 0; j < w.N - 1; j++)
                    if (Poly.SegX(l.X[i], l.Y[i], l.X[i + 1], l.Y[i + 1], w.X[j], w.Y[j], w.X[j + 1], w.Y[j + 1], out t, out _))
                    { lo = Math.Min(lo, t); hi = Math.Max(hi, t); }
                double len = l.S[i + 1] - l.S[i], dx = l.X[i + 1] - l.X[i], dy = l.Y[i + 1] - l.Y[i], m = (lo + hi) / 2;
                // lo and hi are the first and last crossings with the wall, as fractions of the
                // segment; both ends must lie outside the wall, the midpoint between crossings
                // inside, and every piece must be longer than Eps.
                if (lo * len <= Eps || (1 - hi) * len <= Eps || (hi - lo) * len <= Eps || !w.Inside(l.X[i] + m * dx, l.Y[i] + m * dy)
                    || w.Inside(l.X[i], l.Y[i]) || w.Inside(l.X[i + 1], l.Y[i + 1])) continue;
                // The shorter protruding end is reported, e.g. length 1000, lo 0.05, hi 0.9 gives
                // 50 mm at the start rather than 100 at the end.
                bool first = lo <= 1 - hi;
                double ov = (first ? lo : 1 - hi) * len, f = first ? lo : hi;
                Put(Make("overshoot", ZoneCore.Titles["overshoot"] + ": выход за " + ZoneCore.W(w.Kind, 2) + " " + ZoneCore.Mm(ov), ov, l.Id,
                    first ? l.X[i] : l.X[i + 1], first ? l.Y[i] : l.Y[i + 1], l.X[i] + f * dx, l.Y[i] + f * dy), l.Id);
            }
        }

        void End(Poly l, double s)
        {
            double px, py, qx, qy, qs;
            l.At(s, out px, out py);
            bool touched = false;
            // перехлёст: конец прошёл за другую линию
            foreach (var o in lines)
            {
                if (o == l || !o.Near(l, st.GapMm)) continue;
                foreach (var c in l.Cross(o, Eps))
                {
                    // The distance along l from this end to the crossing; within Eps the end lies
                    // on the other line, which counts as a proper joint.
                    double ov = Math.Abs(s - c[2]);
                    if (ov <= Eps) { touched = true; continue; }
                    if (ov > st.GapMm) continue;
                    Put(Make("overshoot", ZoneCore.Titles["overshoot"] + " " + ZoneCore.Mm(ov) + " за " + ZoneCore.W(o.Kind, 2), ov, l.Id,
                        px, py, c[0], c[1]), l.Id);
                    touched = true;
                }
            }
            // заход в стену — IntoWall
            if (touched || walls.Any(w => w.Closed && w.Inside(px, py))) return;
            // недотянуто до линии или грани стены; ничего рядом — висящий конец
            Poly best = null; double bd = double.PositiveInfinity, bx = 0, by = 0;
            foreach (var o in lines.Concat(walls))
            {
                if (o == l || !o.Near(l, st.GapMm)) continue;
                double d = o.Nearest(px, py, st.GapMm, out qx, out qy, out qs);
                // An end within Eps of a line or wall face is joined, and nothing is reported.
                if (d <= Eps) return;
                if (d < bd) { bd = d; best = o; bx = qx; by = qy; }
            }
            if (best != null)
                Put(Make("gap", ZoneCore.Titles["gap"] + " " + ZoneCore.Mm(bd) + " до " + ZoneCore.W(best.Kind, 1), bd, l.Id, px, py, bx, by), l.Id);
            else
                Put(Make("free", ZoneCore.Titles["free"] + ": " + ZoneCore.W(l.Kind, 0) + " ни к чему не примыкает", 0, l.Id, px, py), l.Id);
        }

        void OnEachOther(Poly a, Poly b)
        {
            for (int i = 0; i < a.N - 1; i++)
                for (int j = 0; j < b.N - 1; j++)
                {
                    double dx = a.X[i + 1] - a.X[i], dy = a.Y[i + 1] - a.Y[i], la = a.S[i + 1] - a.S[i];
                    if (la <= 0) continue;
                    dx /= la; dy /= la;
                    // обе точки участка b на прямой участка a
                    double h0 = Math.Abs((b.X[j] - a.X[i]) * dy - (b.Y[j] - a.Y[i]) * dx);
                    double h1 = Math.Abs((b.X[j + 1] - a.X[i]) * dy - (b.Y[j + 1] - a.Y[i]) * dx);
                    // Both ends of segment b must lie on the line of segment a.
                    if (h0 > Eps || h1 > Eps) continue;
                    double t0 = (b.X[j] - a.X[i]) * dx + (b.Y[j] - a.Y[i]) * dy, t1 = (b.X[j + 1] - a.X[i]) * dx + (b.Y[j + 1] - a.Y[i]) * dy;
                    // The shared stretch is b's projection clipped to segment a; stretches of Eps
                    // or less are ignored.
                    double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(la, Math.Max(t0, t1));
                    if (hi - lo <= Eps) continue;
                    double m = (lo + hi) / 2;
                    var it = Make("overlap", ZoneCore.Titles["overlap"] + ": " + ZoneCore.W(a.Kind, 0) + " на " + ZoneCore.W(b.Kind, 2) + " " + ZoneCore.Mm(hi - lo), hi - lo, a.Id,
                        a.X[i] + dx * m, a.Y[i] + dy * m, a.X[i] + dx * lo, a.Y[i] + dy * lo, a.X[i] + dx * hi, a.Y[i] + dy * hi);
                    it.Id(b.Id);
                    Put(it, a.Id);
                }
        }

        // ---------------- места ----------------

        // близкие проблемы одной зоны — одно место; места по важности вида
        List<Place> Merge(List<Item> items)
        {
            // Items whose boxes, widened by the larger of GapMm and CloseMm, overlap end up in one
            // group.
            double r = Math.Max(st.GapMm, st.CloseMm);
            var groups = new List<List<Item>>();
            foreach (var it in items)
            {
                var near = groups.Where(g => g.Any(o => o.X0 <= it.X1 + r && it.X0 <= o.X1 + r && o.Y0 <= it.Y1 + r && it.Y0 <= o.Y1 + r)).ToList();
                var g0 = near.Count > 0 ? near[0] : new List<Item>();
                if (near.Count == 0) groups.Add(g0);
                // An item close to several groups joins them into the first.
                foreach (var g in near.Skip(1)) { g0.AddRange(g); groups.Remove(g); }
                g0.Add(it);
            }
            var res = new List<Place>();
            foreach (var g in groups)
            {
                // The place's point comes from the item ranked first by ZoneCore.Rank; kinds,
                // texts and ids are collected without duplicates in that order.
                var sorted = g.OrderBy(i => ZoneCore.Rank(i.Kind)).ToList();
                var p = new Place { X = sorted[0].X, Y = sorted[0].Y,
                    X0 = g.Min(i => i.X0), Y0 = g.Min(i => i.Y0), X1 = g.Max(i => i.X1), Y1 = g.Max(i => i.Y1) };
                foreach (var i in sorted)
                {
                    if (!p.Kinds.Contains(i.Kind)) p.Kinds.Add(i.Kind);
                    if (!p.Texts.Contains(i.Text)) p.Texts.Add(i.Text);
                    foreach (var id in i.Ids) if (!p.Ids.Contains(id)) p.Ids.Add(id);
                }
                res.Add(p);
            }
            // Places are ordered by kind rank, then by Y, then by X.
            return res.OrderBy(p => ZoneCore.Rank(p.Kind)).ThenBy(p => p.Y).ThenBy(p => p.X).ToList();
        }
    }
}
