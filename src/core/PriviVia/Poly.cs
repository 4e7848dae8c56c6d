/*
 * Holds one curve as a polyline with cumulative lengths, so positions are addressed by distance
 * along it. It answers geometric questions: the point and direction at a length, the nearest
 * point, crossings with another polyline, point containment and mean thickness. Vertices are
 * grouped in blocks of up to 16 segments, each with a bounding box, so Nearest and Cross can skip
 * whole blocks that are too far away. Item collects one found problem: its kind, text, object ids
 * and anchor points with their bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviVia
{
    // Ломаная: точки и накопленная длина, поиск ближайших точек и пересечений
    // по блокам вершин с ограничивающими прямоугольниками.
    class Poly
    {
        public int Index;
        public long Id;
        public string Kind, Name;
        public double Tol, Len, Width;            // Width — толщина стены
        public double[] X, Y, S;                   // S[i] — накопленная длина до вершины i
        /// <summary>
        /// Vertex count; the constructor guarantees at least 2.
        /// </summary>
        public int N;
        /// <summary>
        /// Bounding box of all vertices.
        /// </summary>
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// True when there are more than two vertices and the last one lies within 1e-6 of the
        /// first.
        /// </summary>
        public bool Closed;
        public const int Chunk = 16;
        /// <summary>
        /// A block starting at vertex lo covers vertices lo…min(lo+16, N−1), so neighbouring blocks
        /// share one vertex.
        /// </summary>
        public List<int> Ch = new List<int>();      // первая вершина каждого блока
        public List<double[]> ChBox = new List<double[]>();

        public Poly(CurveIn c, int index)
        {
            Index = index; Id = c.Id; Kind = c.Kind ?? "line"; Name = c.Name ?? ""; Tol = c.Tol; Width = c.Width;
            var px = new List<double>(); var py = new List<double>();
            foreach (var p in c.Pts)
            {
                int h = px.Count;
                // Consecutive points closer than 1e-9 on both axes are merged.
                if (h <= 0 || Math.Abs(p[0] - px[h - 1]) >= 1e-9 || Math.Abs(p[1] - py[h - 1]) >= 1e-9)
                { px.Add(p[0]); py.Add(p[1]); }
            }
            // An empty input becomes a zero-length polyline at the origin, and a single point is
            // doubled, so every later method can rely on N ≥ 2.
            if (px.Count == 0) { px.Add(0); py.Add(0); }
            if (px.Count == 1) { px.Add(px[0]); py.Add(py[0]); }
            X = px.ToArray(); Y = py.ToArray(); N = X.Length;
            S = new double[N];
            for (int i = 1; i < N; i++) S[i] = S[i - 1] + Hyp(X[i] - X[i - 1], Y[i] - Y[i - 1]);
            Len = S[N - 1];
            X0 = X.Min(); X1 = X.Max(); Y0 = Y.Min(); Y1 = Y.Max();
            // With N = 40 the blocks start at 0, 16 and 32 and span vertices 0–16, 16–32 and
            // 32–39.
            for (int lo = 0; lo < N - 1; lo += Chunk)
            {
                int hi = Math.Min(lo + Chunk, N - 1);
                double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
                for (int i = lo; i <= hi; i++)
                {
                    bx0 = Math.Min(bx0, X[i]); bx1 = Math.Max(bx1, X[i]);
                    by0 = Math.Min(by0, Y[i]); by1 = Math.Max(by1, Y[i]);
                }
                Ch.Add(lo); ChBox.Add(new[] { bx0, by0, bx1, by1 });
            }
            Closed = N > 2 && Hyp(X[0] - X[N - 1], Y[0] - Y[N - 1]) < 1e-6;
        }

        public static double Hyp(double dx, double dy) { return Math.Sqrt(dx * dx + dy * dy); }
        /// <summary>
        /// Binary search for the last segment i in 0…N−2 with S[i] ≤ s; lengths below 0 give 0 and
        /// lengths past the end give N−2.
        /// </summary>
        public int Seg(double s)
        {
            int lo = 0, hi = N - 2;
            if (hi < 0) return 0;
            while (lo < hi) { int m = (lo + hi + 1) / 2; if (S[m] <= s) lo = m; else hi = m - 1; }
            return lo;
        }
        /// <summary>
        /// Point at length s, clamped to the end points and interpolated linearly inside the
        /// segment found by Seg.
        /// </summary>
        public void At(double s, out double x, out double y)
        {
            if (s <= 0) { x = X[0]; y = Y[0]; return; }
            if (s >= Len) { x = X[N - 1]; y = Y[N - 1]; return; }
            int i = Seg(s);
            double l = S[i + 1] - S[i], t = l > 0 ? (s - S[i]) / l : 0;
            x = X[i] + t * (X[i + 1] - X[i]); y = Y[i] + t * (Y[i + 1] - Y[i]);
        }
        /// <summary>
        /// Unit tangent at s. When s sits on a vertex, sign &gt; 0 takes the following segment and
        /// sign &lt; 0 takes the preceding one, reversed so it points back along the line. A
        /// zero-length segment gives (1, 0).
        /// </summary>
        public void Dir(double s, int sign, out double dx, out double dy)
        {
            int i = Seg(s);
            if (sign > 0) { if (S[i + 1] - s < 1e-9 && i < N - 2) i++; }
            else if (s - S[i] < 1e-9 && i > 0) i--;
            dx = X[i + 1] - X[i]; dy = Y[i + 1] - Y[i];
            double l = Hyp(dx, dy);
            if (l <= 0) { dx = 1; dy = 0; } else { dx /= l; dy /= l; }
            if (sign < 0) { dx = -dx; dy = -dy; }
        }
        // расстояние от точки до ящика / до отрезка — для поиска ближайших участков
        public static double BoxDist(double px, double py, double[] b)
        {
            // Zero on an axis where the point lies inside the box span, so a point inside the box
            // has distance 0.
            double dx = px < b[0] ? b[0] - px : (px > b[2] ? px - b[2] : 0);
            double dy = py < b[1] ? b[1] - py : (py > b[3] ? py - b[3] : 0);
            return Hyp(dx, dy);
        }
        public static double SegDist(double px, double py, double ax, double ay, double bx, double by, out double t)
        {
            double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            // Projection parameter clamped to 0…1; a degenerate segment measures to its start
            // point.
            t = l2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / l2 : 0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return Hyp(ax + t * dx - px, ay + t * dy - py);
        }
        // ближайшая точка ломаной не дальше maxD: её координаты и длина по ломаной;
        // при равных расстояниях остаётся первая найденная
        public double Nearest(double px, double py, double maxD,
            out double qx, out double qy, out double qs)
        {
            // dM starts at maxD and shrinks with each hit, so later blocks are rejected by their
            // box distance more often.
            double dM = maxD; bool found = false; qx = qy = qs = 0;
            for (int ci = 0; ci < Ch.Count; ci++)
            {
                if (BoxDist(px, py, ChBox[ci]) > dM) continue;
                int lo = Ch[ci], hi = Math.Min(lo + Chunk, N - 1);
                for (int i = lo; i < hi; i++)
                {
                    double t;
                    double d = SegDist(px, py, X[i], Y[i], X[i + 1], Y[i + 1], out t);
                    // Before the first hit, a distance equal to maxD is still accepted; after it,
                    // only strictly smaller distances replace the stored point.
                    if (d > dM || (found && d >= dM)) continue;
                    dM = d; found = true;
                    qx = X[i] + t * (X[i + 1] - X[i]); qy = Y[i] + t * (Y[i + 1] - Y[i]);
                    qs = S[i] + t * (S[i + 1] - S[i]);
                }
            }
            // Infinity means nothing lies within maxD.
            return found ? dM : double.PositiveInfinity;
        }
        /// <summary>
        /// Distance from the point to the part of the polyline between lengths s0 and s1, with the
        /// first and last segments cut at those lengths. If s1 lies in an earlier segment than s0,
        /// the loop does not run and the result is infinity.
        /// </summary>
        public double NearestIn(double px, double py, double s0, double s1)
        {
            double dM = double.PositiveInfinity;
            int i0 = Seg(s0), i1 = Seg(s1);
            for (int i = i0; i <= i1; i++)
            {
                double x0, y0, x1, y1;
                At(Math.Max(S[i], s0), out x0, out y0); At(Math.Min(S[i + 1], s1), out x1, out y1);
                dM = Math.Min(dM, SegDist(px, py, x0, y0, x1, y1, out _));
            }
            return dM;
        }
        /// <summary>
        /// Bounding boxes overlap once each is widened by m.
        /// </summary>
        public bool Near(Poly o, double m)
        {
            return X0 <= o.X1 + m && o.X0 <= X1 + m && Y0 <= o.Y1 + m && o.Y0 <= Y1 + m;
        }
        // точки пересечения [cx, cy, sa, sb]: координаты и длины по обеим ломаным
        public List<double[]> Cross(Poly o, double m)
        {
            var res = new List<double[]>();
            for (int a = 0; a < Ch.Count; a++)
            {
                double[] A = ChBox[a];
                for (int b = 0; b < o.Ch.Count; b++)
                {
                    double[] B = o.ChBox[b];
                    // Block pairs whose boxes are more than m apart are skipped; the segment test
                    // below still requires an exact crossing.
                    if (A[0] > B[2] + m || B[0] > A[2] + m || A[1] > B[3] + m || B[1] > A[3] + m) continue;
                    int a1 = Math.Min(Ch[a] + Chunk, N - 1), b1 = Math.Min(o.Ch[b] + Chunk, o.N - 1);
                    for (int i = Ch[a]; i < a1; i++)
                        for (int j = o.Ch[b]; j < b1; j++)
                        {
                            double t, u;
                            if (!SegX(X[i], Y[i], X[i + 1], Y[i + 1], o.X[j], o.Y[j], o.X[j + 1], o.Y[j + 1], out t, out u))
                                continue;
                            // A crossing exactly at a shared vertex can be reported once for each
                            // segment that meets there.
                            res.Add(new[] { X[i] + t * (X[i + 1] - X[i]), Y[i] + t * (Y[i + 1] - Y[i]), S[i] + t * (S[i + 1] - S[i]), o.S[j] + u * (o.S[j + 1] - o.S[j]) });
                        }
                }
            }
            return res;
        }
        /// <summary>
        /// Even-odd ray casting. The edge from the last vertex back to the first is always
        /// included, so an open polyline is treated as closed.
        /// </summary>
        public bool Inside(double x, double y)
        {
            if (x < X0 || x > X1 || y < Y0 || y > Y1) return false;
            bool inside = false;
            for (int i = 0, j = N - 1; i < N; j = i++)
            {
                double yi = Y[i], yj = Y[j];
                if ((yi > y) != (yj > y) && x < (X[j] - X[i]) * (y - yi) / (yj - yi) + X[i])
                    inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// For a thin strip 5000 by 200 the area is 1,000,000 and the perimeter 10,400, giving
        /// about 192, which is close to the strip width.
        /// </summary>
        public double Thickness()     // средняя толщина замкнутого контура: 2·площадь / периметр
        {
            double a = 0;
            for (int i = 0, j = N - 1; i < N; j = i++) a += X[j] * Y[i] - X[i] * Y[j];
            a = Math.Abs(a) / 2;
            // The perimeter includes the closing edge, matching the closed shape used for the
            // area.
            double l = Len + Hyp(X[0] - X[N - 1], Y[0] - Y[N - 1]);
            return l > 0 ? 2 * a / l : 0;
        }
        public static bool SegX(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, out double t, out double u)
        {
            double rx = bx - ax, ry = by - ay, sx = dx - cx, sy = dy - cy, d = rx * sy - ry * sx;
            t = u = 0;
            double lo = Hyp(rx, ry), l = Hyp(sx, sy);
            // Zero-length segments and parallel or collinear pairs, where the cross product is
            // within 1e-12 of the product of both lengths, return false. Overlapping collinear
            // segments are therefore never reported.
            if (lo <= 0 || l <= 0 || Math.Abs(d) <= 1e-12 * lo * l) return false;
            double px = cx - ax, py = cy - ay;
            t = (px * sy - py * sx) / d; u = (px * ry - py * rx) / d;
            // End points count, so segments that only touch at an end are reported.
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }
    }

    class Item
    {
        public string Kind, Text;
        public double Value;
        public List<long> Ids = new List<long>();
        public double X, Y;
        public bool Raw;
        // ограничивающий прямоугольник точек проблемы
        public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = -double.MaxValue, Y1 = -double.MaxValue;
        public List<double[]> Anchors = new List<double[]>();
        public Item(string kind, bool raw) { Kind = kind; Raw = raw; }
        public void Add(double x, double y)
        {
            X0 = Math.Min(X0, x); X1 = Math.Max(X1, x); Y0 = Math.Min(Y0, y); Y1 = Math.Max(Y1, y);
            Anchors.Add(new[] { x, y });
        }
        /// <summary>
        /// Non-positive ids and repeats are ignored.
        /// </summary>
        public void Id(long id) { if (id > 0 && !Ids.Contains(id)) Ids.Add(id); }
    }
}
