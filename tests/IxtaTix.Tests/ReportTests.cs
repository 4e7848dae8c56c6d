/*
 * Checks Report's workbook and HTML output by opening the xlsx package as a zip and reading its
 * XML parts. It covers sheet names, cell values and types, column widths and the status fill. It
 * also covers how a specification's status is chosen, what the IDS report holds for a failing
 * object, and how failing items are grouped by type.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace IxtaTix.Tests;

public class ReportTests
{
    /// <summary>
    /// Every element lookup in the SpreadsheetML parts must use this namespace.
    /// </summary>
    static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    static XDocument Part(byte[] xlsx, string name)
    {
        // The null-forgiving ! means a missing part ends in an exception rather than a null
        // document.
        using var zip = new ZipArchive(new MemoryStream(xlsx));
        using var s = zip.GetEntry(name)!.Open();
        return XDocument.Load(s);
    }

    static XElement CellAt(XDocument sheet, string r) => sheet.Descendants(X + "c").Single(c => (string)c.Attribute("r") == r);

    [Fact]
    public void WorkbookHasHeaderNumbersAndStatusFill()
    {
        var sh = new Report.Sheet { Name = "Уровни", Header = new[] { "Имя", "Отметка" }, Widths = new[] { 30, 14 } };
        // The second tuple item is the row status. Status 2 gives row 2 the red fill, and status 0
        // leaves row 3 without a style.
        sh.Rows.Add(Tuple.Create(new object[] { "Этаж 1", 3.3 }, 2));
        sh.Rows.Add(Tuple.Create(new object[] { "Этаж 2", null }, 0));
        var xlsx = Report.BuildXlsx(new List<Report.Sheet> { sh });

        Assert.Equal("Уровни", (string)Part(xlsx, "xl/workbook.xml").Descendants(X + "sheet").Single().Attribute("name"));
        var sheet = Part(xlsx, "xl/worksheets/sheet1.xml");
        Assert.Equal("Имя", CellAt(sheet, "A1").Value);
        // A number is written as its value "3.3" with no t attribute, unlike text cells.
        Assert.Equal("3.3", CellAt(sheet, "B2").Element(X + "v")!.Value);
        Assert.Null(CellAt(sheet, "B2").Attribute("t"));
        Assert.Equal("30", (string)sheet.Descendants(X + "col").First().Attribute("width"));
        // A null value produces no cell at all.
        Assert.DoesNotContain(sheet.Descendants(X + "c"), c => (string)c.Attribute("r") == "B3");

        // стиль строки ошибки — заливка красным
        var styles = Part(xlsx, "xl/styles.xml");
        // The style is followed from the cell's s index into cellXfs, then through fillId to the
        // fill's ARGB foreground colour.
        var xf = styles.Descendants(X + "cellXfs").Single().Elements(X + "xf").ElementAt((int)CellAt(sheet, "A2").Attribute("s"));
        var fill = styles.Descendants(X + "fill").ElementAt((int)xf.Attribute("fillId"));
        Assert.Equal("FFF4CCCC", (string)fill.Descendants(X + "fgColor").Single().Attribute("rgb"));
        Assert.Null(CellAt(sheet, "A3").Attribute("s"));
    }

    static Result Spec(bool ok, int total, bool mandatory = false, bool unchecked_ = false) =>
        new() { Name = "S", Ok = ok, Total = total, Mandatory = mandatory, Unchecked = unchecked_ };

    [Fact]
    public void StatusOfSpecification()
    {
        // Unchecked takes priority even when Ok. A failed mandatory spec with no elements is
        // "fail", an Ok spec with no elements is "na", and an Ok spec with 3 elements is "ok".
        Assert.Equal("unchecked", Report.StatusOf(Spec(true, 0, unchecked_: true)));
        Assert.Equal("fail", Report.StatusOf(Spec(false, 0, mandatory: true)));
        Assert.Equal("na", Report.StatusOf(Spec(true, 0)));
        Assert.Equal("ok", Report.StatusOf(Spec(true, 3)));
    }

    [Fact]
    public void IdsReportHoldsFailingSpecificationAndItsObject()
    {
        var it = new Item { Model = "Дом", Id = "2Xb9kQ3v1Dpu8kzKk$xY1a", Name = "Стена 2", Ifc = "IfcWall", Errs = { "Нет свойства FireRating" } };
        var res = new RunResult { Specs = 1, Applicable = 1, SpecsFailed = 1, Checked = 2, FailedCount = 1,
            Results = { new Result { Ids = "walls", Name = "Огнестойкость стен", Total = 2, Failed = 1, Items = { it } } } };
        var meta = new ReportMeta { Title = "Проверка <Дом>", Product = "Renga", Models = { "Дом" }, Ids = { "walls" } };

        var html = Report.BuildHtml(res, meta);
        // The title is HTML-escaped, so <Дом> appears as &lt;Дом&gt;.
        Assert.Contains("Проверка &lt;Дом&gt;", html);
        Assert.Contains("<tr class=\"fail\"><td>walls</td><td>Огнестойкость стен</td>", html);
        Assert.Contains("2Xb9kQ3v1Dpu8kzKk$xY1a", html);

        var xlsx = Report.BuildXlsx(res, meta);
        // Sheet 2 lists specifications and sheet 3 lists objects. The failing specification's row
        // uses style 2.
        var specs = Part(xlsx, "xl/worksheets/sheet2.xml");
        Assert.Equal("Огнестойкость стен", CellAt(specs, "B2").Value);
        Assert.Equal("2", (string)CellAt(specs, "B2").Attribute("s"));
        var objs = Part(xlsx, "xl/worksheets/sheet3.xml");
        // The object's name goes in column C and its errors in column G.
        Assert.Equal("Стена 2", CellAt(objs, "C2").Value);
        Assert.Equal("Нет свойства FireRating", CellAt(objs, "G2").Value);
    }

    [Fact]
    public void GroupByTypePutsItemsOfOneTypeTogether()
    {
        Item I(string id, string type, string err) => new() { Model = "Дом", Id = id, Category = "IfcWall", Type = type, Ifc = "IfcWall", Errs = { err } };
        // Items a and c share the type "Стена 200", so they form one group with their errors e1
        // and e2 combined. That makes two groups, and "Стена 200" comes first.
        var g = Report.GroupByType(new List<Item> { I("a", "Стена 200", "e1"), I("b", "Стена 300", "e1"), I("c", "Стена 200", "e2") });

        Assert.Equal(2, g.Count);
        Assert.Equal("Стена 200", g[0].Type);
        Assert.Equal(new[] { "a", "c" }, g[0].Ids);
        Assert.Equal(new[] { "e1", "e2" }, g[0].Errs);
    }
}
