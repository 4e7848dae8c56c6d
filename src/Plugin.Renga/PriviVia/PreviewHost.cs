/*
 * Feeds a preset list of plans to the zones window and records each host call as a line in Log
 * instead of acting on a model. Fill Plans before calling Run, because both the scopes and the
 * analysis come from that list.
 */
using System.Collections.Generic;
using System.Linq;

namespace PriviVia
{
    /// <summary>Окно и host без Renga — для просмотра интерфейса и тестов.</summary>
    public class PreviewHost : IZonesHost
    {
        public List<PlanIn> Plans = new List<PlanIn>();
        public List<string> Log = new List<string>();

        public void Run(ZonesWindow ui)
        {
            ui.SetScopes(Plans.Select(p => new SchemeLevel
            {
                Kind = p.Kind,
                SchemeId = p.SchemeId,
                LevelId = p.LevelId,
                Scheme = p.Scheme,
                Level = p.Level,
            }).ToList());
            List<SchemeLevel> ch = ui.Chosen();
            // A plan is analysed only if its kind, scheme id and level id all match a chosen
            // scope. Names are not compared.
            ui.Analyze(Plans.Where(p => ch.Any(
                c => c.Kind == p.Kind && c.SchemeId == p.SchemeId
                    && c.LevelId == p.LevelId)).ToList(), "предпросмотр");
            Log.Add("run");
        }

        public void Show(ZonesWindow ui, PlanIn plan, double x0, double y0,
            double x1, double y1, List<long> ids, double[] marker, string ok)
        {
            // Coordinates are rounded to whole numbers with the invariant culture, so log entries
            // read the same under any locale.
            Log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "show {0:F0} {1:F0} {2:F0} {3:F0} ids={4} marker={5}", x0, y0, x1, y1,
                string.Join(",", ids), marker == null ? "-" : "+"));
            ui.Status(ok, -1);
        }

        public void Closed() { Log.Add("closed"); }
    }
}
