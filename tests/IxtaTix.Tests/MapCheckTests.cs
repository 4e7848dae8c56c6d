/*
 * Checks RengaMapCheck on the two Renga IFC export maps. The type map binds IFC classes to Renga
 * type ids, and the parameter map binds attributes, quantity sets and property sets to Renga ids.
 * Each issue is reported with file, line, code and severity. The parsed maps then feed the other
 * checks: coverage of IDS requirements, per-property counts on an exported IFC, and type
 * overrides. The export settings are read from Settings.ini.
 */
namespace IxtaTix.Tests;

public class MapCheckTests
{
    /// <summary>
    /// Renga ids appear in the maps in "B" form, that is, in braces.
    /// </summary>
    static readonly string Name = RengaParams.ObjectName.ToString("B");
    static readonly string Mark = RengaParams.Mark.ToString("B");
    static readonly string Area = RengaQty.NetFloorArea.ToString("B");
    static readonly string WallType = RengaTypes.Wall.ToString("B");

    static string TypeMap() => Fixture.Temp("export_type.json",
        "{\n  \"IfcWall\": [\"" + WallType + "\"],\n  \"IfcSpace\": [\"" + RengaTypes.Room.ToString("B") + "\"]\n}\n");

    static string ParamMap(string walls) => Fixture.Temp("export_attr_qto_pset.json",
        "{\n  \"name\": \"test\",\n  \"IfcWall\": {\n" + walls + "\n  },\n  \"IfcSpace\": {\n    \"qsets\": { \"Qto_SpaceBaseQuantities\": { \"NetFloorArea\": \"" + Area + "\" } }\n  }\n}\n");

    /// <summary>
    /// Replace is used instead of string.Format because Format would read the JSON braces as format
    /// items and throw.
    /// </summary>
    const string CleanWalls = "    \"attributes\": { \"Name\": \"{0}\" },\n    \"psets\": { \"Pset_WallCommon\": { \"Reference\": \"{1}\" } }";

    static string Clean() => ParamMap(CleanWalls.Replace("{0}", Name).Replace("{1}", Mark));

    [Fact]
    public void CleanMappingHasNoIssuesAndIsParsed()
    {
        var m = RengaMapCheck.Check(TypeMap(), Clean());
        Assert.Empty(m.Issues);
        Assert.Equal(new[] { "IfcWall" }, m.TypeClasses[WallType]);
        var ps = m.Params.Psets.Single(p => p.Name == "Pset_WallCommon");
        Assert.Equal(new[] { "IfcWall" }, ps.Entities);
        Assert.Equal(5, ps.Props.Single().Line);
        Assert.Equal(Mark, ps.Props.Single().Param);
        // NetFloorArea in Qto_SpaceBaseQuantities is typed as an area.
        Assert.Equal("Area", m.Params.Psets.Single(p => p.Name == "Qto_SpaceBaseQuantities").Props.Single().MainType());
    }

    [Fact]
    public void EachFaultIsReportedAtItsLine()
    {
        var types = Fixture.Temp("export_type.json", "{\n  \"IfcWal\": [\"" + WallType + "\"],\n  \"IfcSlab\": [\"плита\"]\n}\n");
        var pars = ParamMap("    \"psets\": {\n      \"Pset_WallCommon\": { \"Reference\": \"" + Mark + "\", \"Status\": \"текст\" },\n"
            + "      \"Pset_Other\": { \"reference\": \"" + Mark + "\", \"Own\": \"{" + Guid.NewGuid() + "}\" },\n"
            + "      \"Pset_Dash\": { \"Code\": \"{99ffedaa-c1bb-4a48-b9c24-ecc23866830}\" }\n    }");
        var m = RengaMapCheck.Check(types, pars);
        string At(string file, int line, string code) => Assert.Single(m.Issues, i => i.File == file && i.Line == line && i.Code == code).Sev;

        Assert.Equal(Sev.Error, At("export_type.json", 2, "class"));
        Assert.Equal(Sev.Error, At("export_type.json", 3, "type"));
        Assert.Equal(Sev.Warning, At("export_attr_qto_pset.json", 5, "source"));
        Assert.Equal(Sev.Warning, At("export_attr_qto_pset.json", 6, "twice"));
        Assert.Equal(Sev.Info, At("export_attr_qto_pset.json", 6, "source"));
        Assert.Equal(Sev.Warning, At("export_attr_qto_pset.json", 7, "source"));
        // That is two type-map issues plus four parameter-map issues, and nothing else.
        Assert.Equal(6, m.Issues.Count);

        var broken = Fixture.Temp("broken.json", "{\n  \"IfcWall\": {\n    \"psets\": { \"A\": { \"B\": \"x\" }\n  }\n");
        // A type-map path that does not exist is reported as a "file" error under that file's
        // name.
        var none = RengaMapCheck.Check(Path.Combine(Path.GetDirectoryName(broken)!, "nofile.json"), broken);
        Assert.Equal(Sev.Error, Assert.Single(none.Issues, i => i.File == "nofile.json" && i.Code == "file").Sev);
        Assert.Equal(5, Assert.Single(none.Issues, i => i.File == "broken.json").Line);
    }

    [Fact]
    public void CoverageOfIdsByMapping()
    {
        var ids = Ids.Parse(@"<ids xmlns=""http://standards.buildingsmart.org/IDS""><specifications>
  <specification name=""Стены"" ifcVersion=""IFC4""><applicability><entity><name><simpleValue>IFCWALL</simpleValue></name></entity></applicability>
    <requirements>
      <property><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet><baseName><simpleValue>Reference</simpleValue></baseName></property>
      <property><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet><baseName><simpleValue>FireRating</simpleValue></baseName></property>
    </requirements></specification></specifications></ids>", "walls");
        var rows = MapCover.Coverage(new[] { ids }, RengaMapCheck.Check(TypeMap(), Clean()).Params);

        // Reference is mapped, so its status is Ok. FireRating's set is mapped but the property is
        // not, so it is PsetOnly with severity "error".
        Assert.Equal(MapCover.Ok, rows.Single(r => r.Prop == "Reference").Status);
        Assert.Equal(MapCover.PsetOnly, rows.Single(r => r.Prop == "FireRating").Status);
        Assert.Equal("error", rows.Single(r => r.Prop == "FireRating").Sev);
    }

    [Fact]
    public void DataRowsCountWhatWasExportedAndOverridesAreFlagged()
    {
        string w1 = Fixture.NewGid(), w2 = Fixture.NewGid(), s1 = Fixture.NewGid();
        // Only wall w1 gets Reference (#3 to #4 to #1). The slab s1 has no class in the type map.
        var ifc = Fixture.Temp("m.ifc", Fixture.Ifc(
            $"IFCWALL('{w1}',$,'Стена 1',$,$,$,$,$,$)",
            $"IFCWALL('{w2}',$,'Стена 2',$,$,$,$,$,$)",
            "IFCPROPERTYSINGLEVALUE('Reference',$,IFCIDENTIFIER('С-1'),$)",
            $"IFCPROPERTYSET('{Fixture.NewGid()}',$,'Pset_WallCommon',$,(#3))",
            $"IFCRELDEFINESBYPROPERTIES('{Fixture.NewGid()}',$,$,$,(#1),#4)",
            $"IFCSLAB('{s1}',$,'Плита',$,$,$,$,$,$)"));
        var els = IfcStep.Read(ifc);
        var maps = RengaMapCheck.Check(TypeMap(), Clean());

        // The third argument turns a mapped id into display text, here "src " plus the id.
        var rows = RengaMapCheck.DataRows(maps, els, s => "src " + s);
        var name = rows.Single(r => r.Prop == "Name");
        // Name is mapped and both walls carry it, so N is 2 and NOk is 2.
        Assert.Equal((MapData.Ok, 2, 2), (name.Status, name.N, name.NOk));
        var refr = rows.Single(r => r.Prop == "Reference");
        // Only one of the two walls has Reference, so the row is Partial with one missing item,
        // Стена 2.
        Assert.Equal((MapData.Partial, 1), (refr.Status, refr.NMissing));
        Assert.Equal("Стена 2", refr.Items.Single().Key.Name);
        Assert.Equal("src " + Mark, refr.Param);
        // IfcSpace is mapped but absent from the IFC. IfcSlab is present but not in the map.
        Assert.Equal(MapData.NoElements, rows.Single(r => r.Entity == "IfcSpace").Status);
        Assert.Equal(MapData.Unmapped, rows.Single(r => r.Entity == "IfcSlab").Status);

        // w1 — стена по сопоставлению, «Плита» — тоже тип «стена», но выгрузилась плитой
        var types = new Dictionary<string, string> { [w1] = WallType, [s1] = WallType };
        // Both ids have a known Renga type, so Total is 2. s1's type maps to IfcWall but was
        // exported as IfcSlab, so it alone is listed and Ok is false.
        var res = RengaMapCheck.OverridesResult(maps, els, uid => types.GetValueOrDefault(uid), "Дом");
        Assert.Equal(2, res.Total);
        Assert.Equal(s1, Assert.Single(res.Items).Id);
        Assert.False(res.Ok);
    }

    [Fact]
    public void ExportSettingsFromRengaSettingsIni()
    {
        // The relative path is joined to the ini's directory and the quoted absolute path is kept.
        // Other is not returned, so the three entries are the two paths and "_ini".
        var ini = Fixture.Temp("Settings.ini", "[IfcExport]\nIfcEntityTypeMappingFilePath=IFCMap/export_type.json\nIfcMappingFilePath=\"C:/maps/params.json\"\nOther=1\n");
        var dir = Path.GetDirectoryName(ini)!;
        var s = RengaMapCheck.ExportSettings(dir);
        Assert.Equal(Path.Combine(dir, "IFCMap/export_type.json"), s["IfcEntityTypeMappingFilePath"]);
        Assert.Equal(ini, s["_ini"]);
        Assert.Equal(3, s.Count);
        // For a directory that does not exist the result is empty.
        Assert.Empty(RengaMapCheck.ExportSettings(Path.GetTempPath() + Guid.NewGuid()));
    }
}
