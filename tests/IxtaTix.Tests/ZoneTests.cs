/*
 * Tests ZoneCore.Analyze on plans made of straight segments: area outlines, loose lines and wall
 * polygons in millimetres, with areas in square metres. Helpers build segments, closed rings and
 * areas. They run the analysis with default or given Settings. They assert that exactly one place
 * of a kind exists and lies within 1 mm of an expected point. Area faults appear in each area's
 * Places, and faults of loose lines appear in Orphans.
 */
using PriviVia;

namespace IxtaTix.Tests;

public class ZoneTests
{
    static CurveIn Line(double x0, double y0, double x1, double y1, long id = 1) =>
        new() { Id = id, Pts = { new[] { x0, y0 }, new[] { x1, y1 } } };

    /// <summary>Замкнутая ломаная по точкам — по линии на сторону.</summary>
    static List<CurveIn> Ring(long id, params double[] xy)
    {
        var res = new List<CurveIn>();
        // Coordinates come as x,y pairs; the modulo wraps the last side back to the first point,
        // so four points give four sides.
        int n = xy.Length / 2;
        for (int i = 0; i < n; i++)
            res.Add(Line(xy[2 * i], xy[2 * i + 1], xy[(2 * i + 2) % xy.Length], xy[(2 * i + 3) % xy.Length], id));
        return res;
    }

    /// <summary>
    /// Number is the id as text, which is what messages like «Наложение с «3»» quote.
    /// </summary>
    static AreaIn Area(long id, double m2, List<CurveIn> loop) => new() { Id = id, Number = id.ToString(), AreaM2 = m2, Loops = { loop } };

    static PlanRes Run(PlanIn p, Settings? st = null) => ZoneCore.Analyze(p, st ?? new Settings());

    static Place Only(List<Place> places, string kind)
    {
        var p = Assert.Single(places);
        Assert.Contains(kind, p.Kinds);
        return p;
    }

    static void At(Place p, double x, double y)
    {
        Assert.InRange(p.X, x - 1, x + 1);
        Assert.InRange(p.Y, y - 1, y + 1);
    }

    [Fact]
    public void ClosedRectangleHasNoPlaces()
    {
        var res = Run(new PlanIn { Areas = { Area(1, 12, Ring(1, 0, 0, 4000, 0, 4000, 3000, 0, 3000)) } });
        var a = Assert.Single(res.Areas);
        Assert.Empty(a.Places);
        // 4000 × 3000 mm is exactly 12 m², matching the stated area, so no fault appears.
        Assert.Equal(12.0, a.OutlineM2, 6);
        Assert.Empty(res.Orphans);
    }

    [Fact]
    public void AreaContourFaults()
    {
        // не замкнуто: последний участок не дошёл до начала на 20 мм
        var open = Ring(1, 0, 0, 4000, 0, 4000, 3000, 0, 3000);
        // The last side stops at y 20 instead of 0, leaving a 20 mm opening whose midpoint (0, 10)
        // is where the place is expected.
        open[3] = Line(0, 3000, 0, 20);
        var p = Only(Run(new PlanIn { Areas = { Area(1, 12, open) } }).Areas[0].Places, "unenclosed");
        At(p, 0, 10);
        Assert.Contains("20 мм", p.Text);

        // контур не сходится: участок начинается в 3 мм от конца предыдущего
        var split = Ring(1, 0, 0, 4000, 0, 4000, 3000, 0, 3000);
        // The second side starts 3 mm above the first side's end, so the place is expected halfway
        // along that 3 mm gap, at y 1.5.
        split[1] = Line(4000, 3, 4000, 3000);
        At(Only(Run(new PlanIn { Areas = { Area(1, 12, split) } }).Areas[0].Places, "outline"), 4000, 1.5);

        // площадь не сходится
        var area = Run(new PlanIn { Areas = { Area(1, 13, Ring(1, 0, 0, 4000, 0, 4000, 3000, 0, 3000)) } }).Areas[0];
        // The stated 13 m² differs from the 12 m² outline; the text uses a comma decimal.
        Assert.Contains("13,00", Only(area.Places, "area").Text);

        // короткий участок: уступ 4 мм
        var jog = Run(new PlanIn { Areas = { Area(1, 11.992, Ring(1, 0, 0, 2000, 0, 2000, 4, 4000, 4, 4000, 3000, 0, 3000)) } });
        At(Only(jog.Areas[0].Places, "short"), 2000, 2);

        // острый угол ≈5°
        var sharp = Run(new PlanIn { Areas = { Area(1, 0.7, Ring(1, 0, 0, 4000, 0, 0, 350)) } });
        // The angle at (4000, 0) is atan(350 / 4000) ≈ 5.0°; the area is 4000 · 350 / 2 = 0.7 m²,
        // so the area check stays quiet.
        var s = Only(sharp.Areas[0].Places, "sharp");
        At(s, 4000, 0);
        Assert.Contains("5,0°", s.Text);
    }

    [Fact]
    public void NarrowNeckGivesTwoPlacesFarApart()
    {
        // Two 3000 × 3000 mm rooms are joined by a neck 1000 mm long and 40 mm wide: 9 + 9 + 0.04
        // = 18.04 m². One place is expected at each end of the neck, at x 3000 and x 4000.
        var res = Run(new PlanIn { Areas = { Area(1, 18.04, Ring(1, 0, 0, 3000, 0, 3000, 1480, 4000, 1480, 4000, 0, 7000, 0,
            7000, 3000, 4000, 3000, 4000, 1520, 3000, 1520, 3000, 3000, 0, 3000)) } });
        var places = res.Areas[0].Places;
        Assert.Equal(2, places.Count);
        Assert.All(places, p => Assert.Equal(new[] { "narrow" }, p.Kinds));
        Assert.Equal(new[] { 3000.0, 4000.0 }, places.Select(p => Math.Round(p.X)).OrderBy(x => x));
        Assert.Contains("40 мм", places[0].Text);

        // с CloseMm 30 горловина 40 мм уже не узкая
        Assert.Empty(Run(res.Plan, new Settings { CloseMm = 30 }).Areas[0].Places);
    }

    [Fact]
    public void OverlappingAreas()
    {
        // Areas 1 and 2 share the strip x 3000..4000. Each area gets one overlap place naming the
        // other's id, and area 1's place lies inside the strip.
        var res = Run(new PlanIn { Areas = {
            Area(1, 12, Ring(1, 0, 0, 4000, 0, 4000, 3000, 0, 3000)),
            Area(2, 9, Ring(2, 3000, 0, 6000, 0, 6000, 3000, 3000, 3000)) } });
        var p = Only(res.Areas[0].Places, "overlap");
        Assert.Contains(2L, p.Ids);
        Assert.Contains(2L, Only(res.Areas[1].Places, "overlap").Ids);
        Assert.InRange(p.X, 3000, 4000);
    }

    // прямоугольник из линий ручного контура и перегородка сверху вниз до y
    static PlanIn Partition(double y) => new()
    {
        Lines = Ring(5, 0, 0, 4000, 0, 4000, 3000, 0, 3000).Append(Line(2000, 3000, 2000, y, 5)).ToList()
    };

    [Fact]
    public void LineEnds()
    {
        // The partition stops 7.5 mm above the bottom side of the ring.
        var gap = Only(Run(Partition(7.5)).Orphans, "gap");
        At(gap, 2000, 7.5);
        Assert.Contains("Недотянуто 7,5 мм до линии", gap.Text);

        // A negative y runs the partition 20 mm past the bottom side.
        var over = Only(Run(Partition(-20)).Orphans, "overshoot");
        At(over, 2000, -20);
        Assert.Contains("20 мм за линию", over.Text);

        // The wall face lies at x 10. The first line starts at x 0, 10 mm inside the wall. The
        // last line ends at x 25, 15 mm short of the face. These two faults are the only orphans.
        var wall = new PlanIn { Lines = { Line(0, 0, 1000, 0), Line(1000, 0, 1000, 1000), Line(1000, 1000, 25, 1000) },
            WallPolys = { new CurveIn { Kind = "wall", Pts = { new[] { -200.0, -10 }, new[] { 10.0, -10 }, new[] { 10.0, 2000 }, new[] { -200.0, 2000 }, new[] { -200.0, -10 } } } } };
        var res = Run(wall);
        Assert.Contains("заход в стену 10 мм", Assert.Single(res.Orphans, p => p.Kind == "overshoot").Text);
        Assert.Contains("Недотянуто 15 мм до стены", Assert.Single(res.Orphans, p => p.Kind == "gap").Text);
        Assert.Equal(2, res.Orphans.Count);

        var twice = Partition(0);
        // Segment 6 lies on the top side of ring 5 from x 1000 to 1500, so one overlap is expected
        // at x 1250 naming both ids.
        twice.Lines.Add(Line(1000, 3000, 1500, 3000, 6));
        var on = Only(Run(twice).Orphans, "overlap");
        At(on, 1250, 3000);
        Assert.Equal(new long[] { 5, 6 }, on.Ids.OrderBy(i => i));

        var stray = Partition(0);
        // A segment far from everything leaves both of its ends free.
        stray.Lines.Add(Line(10000, 0, 11000, 0, 7));
        var free = Run(stray).Orphans;
        Assert.Equal(2, free.Count);
        Assert.All(free, p => Assert.Equal("free", p.Kind));
    }

    static CurveIn Wall(double x0, double y0, double x1, double y1) => new()
        { Kind = "wall", Pts = { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 }, new[] { x0, y0 } } };

    [Fact]
    public void ManualRoomsAgainstWalls()
    {
        // грани наружных стен: x 200..7800, y 200..3800; перегородка x 3400..3600; помещения с ручным контуром
        var plan = new PlanIn { WallPolys = { Wall(0, 0, 200, 4000), Wall(7800, 0, 8000, 4000), Wall(200, 0, 7800, 200), Wall(200, 3800, 7800, 4000), Wall(3400, 100, 3600, 3900) } };
        // Each ring is added both as an area outline and as loose lines.
        void Room(long id, double m2, params double[] xy) { var loop = Ring(id, xy); plan.Areas.Add(Area(id, m2, loop)); plan.Lines.AddRange(loop); }
        Room(1, 5.706, 215, 200, 1800, 200, 1800, 3800, 215, 3800);          // 15 мм до западной стены
        Room(2, 5.76, 1800, 200, 3400, 200, 3400, 3800, 1800, 3800);         // общая граница с 1
        Room(3, 4.32, 3300, 200, 5700, 200, 5700, 2000, 3300, 2000);         // сквозь перегородку на 100 мм
        Room(4, 3.78, 5700, 200, 7800, 200, 7800, 2000, 5700, 2000);         // чистое
        Room(5, 7.587, 3600, 2000, 7800, 2000, 7830, 3800, 3600, 3800);      // угол в восточной стене на 30 мм
        // Each stated area equals its outline, so no area faults arise. For example, room 1 is
        // 1585 × 3600 mm = 5.706 m², and room 5 is a trapezoid (4200 + 4230) / 2 × 1800 = 7.587
        // m².
        var res = Run(plan);
        List<Place> Of(long id) => res.Areas.Single(a => a.Area.Id == id).Places;

        var gap = Only(Of(1), "gap");
        Assert.Equal("Недотянуто 15 мм до стены", gap.Text);
        Assert.InRange(gap.X, 200, 215);
        // Rooms 2 and 3 share x 3300..3400, so room 2 reports one overlap with «3».
        Assert.Equal("Наложение с «3»", Only(Of(2), "overlap").Text);
        Assert.Contains(Of(3), p => p.Kind == "overshoot" && p.Text.Contains("Перехлёст: выход за стену 100 мм"));
        Assert.Contains(Of(3), p => p.Kinds.Contains("overlap"));
        Assert.Empty(Of(4));
        At(Only(Of(5), "overshoot"), 7830, 3800);
        // Room 5's overshoot must be its first place in the list.
        Assert.Equal("Перехлёст: заход в стену 30 мм", Of(5)[0].Text);
        Assert.Empty(res.Orphans);

        // участки контура одного помещения друг на друге — ошибка и у помещения
        var self = new PlanIn { Areas = { Area(6, 12, Ring(6, 0, 0, 4000, 0, 4000, 3000, 0, 3000)) } };
        // The extra segment 6 lies on the top side of area 6's own ring, and the 500 mm
        // line-on-line overlap must also appear on the area.
        self.Lines.AddRange(self.Areas[0].Loops[0].Append(Line(1000, 3000, 1500, 3000, 6)));
        Assert.Contains("Наложение: линия на линию 500 мм", Only(Run(self).Areas[0].Places, "overlap").Text);
    }

    [Fact]
    public void GapThresholdComesFromSettings()
    {
        // A 60 mm shortfall is reported as free under default Settings and as a gap once GapMm is
        // 100.
        Assert.Equal("free", Assert.Single(Run(Partition(60)).Orphans).Kind);
        Assert.Equal("gap", Assert.Single(Run(Partition(60), new Settings { GapMm = 100 }).Orphans).Kind);
    }
}
