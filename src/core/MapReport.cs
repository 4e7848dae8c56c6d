/*
 * Collects the outcome of a check: property sets with their properties, and issues tagged with a
 * line, severity, code and message. Issues enter through MapReport.Add and are read back sorted or
 * counted for a summary line in Russian.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxtaTix;

public static class Sev
{
    public const string Error = "error", Warning = "warning", Info = "info";
    public static string Title(string s) => s switch { Error => "Ошибка", Warning => "Предупреждение", _ => "Замечание" };
    /// <summary>
    /// Any unrecognised severity ranks with info at 2, just as Title shows it as a remark.
    /// </summary>
    public static int Order(string s) => s switch { Error => 0, Warning => 1, _ => 2 };
}

/// <summary>
/// Joins all four fields, so issues that match in line, severity, code and message produce equal
/// keys.
/// </summary>
public class MapIssue { public int Line; public string Sev, Code, Msg; public string Key() => Line + "|" + Sev + "|" + Code + "|" + Msg; }

public class PropDef
{
    public int Line;
    public string Name, DType, Param;
    public List<string> DTypes = new();
    public bool Builtin, Junk;
    /// <summary>
    /// The first listed data type counts as the main one, with "Text" when the list is empty.
    /// </summary>
    public string MainType() => DTypes.Count > 0 ? DTypes[0] : "Text";
}

public class PsetDef
{
    public int Line;
    public string Name, Scope;
    public List<string> Entities = new();
    public List<PropDef> Props = new();
}

public class MapReport
{
    public List<MapIssue> Issues = new();
    public List<PsetDef> Psets = new();
    public string[] Lines = System.Array.Empty<string>();
    public string Encoding = "UTF-8", Source = "";
    internal HashSet<string> SchemaNoted = new();
    public void Add(int line, string sev, string code, string msg) => Issues.Add(new MapIssue { Line = line, Sev = sev, Code = code, Msg = msg });
    public int Count(string sev) => Issues.Count(i => i.Sev == sev);
    public List<MapIssue> Sorted() => Issues.Select((x, i) => new { x, i }).OrderBy(a => a.x.Line).ThenBy(a => Sev.Order(a.x.Sev)).ThenBy(a => a.i).Select(a => a.x).ToList();
    public string Summary() => $"Наборов: {Psets.Count}, свойств: {Psets.Sum(p => p.Props.Count)} · ошибок: {Count("error")}, предупреждений: {Count("warning")}, замечаний: {Count("info")}";
}
