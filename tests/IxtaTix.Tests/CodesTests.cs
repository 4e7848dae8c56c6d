/*
 * Checks RoomCodesCore on a small classifier workbook written with Report.BuildXlsx and read back
 * with LoadXlsx. It covers name normalization, scored matching with its source label, dictionary
 * overrides and search. It also covers the built-in element and room code lists, refusal of
 * workbooks without the expected sheet or columns, and writing a chosen code and name into a room.
 */
using Renga;

namespace IxtaTix.Tests;

public class CodesTests
{
    // классификатор теста: коды условные, в формате МССК
    static List<MsskCode> Classifier()
    {
        // LoadXlsx looks for the sheet named RoomCodesCore.RoomsSheet. A workbook without it is
        // refused (see the refusal check below).
        var sh = new Report.Sheet { Name = RoomCodesCore.RoomsSheet, Header = new[] { "№", "Код", "Наименование" } };
        foreach (var (c, n) in new[] { ("ПЗ 30 01", "Кухня-ниша"), ("ПЗ 30 02", "Жилая комната"), ("ПЗ 20 01", "Кухня"), ("ПЗ 30 03", "Санузел") })
            sh.Rows.Add(Tuple.Create(new object[] { 1, c, n }, 0));
        var path = Fixture.Temp("mssk.xlsx", "");
        File.WriteAllBytes(path, Report.BuildXlsx(new List<Report.Sheet> { sh }));
        return RoomCodesCore.LoadXlsx(path);
    }

    [Fact]
    public void RoomNamesGroupAndMatch()
    {
        var p = new Project();
        var a = Fixture.Add(p, RengaTypes.Room, "");
        var b = Fixture.Add(p, RengaTypes.Room, "");
        a.Parameters[RengaParams.RoomName] = new Parameter(ParameterValueType.ParameterValueType_String, "Кухня-ниша");
        b.Parameters[RengaParams.RoomName] = new Parameter(ParameterValueType.ParameterValueType_String, "кухня  ниша ");
        var name = new RSrc { Kind = "param", Id = RengaParams.RoomName };
        // "Кухня-ниша" and "кухня  ниша " normalize to the same text, so case, the hyphen and
        // extra spaces make no difference.
        Assert.Equal(RoomCodesCore.Normalize(RAgr.Read(a, name)), RoomCodesCore.Normalize(RAgr.Read(b, name)));

        var cls = Classifier();
        Assert.Equal(4, cls.Count);
        var none = new Dictionary<string, string>();
        // A trailing number still gives the exact code, with a score of at least 88.
        var best = RoomCodesCore.Match("Кухня-ниша 1", true, cls, none, 5)[0];
        Assert.Equal("ПЗ 30 01", best.Item.Code);
        Assert.True(best.Score >= 88);
        Assert.Equal("ПЗ 20 01", RoomCodesCore.Match("Кухня", false, cls, none, 5)[0].Item.Code);
        // A name that contains a classifier name plus extra words is matched with the source "есть
        // в имени".
        Assert.Equal(("ПЗ 30 02", "есть в имени"), RoomCodesCore.Match("Жилая комната 2 (спальня)", true, cls, none, 5).Select(m => (m.Item.Code, m.Source)).First());
        // A code written inside the name selects that code.
        Assert.Equal("ПЗ 30 03", RoomCodesCore.Match("Совмещённый санузел ПЗ 30 03", true, cls, none, 5)[0].Item.Code);

        // The dictionary key is DictKey of the normalized name and the same flag passed to Match.
        // Its entry beats the fuzzy best, ПЗ 30 01, and is reported as "словарь".
        var dict = new Dictionary<string, string> { [RoomCodesCore.DictKey(RoomCodesCore.Normalize("Кухня-ниша"), true)] = "ПЗ 30 02" };
        var fromDict = RoomCodesCore.Match("кухня ниша", true, cls, dict, 5)[0];
        Assert.Equal(("ПЗ 30 02", "словарь"), (fromDict.Item.Code, fromDict.Source));

        // With no similar classifier name, even the top candidate scores below 62.
        Assert.True(RoomCodesCore.Match("Электрощитовая", false, cls, none, 5)[0].Score < 62);
        Assert.Equal("ПЗ 30 02", RoomCodesCore.Search("жилая", true, cls, 3)[0].Item.Code);
    }

    [Fact]
    public void ElementCodesFromBuiltinList()
    {
        // The built-in element list holds 20 codes.
        var els = RoomCodesCore.BuiltinElements();
        Assert.Equal(20, els.Count);
        // Several candidate names are tried together with the IFC class. "Перегородка 100 мм"
        // gives ЭЛ 30 10 20.
        var m = RoomCodesCore.MatchElement(new[] { "Перегородка 100 мм", "Стены" }, "IfcWall", els, new Dictionary<string, string>(), 5);
        Assert.Equal("ЭЛ 30 10 20", m[0].Item.Code);
        Assert.True(m[0].Score >= 88);
        // точное имя — выше кода, чьё наименование лишь входит в имя
        Assert.Equal("ЭЛ 10 20 40", RoomCodesCore.MatchElement(new[] { "Подпорная стена" }, "IfcWall", els, new Dictionary<string, string>(), 5)[0].Item.Code);
        Assert.Equal("ЭЛ 30 10 15", RoomCodesCore.MatchElement(new[] { "Стена 200 мм" }, "IfcWall", els, new Dictionary<string, string>(), 5)[0].Item.Code);
        // Every built-in room code starts with "ПЗ 30".
        Assert.All(RoomCodesCore.Builtin(), c => Assert.StartsWith("ПЗ 30", c.Code));
    }

    [Fact]
    public void ClassifierWithoutSheetOrColumnsIsRefused()
    {
        var path = Fixture.Temp("other.xlsx", "");
        File.WriteAllBytes(path, Report.BuildXlsx(new List<Report.Sheet> { new() { Name = "Лист1", Header = new[] { "Код", "Наименование" } } }));
        // Without the sheet «Помещения и зоны», LoadXlsx throws InvalidDataException.
        // LoadElementsXlsx likewise refuses a sheet whose header is "Код", "Имя".
        Assert.Contains("нет листа «Помещения и зоны»", Assert.Throws<InvalidDataException>(() => RoomCodesCore.LoadXlsx(path)).Message);
        File.WriteAllBytes(path, Report.BuildXlsx(new List<Report.Sheet> { new() { Name = "Элементы", Header = new[] { "Код", "Имя" } } }));
        Assert.Contains("нет колонок", Assert.Throws<InvalidDataException>(() => RoomCodesCore.LoadElementsXlsx(path)).Message);
    }

    [Fact]
    public void ChosenCodeIsWrittenToRoom()
    {
        var p = new Project();
        var room = Fixture.Add(p, RengaTypes.Room, "Кухня");
        // Resolved with a null map, and the code and name are then written as plain text inside
        // one operation.
        var sCode = RAgr.Resolve(p, null, "IfcSpace", "RUS_MSSK_SpaceAndZone_Code");
        var sName = RAgr.Resolve(p, null, "IfcSpace", "RUS_MSSK_SpaceAndZone_Name");
        using (var op = new ROp(p))
        {
            Assert.Null(RAgr.Write(p, room, sCode, "ПЗ 30 01"));
            Assert.Null(RAgr.Write(p, room, sName, "Кухня-ниша"));
            op.Commit();
        }
        Assert.Equal("ПЗ 30 01", RAgr.Read(room, RAgr.Resolve(p, null, "IfcSpace", "RUS_MSSK_SpaceAndZone_Code")));
        Assert.Equal("Кухня-ниша", RAgr.Read(room, sName));
    }
}
