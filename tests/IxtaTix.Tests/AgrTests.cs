/*
 * Checks how the RusSet_AGR flags and other AGR sources are resolved, registered, written and read
 * through RAgr inside an ROp, and how their ids are added to a mapping file. It also checks that
 * ROp commits its changes and refuses to start while another project operation is running. Sources
 * come from RAgr.Resolve, and the same name gives a different Kind depending on what the project
 * and the map already hold.
 */
using Renga;

namespace IxtaTix.Tests;

public class AgrTests
{
    [Fact]
    public void AgrPropertiesAreCreatedAssignedAndAddedToMapping()
    {
        // Fixture.TempConfig uses ??=, so the first call in the run fixes the config directory and
        // later calls keep it.
        Fixture.TempConfig();
        var p = new Project();
        var room = Fixture.Add(p, RengaTypes.Room, "Кухня");
        var defs = RAgr.Defs.Where(d => d.Cls == "IfcSpace" && d.Pset == "RusSet_AGR").ToList();
        Assert.Equal(new[] { "RUS_BasementFloor", "RUS_GroundFloor", "RUS_ResidentalRoom" }, defs.Select(d => d.Name));
        Assert.All(defs, d => Assert.Equal("Boolean", d.Type));

        // как «Свойства АГР»: источник разрешается, свойство создаётся и назначается типу помещений
        var toAdd = new List<Tuple<string, string, string, Guid>>();
        using (var op = new ROp(p))
        {
            foreach (var d in defs)
            {
                // Before registration the flag resolves to Kind "agr". After the commit the same
                // name resolves to "prop" (see the basement check below).
                var src = RAgr.Resolve(p, null, d.Cls, d.Name);
                Assert.Equal("agr", src.Kind);
                p.PropertyManager.RegisterProperty(src.Id, new PropertyDescription { Name = d.Name, Type = RAgr.PType(d.Type) });
                p.PropertyManager.AssignPropertyToType(src.Id, RengaTypes.Room);
                toAdd.Add(Tuple.Create(d.Cls, d.Pset, d.Name, src.Id));
            }
            op.Commit();
        }
        Assert.False(p.HasActiveOperation());
        var basement = RAgr.Resolve(p, null, "IfcSpace", "RUS_BasementFloor");
        Assert.Equal("prop", basement.Kind);
        // Write returns null on success. The boolean written as "да" reads back as "Да", so the
        // stored value is not the raw text.
        Assert.Null(RAgr.Write(p, room, basement, "да"));
        Assert.Equal("Да", RAgr.Read(room, basement));

        // Fixture.Temp makes a new directory on each call, so map.json does not exist there yet.
        var file = Path.Combine(Path.GetDirectoryName(Fixture.Temp("x", ""))!, "map.json");
        // With no existing map path, AddToMapping writes to the file given last and returns that
        // path. All three rows count as added.
        Assert.Equal(file, RAgr.AddToMapping("", "", toAdd, out int added, out _, file));
        Assert.Equal(3, added);
        // The basement row is already in the file and RUS_Name is new, and the result is 1, so
        // rows already mapped are not counted again.
        RAgr.AddToMapping(file, "", toAdd.Take(1).Append(Tuple.Create("IfcSpace", "RusSet_Common", "RUS_Name", RengaParams.RoomName)), out added, out _);
        Assert.Equal(1, added);
        var map = RMap.Load(file);
        Assert.Equal(basement.Id.ToString("B"), map.Get("IfcSpace", "RUS_BasementFloor").Item2);
        // Once the map binds RUS_Name to RengaParams.RoomName, Resolve gives Kind "param" instead
        // of an AGR property.
        Assert.Equal("param", RAgr.Resolve(p, map, "IfcSpace", "RUS_Name").Kind);
    }

    [Fact]
    public void LevelIsRenamedInsideOperationAndRefusedDuringAnother()
    {
        var p = new Project();
        var lvl = Fixture.Add(p, RengaTypes.Level, "Уровень");
        lvl.Parameters[RengaParams.LevelName] = new Parameter(ParameterValueType.ParameterValueType_String, "Уровень 1");
        var nameSrc = new RSrc { Kind = "param", Id = RengaParams.LevelName, Name = "LevelName" };

        using (var op = new ROp(p))
        {
            Assert.Null(RAgr.Write(p, lvl, nameSrc, "Этаж 01 (+0.000)"));
            op.Commit();
        }
        Assert.Equal("Этаж 01 (+0.000)", RAgr.Read(lvl, nameSrc));

        var other = p.CreateOperation();
        other.Start();
        // ROp throws an IdsError naming "другая операция" while another operation is started. The
        // rollback afterwards leaves the project with no active operation.
        var ex = Assert.Throws<IdsError>(() => new ROp(p));
        Assert.Contains("другая операция", ex.Message);
        other.Rollback();
    }
}
