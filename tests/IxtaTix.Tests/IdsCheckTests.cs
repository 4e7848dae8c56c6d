using Renga;

namespace IxtaTix.Tests;

public class IdsCheckTests
{
    /// <summary>
    /// There is one specification: every IfcWall needs Pset_WallCommon.FireRating as IFCLABEL.
    /// minOccurs 0 makes it optional.
    /// </summary>
    const string IdsText = @"<?xml version=""1.0"" encoding=""utf-8""?>
<ids xmlns=""http://standards.buildingsmart.org/IDS"" xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <info><title>Стены</title></info>
  <specifications>
    <specification name=""Огнестойкость стен"" ifcVersion=""IFC4"">
      <applicability minOccurs=""0""><entity><name><simpleValue>IFCWALL</simpleValue></name></entity></applicability>
      <requirements>
        <property dataType=""IFCLABEL""><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet><baseName><simpleValue>FireRating</simpleValue></baseName></property>
      </requirements>
    </specification>
  </specifications>
</ids>";

    [Fact]
    public void ExportCheckAndWriteErrorsBackToTheFailingObject()
    {
        var p = new Project { FilePath = "/p/Дом.rnp" };
        var good = Fixture.Add(p, RengaTypes.Wall, "Стена 1");
        var bad = Fixture.Add(p, RengaTypes.Wall, "Стена 2");
        // Fixture.Ifc numbers these lines #1..#6. FireRating (#4) sits in the set #5, which #6
        // attaches only to #2, the good wall.
        p.IfcText = Fixture.Ifc(
            $"IFCPROJECT('{Fixture.NewGid()}',$,'Дом',$,$,$,$,$,$)",
            $"IFCWALL('{Fixture.Gid(good)}',$,'Стена 1',$,$,$,$,$,$)",
            $"IFCWALL('{Fixture.Gid(bad)}',$,'Стена 2',$,$,$,$,$,$)",
            "IFCPROPERTYSINGLEVALUE('FireRating',$,IFCLABEL('REI 60'),$)",
            $"IFCPROPERTYSET('{Fixture.NewGid()}',$,'Pset_WallCommon',$,(#4))",
            $"IFCRELDEFINESBYPROPERTIES('{Fixture.NewGid()}',$,$,$,(#2),#5)");
        var rb = new RengaBridge(Fixture.App(p));

        // The result goes to IfcStep.Read, the same as the file path in the next check.
        var ifc = rb.ExportIfc("", "", false);
        // This maps the compressed GlobalId of each exported entity to its Renga object.
        var byGid = rb.ObjectsByGlobalId();
        var els = IfcStep.Read(ifc);
        var res = Ids.Run(new List<Tuple<IdsFile, List<Model>>>
            { Tuple.Create(Ids.Parse(IdsText, "walls"), new List<Model> { new Model(rb.ProjectName, els) }) });

        var spec = Assert.Single(res.Results);
        // Both walls apply and only the wall without FireRating fails.
        Assert.Equal(2, spec.Total);
        Assert.Equal(1, spec.Failed);
        // Elements holds only failing elements, so the dictionary has just the bad wall's id.
        var values = res.Elements.Values.ToDictionary(e => byGid[e.Id].Id, e => Ids.ElementText(e.Entries));
        Assert.Equal(new[] { bad.Id }, values.Keys);

        // A null property id creates "IDS_Ошибки" and writes one value. The good wall's value
        // stays unset.
        var st = rb.WriteProperty(null, "IDS_Ошибки", values, "", true);
        Assert.True(st.Created);
        Assert.Equal(1, st.Written);
        var props = bad.GetProperties();
        Assert.Contains("FireRating", props.Get(st.Property).GetStringValue());
        Assert.False(good.GetProperties().Get(st.Property).HasValue());

        // свойство, которое уже нельзя назначить типу: причина — та, что назвала Renga
        Assert.Equal("property is not registered", rb.WriteProperty(Guid.NewGuid(), "", values, "", false).FirstError);
    }

    [Fact]
    public void ProhibitedValueForbidsOnlyThatValue()
    {
        // This swaps the property requirement for three prohibited facets: material Бетон,
        // classification system Uniclass, and attribute Name = Временная.
        var ids = IdsText.Replace(@"<property dataType=""IFCLABEL""><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet><baseName><simpleValue>FireRating</simpleValue></baseName></property>",
            @"<material cardinality=""prohibited""><value><simpleValue>Бетон</simpleValue></value></material>
        <classification cardinality=""prohibited""><system><simpleValue>Uniclass</simpleValue></system></classification>
        <attribute cardinality=""prohibited""><name><simpleValue>Name</simpleValue></name><value><simpleValue>Временная</simpleValue></value></attribute>");
        string G() => Fixture.NewGid();
        var els = IfcStep.Read(Fixture.Temp("t.ifc", Fixture.Ifc(
            $"IFCWALL('{G()}',$,'Стена 1',$,$,$,$,$,$)",
            $"IFCWALL('{G()}',$,'Стена 2',$,$,$,$,$,$)",
            $"IFCWALL('{G()}',$,'Временная',$,$,$,$,$,$)",
            $@"IFCWALL('{G()}',$,'\PE\\S\A\S\b\S\U\S\]\S\P 4',$,$,$,$,$,$)",
            "IFCMATERIAL('Кирпич',$,$)", "IFCMATERIAL('Бетон',$,$)",
            $"IFCRELASSOCIATESMATERIAL('{G()}',$,$,$,(#1),#5)", $"IFCRELASSOCIATESMATERIAL('{G()}',$,$,$,(#2),#6)",
            "IFCCLASSIFICATION($,$,$,'МССК',$,$,$)", "IFCCLASSIFICATION($,$,$,'Uniclass',$,$,$)",
            "IFCCLASSIFICATIONREFERENCE($,'ЭЛ 10',$,#9,$,$)", "IFCCLASSIFICATIONREFERENCE($,'EF_25',$,#10,$,$)",
            $"IFCRELASSOCIATESCLASSIFICATION('{G()}',$,$,$,(#1),#11)", $"IFCRELASSOCIATESCLASSIFICATION('{G()}',$,$,$,(#4),#12)")));
        var res = Ids.Run(new List<Tuple<IdsFile, List<Model>>>
            { Tuple.Create(Ids.Parse(ids, "walls"), new List<Model> { new Model("Дом", els) }) });

        // Wall #2 has Бетон (#8 to #6). Wall #3 is named Временная. Wall #4 has a Uniclass
        // reference (#14, #12, #10). Wall #1 has Кирпич and МССК and passes, so only the forbidden
        // value fails, not a material or classification as such.
        Assert.Equal(new[] { "Временная", "Стена 2", "Стена 4" }, res.Elements.Values.Select(e => e.Name).Order());
    }

    [Fact]
    public void ExportWithoutProjectOrIfcFails()
    {
        var none = new RengaBridge(Fixture.App());
        // With no open project the message is exactly this text.
        Assert.Equal("Нет открытого проекта Renga", Assert.Throws<IdsError>(() => none.ExportIfc("", "", false)).Message);

        var empty = new RengaBridge(Fixture.App(new Project()));
        // An empty project has no IFC text, so the export fails with code 1.
        Assert.StartsWith("Renga не выгрузила IFC (код 1)", Assert.Throws<IdsError>(() => empty.ExportIfc("", "", false)).Message);
    }
}
