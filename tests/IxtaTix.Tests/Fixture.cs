using IxtaTix;
using Renga;

namespace IxtaTix.Tests;

/// <summary>A stand-in Renga project with objects and an IFC text whose GlobalIds are theirs.</summary>
static class Fixture
{
    public static RengaApp App(Project? p = null) => new() { OpenProject = p };

    public static ModelObject Add(Project p, Guid type, string name) => p.Objects.Add(new ModelObject(type, name));

    /// <summary>
    /// The IFC text must carry exactly this GlobalId, because failing elements are mapped back to
    /// objects through it.
    /// </summary>
    public static string Gid(ModelObject o) => IfcStep.Compress(o.UniqueId);

    /// <summary>An IFC4 file of these entity lines (without the #n= numbering).</summary>
    public static string Ifc(params string[] lines)
    {
        // IFC4 matches the ifcVersion of the IDS specifications used in the tests.
        var sb = new System.Text.StringBuilder("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('t.ifc','',(''),(''),'','','');\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n");
        // Entities are numbered from 1 in argument order, so the third line is #3 and tests refer
        // to lines by that number.
        for (int i = 0; i < lines.Length; i++) sb.Append('#').Append(i + 1).Append('=').Append(lines[i]).Append(";\n");
        return sb.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString();
    }

    public static string NewGid() => IfcStep.Compress(Guid.NewGuid());

    /// <summary>Настройки плагина — во временном каталоге тестов.</summary>
    public static void TempConfig() => Config.DirOverride ??= Path.Combine(Path.GetTempPath(), "IxtaTix.Tests", "config");

    public static string Temp(string name, string text)
    {
        // Each call gets its own directory, so equal file names from different tests never collide
        // and keep their own names for issue reports.
        var dir = Path.Combine(Path.GetTempPath(), "IxtaTix.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }
}
