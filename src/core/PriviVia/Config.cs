/*
 * Holds the options of the zone-check dialog and the saved window bounds, and persists them as
 * config.json in a per-user folder using Json. Load starts from the defaults and replaces only
 * keys whose values are usable, so a missing file, bad JSON or a value of the wrong type leaves
 * the defaults in place. Save writes every option back and ignores I/O failures. ToSettings passes
 * the four thresholds on to the checks.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace PriviVia;

/// <summary>Параметры диалога; файл config.json.</summary>
public class Config
{
    /// <summary>
    /// Defaults for the thresholds, in millimetres and degrees.
    /// </summary>
    public double ShortMm = 10, GapMm = 50, CloseMm = 50, AngleDeg = 10;
    /// <summary>
    /// Set by Load only when "win" holds exactly four numbers. Save rounds each value to a whole
    /// number.
    /// </summary>
    public double[]? Win;
    public bool OnlyBad = true, AutoNav = true, Select = true, Marker = true;

    /// <summary>
    /// When not empty, it replaces the computed directory entirely.
    /// </summary>
    public static string? DirOverride;
    public static string Dir
    {
        get
        {
            if (!string.IsNullOrEmpty(DirOverride)) return DirOverride;
            // If the local application-data path is empty, the roaming ApplicationData path is
            // used instead.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, "PELRANO", "zones");
        }
    }
    public static string FilePath => Path.Combine(Dir, "config.json");

    public Settings ToSettings() => new() { ShortMm = ShortMm, GapMm = GapMm, CloseMm = CloseMm, AngleDeg = AngleDeg };

    /// <summary>
    /// A missing key, a null value or an unconvertible value all give `def`. Parsed numbers arrive
    /// as double, and a numeric string such as "12.5" also converts, using invariant culture.
    /// </summary>
    static double D(Dictionary<string, object?> d, string k, double def)
    {
        try { return d.TryGetValue(k, out var o) && o != null ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : def; }
        catch { return def; }
    }
    /// <summary>
    /// Only a real JSON boolean counts. The string "true" gives `def`.
    /// </summary>
    static bool B(Dictionary<string, object?> d, string k, bool def) => d.TryGetValue(k, out var o) && o is bool v ? v : def;

    public static Config Load()
    {
        var c = new Config();
        try
        {
            if (!File.Exists(FilePath)) return c;
            // If the root is not an object, all defaults are kept.
            if (Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) is not Dictionary<string, object?> d) return c;
            c.ShortMm = D(d, "short_mm", c.ShortMm);
            c.GapMm = D(d, "gap_mm", c.GapMm);
            c.CloseMm = D(d, "close_mm", c.CloseMm);
            c.AngleDeg = D(d, "angle_deg", c.AngleDeg);
            c.OnlyBad = B(d, "only_bad", c.OnlyBad);
            c.AutoNav = B(d, "auto_nav", c.AutoNav);
            c.Select = B(d, "select", c.Select);
            c.Marker = B(d, "marker", c.Marker);
            // If any element fails to convert, the outer catch leaves Win null, but the options
            // already read above stay loaded.
            if (d.TryGetValue("win", out var w) && w is List<object?> wl && wl.Count == 4)
                c.Win = wl.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
        }
        catch { }
        return c;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var d = new Dictionary<string, object?>
            {
                ["short_mm"] = ShortMm, ["gap_mm"] = GapMm, ["close_mm"] = CloseMm, ["angle_deg"] = AngleDeg,
                ["only_bad"] = OnlyBad, ["auto_nav"] = AutoNav, ["select"] = Select, ["marker"] = Marker,
            };
            if (Win != null) d["win"] = Win.Select(v => (object?)Math.Round(v)).ToList();
            // The file is written as UTF-8 without a BOM.
            File.WriteAllText(FilePath, Json.Write(d, indent: true), new UTF8Encoding(false));
        }
        catch { }
    }
}
