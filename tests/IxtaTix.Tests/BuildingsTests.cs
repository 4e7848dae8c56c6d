/*
 * Checks that RBuildings.Group puts walls into buildings by how their plan outlines touch. It also
 * checks that building and section numbers (RUS_Object, RUS_Object_Sub) can be written without any
 * mapping.
 */
using Renga;

namespace IxtaTix.Tests;

public class BuildingsTests
{
    /// <summary>
    /// It is static and only grows, so every generated wall gets an id that no other call in the
    /// class uses.
    /// </summary>
    static int next;

    // четыре стены толщиной 200 по периметру прямоугольника, контур каждой — в плане
    static IEnumerable<Tuple<int, List<double[]>>> Walls(double x, double y, double w, double h)
    {
        List<double[]> R(double x0, double y0, double x1, double y1) =>
            new() { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };
        // For Walls(0, 0, 10000, 8000) the bottom wall spans x 0..10000 and y 0..200. The right
        // wall spans x 9800..10000 over the full height.
        yield return Tuple.Create(++next, R(x, y, x + w, y + 200));
        yield return Tuple.Create(++next, R(x + w - 200, y, x + w, y + h));
        yield return Tuple.Create(++next, R(x, y + h - 200, x + w, y + h));
        yield return Tuple.Create(++next, R(x, y, x + 200, y + h));
    }

    [Fact]
    public void BuildingsByPlanOutline()
    {
        var right = Walls(30000, 0, 12000, 9000).ToList();
        var left = Walls(0, 0, 10000, 8000).ToList();
        // The right block starts at x = 30000 and the left one ends at 10000, leaving a 20000 gap,
        // so there are two groups. The first group holds the left walls even though they were
        // passed second.
        var groups = RBuildings.Group(right.Concat(left).ToList());
        Assert.Equal(2, groups.Count);
        Assert.Equal(left.Select(t => t.Item1).OrderBy(i => i), groups[0].OrderBy(i => i));

        // вплотную к левому: одна группа
        var touching = Walls(10000, 0, 6000, 8000).ToList();
        // This block starts at x = 10000, exactly where the left block's right wall ends, so all
        // eight walls form one group.
        Assert.Single(RBuildings.Group(left.Concat(touching).ToList()));
    }

    [Fact]
    public void BuildingAndSectionWrittenWithoutMapping()
    {
        var p = new Project();
        var wall = Fixture.Add(p, RengaTypes.Wall, "Стена");
        var room = Fixture.Add(p, RengaTypes.Room, "Кухня");
        using (var op = new ROp(p))
        {
            foreach (var (o, cls) in new[] { (wall, "IfcWall"), (room, "IfcSpace") })
            {
                // Resolve with a null map still gives a writable source for both IfcWall and
                // IfcSpace.
                Assert.Null(RAgr.Write(p, o, RAgr.Resolve(p, null, cls, "RUS_Object"), "2"));
                Assert.Null(RAgr.Write(p, o, RAgr.Resolve(p, null, cls, "RUS_Object_Sub"), "1"));
            }
            op.Commit();
        }
        // RUS_Object resolved through IfcSpace reads the wall's value too, so one "prop" property
        // serves both classes.
        var obj = RAgr.Resolve(p, null, "IfcSpace", "RUS_Object");
        Assert.Equal("prop", obj.Kind);
        Assert.Equal("2", RAgr.Read(wall, obj));
        Assert.Equal("2", RAgr.Read(room, obj));
        Assert.Equal("1", RAgr.Read(room, RAgr.Resolve(p, null, "IfcWall", "RUS_Object_Sub")));
    }
}
