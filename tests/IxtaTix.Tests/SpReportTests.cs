/*
 * Checks that SpParser.FromBytes turns a zipped HTML check report into rules, groups and issues,
 * and that it refuses bytes that are not such a report. Zip builds an in-memory archive holding
 * one UTF-8 entry. Html is a minimal report with one failed collision rule whose detail row
 * carries two element GUIDs.
 */
using System.IO.Compression;
using System.Text;

namespace IxtaTix.Tests;

public class SpReportTests
{
    static byte[] Zip(string name, string text)
    {
        var ms = new MemoryStream();
        // leaveOpen is true, so disposing the archive writes the zip directory without closing ms,
        // and ToArray then returns the complete archive.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry(name).Open(), Encoding.UTF8)) w.Write(text);
        return ms.ToArray();
    }

    const string Html = @"<html><body>
<h2 id=""Проверка на коллизии"">Проверка на коллизии</h2>
<table><tr onclick=""goToHash(`r1`)""><td>Стены и перекрытия</td><td>1</td></tr></table>
<div id=""Детальный отчет""></div>
<div id=""r1"" class=""statistic--text-main"">Стены и перекрытия</div>
<div class=""action-button--title"">Пересечения</div>
<div class=""action-button--text status-fail"">Ошибка</div>
<div>Найдено ошибок: 1</div>
<table class=""table-details""><thead><tr><th>Тип</th><th>Наименование элемента A</th><th>ifcGlobalIdA</th><th>Модель элемента A</th><th>Наименование элемента B</th><th>ifcGlobalIdB</th><th>Модель элемента B</th><th>Расстояние</th></tr></thead>
<tbody><tr><td>Коллизия</td><td>Стена:Наружная:141084</td><td>0aBcDeFgHiJkLmNoPqRsTu</td><td>АР</td><td>Перекрытие:200:141099</td><td>1aBcDeFgHiJkLmNoPqRsTu</td><td>АР</td><td>-0.05</td></tr></tbody></table>
</body></html>";

    [Fact]
    public void ReadsRuleGroupAndCollisionFromReportArchive()
    {
        // The entry sits in a subfolder, so the parser is expected to find the report HTML below
        // the archive root.
        var rep = SpParser.FromBytes(Zip("report/report.html", Html), "report-result.zip");

        var rule = Assert.Single(rep.Rules);
        Assert.Equal("Стены и перекрытия", rule.Name);
        Assert.Equal("Проверка на коллизии", rule.Section);
        Assert.True(rule.Failed);
        var grp = Assert.Single(rule.Groups);
        Assert.Equal("fail", grp.Status);
        var iss = Assert.Single(grp.Issues);
        Assert.Equal("collision", iss.Kind);
        Assert.Equal(new[] { "0aBcDeFgHiJkLmNoPqRsTu", "1aBcDeFgHiJkLmNoPqRsTu" }, iss.Refs.Select(r => r.Guid));
        // RevitId is expected to be the trailing number of the element name, 141084 from
        // «Стена:Наружная:141084», since the row has no separate id column.
        Assert.Equal(141084, iss.Refs[0].RevitId);
        Assert.Equal("АР", iss.Refs[1].Model);
    }

    [Fact]
    public void BytesThatAreNoReportAreRefused()
    {
        // Plain text and a zip without a report entry must both raise InvalidDataException, but
        // only the first checks the message.
        var ex = Assert.Throws<InvalidDataException>(() => SpParser.FromBytes(Encoding.UTF8.GetBytes("просто текст"), "x.txt"));
        Assert.StartsWith("Это не отчёт «СтроимПросто»", ex.Message);
        Assert.Throws<InvalidDataException>(() => SpParser.FromBytes(Zip("readme.txt", "нет отчёта"), "x.zip"));
    }
}
