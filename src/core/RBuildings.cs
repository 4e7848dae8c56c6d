/*
 * Clusters plan outlines with union-find: any two outlines that Joined accepts are merged into one
 * group. The groups come back as lists of ids, ordered by their leftmost X0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriviVia;

namespace IxtaTix
{
    /// <summary>Корпуса по геометрии: контуры объектов в плане, которые касаются или
    /// перекрываются, — один корпус; корпуса нумеруются слева направо.</summary>
    public static class RBuildings
    {
        const double Touch = 1.0;          // мм: касание контуров

        /// <summary>
        /// A pair is joined if any vertex of either outline has Nearest within Touch of the other
        /// or lies Inside it, or if Cross reports a crossing. When Near is false, the pair is
        /// rejected before any vertex is checked.
        /// </summary>
        static bool Joined(Poly a, Poly b)
        {
            if (!a.Near(b, Touch)) return false;
            for (int i = 0; i < a.N; i++)
                if (b.Nearest(a.X[i], a.Y[i], Touch, out _, out _, out _) <= Touch || b.Inside(a.X[i], a.Y[i])) return true;
            for (int i = 0; i < b.N; i++)
                if (a.Nearest(b.X[i], b.Y[i], Touch, out _, out _, out _) <= Touch || a.Inside(b.X[i], b.Y[i])) return true;
            return a.Cross(b, Touch).Count > 0;
        }

        /// <summary>Группы id объектов по контурам в плане (id → точки контура), слева направо.</summary>
        public static List<List<int>> Group(List<Tuple<int, List<double[]>>> outlines)
        {
            // Adding the first point again closes each ring.
            var polys = outlines.Select((o, i) => new Poly(new CurveIn { Id = o.Item1, Pts = o.Item2.Concat(o.Item2.Take(1)).ToList() }, i)).ToList();
            var root = Enumerable.Range(0, polys.Count).ToArray();
            Func<int, int> find = null;
            // Declared as null first so that the lambda can call itself. Each lookup compresses
            // the path by pointing visited entries at their root.
            find = i => root[i] == i ? i : (root[i] = find(root[i]));
            for (int i = 0; i < polys.Count; i++)
                for (int j = i + 1; j < polys.Count; j++)
                    if (find(i) != find(j) && Joined(polys[i], polys[j])) root[find(i)] = find(j);
            // Groups are ordered by their smallest X0, and ids inside a group keep their input
            // order.
            return Enumerable.Range(0, polys.Count).GroupBy(find)
                .OrderBy(g => g.Min(i => polys[i].X0))
                .Select(g => g.Select(i => outlines[i].Item1).ToList()).ToList();
        }
    }
}
