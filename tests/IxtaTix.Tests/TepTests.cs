/*
 * Tests the TEP pipeline from end to end. It builds IFC text with property sets, reads it from a
 * project through RTep.Run and computes indicators with TepCore.Compute. It also round-trips the
 * agreement XML and checks natural name ordering. IfcText appends numbered lines, and each Put
 * returns the entity number that later lines reference with #.
 */
using System.Globalization;
using System.Text;
using Renga;

namespace IxtaTix.Tests;

public class TepTests
{
    /// <summary>IFC с объектами и их свойствами в одном наборе.</summary>
    class IfcText
    {
        /// <summary>
        /// Entity numbers are list positions starting at 1, so a line can only reference lines
        /// added before it.
        /// </summary>
        readonly List<string> lines = new();
        int Put(string line) { lines.Add(line); return lines.Count; }

        public void Add(string entity, string name, Dictionary<string, object> props, string longName = "$")
        {
            // The element is written first so its number el is known for the relationship line at
            // the end.
            int el = Put($"{entity}('{Fixture.NewGid()}',$,'{name}',$,$,$,$,{longName},$)");
            // Each value becomes one single-value property typed by its runtime type. A bool
            // becomes IFCBOOLEAN. A double becomes IFCREAL in invariant culture with a dot
            // decimal, so 20 prints as 20.0 and 1.25 as 1.25. Anything else becomes IFCLABEL.
            var ids = props.Select(kv => Put($"IFCPROPERTYSINGLEVALUE('{kv.Key}',$," + kv.Value switch
            {
                bool b => b ? "IFCBOOLEAN(.T.)" : "IFCBOOLEAN(.F.)",
                double d => "IFCREAL(" + d.ToString("0.0##", CultureInfo.InvariantCulture) + ")",
                _ => $"IFCLABEL('{kv.Value}')",
            } + ",$)")).ToList();
            // All properties of one element go into a single set named RusSet, listed by the
            // #-numbers collected above.
            int ps = Put($"IFCPROPERTYSET('{Fixture.NewGid()}',$,'RusSet',$,(" + string.Join(",", ids.Select(i => "#" + i)) + "))");
            Put($"IFCRELDEFINESBYPROPERTIES('{Fixture.NewGid()}',$,$,$,(#{el}),#{ps})");
        }

        public override string ToString() => Fixture.Ifc(lines.ToArray());
    }

    /// <summary>
    /// Property map for one space; every room gets the same RUS_Object and RUS_Object_Sub, and
    /// omitted arguments stay empty or false.
    /// </summary>
    static Dictionary<string, object> Room(string name, double area, string group = "", string num = "", string mssk = "", bool living = false, bool basement = false) => new()
    {
        ["RUS_Name"] = name, ["RUS_Area"] = area, ["RUS_Group_Type"] = group, ["RUS_Group_Number"] = num,
        ["RUS_MSSK_SpaceAndZone_Name"] = mssk, ["RUS_ResidentalRoom"] = living, ["RUS_BasementFloor"] = basement,
        ["RUS_Object"] = "Корпус 1", ["RUS_Object_Sub"] = "1",
    };

    [Fact]
    public void TepFromProjectSpaces()
    {
        var ifc = new IfcText();
        ifc.Add("IFCSITE", "Участок", new() { ["RUS_AreaSquare"] = 1.25 });
        ifc.Add("IFCBUILDING", "Дом", new() { ["RUS_FNO"] = "Ф1.3" });
        ifc.Add("IFCSPACE", "1", Room("Жилая комната", 20, "Квартира", "1", "Жилая комната", living: true));
        ifc.Add("IFCSPACE", "2", Room("Лоджия", 4, "Квартира", "1", "Лоджия"));
        ifc.Add("IFCSPACE", "3", Room("Жилая комната", 30.5, "квартира", "2", "Жилая комната", living: true));
        ifc.Add("IFCSPACE", "4", Room("СПП в ГНС", 100, living: true));
        ifc.Add("IFCSPACE", "5", Room("Общая площадь", 50, basement: true));
        ifc.Add("IFCSPACE", "6", Room("Техническое помещение", 12));
        ifc.Add("IFCCIVILELEMENT", "Газон", new() { ["RUS_Name"] = "Озеленение", ["RUS_Area"] = 300.0 });
        var p = new Project { IfcText = ifc.ToString() };
        Fixture.TempConfig();

        var inp = RTep.Run(new RengaBridge(Fixture.App(p)), "", "", new List<RTepModel> { new() { Title = "Дом" } }, false, null);
        var res = TepCore.Compute(inp.Spaces, inp.Civil, inp.Site);

        double V(string k) => res.Values[k];
        Assert.Equal(1.25, V("siteArea"));
        // Only space 4 is expected to count toward the SPP indicators (100), while basement space
        // 5 supplies both totalArea and underground (50).
        Assert.Equal(100, V("sppTotal"));
        Assert.Equal(100, V("sppResLiving"));
        Assert.Equal(50, V("totalArea"));
        Assert.Equal(50, V("underground"));
        // Group numbers 1 and 2 give two apartments; the second uses lower-case «квартира» and
        // must still count.
        Assert.Equal(2, V("aptCount"));
        // Living rooms 20 + 30.5 give 50.5 without summer rooms; adding the 4 m² loggia gives
        // 54.5.
        Assert.Equal(50.5, V("aptAreaNoSummer"), 6);
        Assert.Equal(54.5, V("aptTotalArea"), 6);
        Assert.Equal(300, V("greenArea"));
        // Space 6 must stay unmatched and space 2 must hit exactly one row, whose label starts
        // with «7.».
        Assert.False(res.Spaces.Single(s => s.Number == "6").Matched);
        Assert.StartsWith("7.", res.Spaces.Single(s => s.Number == "2").Rows.Single());
        var apt = res.Apartments.Single(a => a.Num == "1");
        // Apartment 1 holds one 20 m² living room and a 4 m² summer room.
        Assert.Equal((20.0, 4.0, 1), (apt.NoSummer, apt.Summer, apt.Rooms));
        Assert.Contains(res.Notes, n => n.Contains("вне ТЭП"));
    }

    const string Sample = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ArchitecturalUrbanPlanningSolution>\n  <ObjectName>Жилой дом</ObjectName>\n  <Area>1.25</Area>\n  <TotalFloorArea>1200.5</TotalFloorArea>\n  <TotalObjectArea>1500</TotalObjectArea>\n  <ApartmentsCount>12</ApartmentsCount>\n</ArchitecturalUrbanPlanningSolution>\n";

    [Fact]
    public void AgrXmlReadWriteAndBackup()
    {
        // ReadXml maps elements to indicator keys, for example TotalFloorArea to sppTotal and
        // ApartmentsCount to aptCount; a key without an element reads as null.
        var v = TepCore.ReadXml(Sample);
        Assert.Equal(1200.5, v["sppTotal"]);
        Assert.Equal(12, v["aptCount"]);
        Assert.Null(v["greenArea"]);

        var log = new List<string>();
        // Three values are given and three log lines are expected. 1234.567 is rounded to two
        // decimals, giving 1234.57. greenArea has no element in Sample yet reads back as 300, so
        // writing must add it.
        var text = TepCore.WriteXml(Sample, new Dictionary<string, double> { ["sppTotal"] = 1234.567, ["aptCount"] = 14, ["greenArea"] = 300 }, log);
        Assert.Equal(3, log.Count);
        Assert.Contains("TotalFloorArea: 1200.5 → 1234.57", log);
        var back = TepCore.ReadXml(text);
        Assert.Equal(1234.57, back["sppTotal"]);
        Assert.Equal(14, back["aptCount"]);
        Assert.Equal(300, back["greenArea"]);
        Assert.Equal(1500, back["totalArea"]);
        // Untouched elements keep their layout and the XML declaration stays first.
        Assert.Contains("<ObjectName>Жилой дом</ObjectName>\n  <Area>1.25</Area>", text);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", text);

        var path = Fixture.Temp("agr.xml", "");
        File.WriteAllText(path, Sample, new UTF8Encoding(true));
        // The file is written with a BOM, and ReadFile must return the same text and an encoding
        // whose preamble is not empty.
        Assert.Equal(Sample, TepCore.ReadFile(path, out var enc));
        Assert.NotEmpty(enc.GetPreamble());
        // Backup must place an identical byte copy in the same folder.
        var bak = TepCore.Backup(path);
        Assert.Equal(Path.GetDirectoryName(path), Path.GetDirectoryName(bak));
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(bak));
    }

    [Fact]
    public void NaturalOrder()
    {
        var l = new List<string> { "Корпус 10", "Корпус 2", "корпус 1", "Корпус 2а" };
        // Digit runs compare as numbers and case is ignored: 1 < 2 < 2а < 10.
        l.Sort(TepCore.Natural);
        Assert.Equal(new[] { "корпус 1", "Корпус 2", "Корпус 2а", "Корпус 10" }, l);
    }
}
