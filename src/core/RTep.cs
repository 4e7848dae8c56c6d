/*
 * Collects the inputs for the explanatory note from IFC data. Run reads each model's elements,
 * either by exporting the open Renga project to a temporary IFC file or by reading an IFC file
 * from disk, and turns sites, civil elements and spaces into an RTepInput. Before export,
 * AugmentedMap fills any Need slot the user's map lacks from a Renga property of the same name.
 * Flat and the TextOf, NumOf and BoolOf readers turn an element's property sets into typed values.
 * Only spaces of the open project are linked back to Renga objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Renga;

namespace IxtaTix
{
    /// <summary>Одна модель пояснительной записки.</summary>
    public class RTepModel { public string Title = ""; public string Path = ""; public bool Host => Path.Length == 0; }

    /// <summary>Сырой результат извлечения ПЗ — без привязки к UI.</summary>
    public class RTepInput
    {
        /// <summary>
        /// Site stays null until a site with a positive area is found, and the first such value
        /// across all models is kept.
        /// </summary>
        public double? Site;
        public List<TepSpace> Spaces = new List<TepSpace>();
        public List<TepCivil> Civil = new List<TepCivil>();
        /// <summary>Сообщения о слотах карты, дополненных свойствами Renga по имени.</summary>
        public List<string> Augmented = new List<string>();
        /// <summary>
        /// Filled only for spaces of the open project that matched a Renga object by global id,
        /// mapping each space to that object's numeric id.
        /// </summary>
        public Dictionary<TepSpace, int> Ids = new Dictionary<TepSpace, int>();
        /// <summary>Помещений добито площадью Renga, где у IFC IfcSpace ноль.</summary>
        public int FromRenga;
    }

    public static class RTep
    {
        /// <summary>
        /// Each row is an IFC entity, a property set and a property name. AugmentedMap checks the
        /// user map by entity and name only, ignoring the set.
        /// </summary>
        static readonly string[][] Need =
        {
            new[] {"IfcSpace", "RusSet_Common", "RUS_Name"},
            new[] {"IfcSpace", "RusSet_Quantities", "RUS_Area"},
            new[] {"IfcSpace", "RusSet_Common", "RUS_MSSK_SpaceAndZone_Name"},
            new[] {"IfcSpace", "RusSet_Common", "RUS_MSSK_SpaceAndZone_Code"},
            new[] {"IfcSpace", "RusSet_Identification", "RUS_Group_Type"},
            new[] {"IfcSpace", "RusSet_Identification", "RUS_Group_Number"},
            new[] {"IfcSpace", "RusSet_Location", "RUS_Object"},
            new[] {"IfcSpace", "RusSet_Location", "RUS_Object_Sub"},
            new[] {"IfcSpace", "RusSet_AGR", "RUS_BasementFloor"},
            new[] {"IfcSpace", "RusSet_AGR", "RUS_ResidentalRoom"},
            new[] {"IfcBuilding", "RusSet_AGR", "RUS_FNO"},
            new[] {"IfcSite", "RusSet_AGR", "RUS_AreaSquare"},
            new[] {"IfcSite", "RusSet_AGR", "RUS_Area"},
            new[] {"IfcCivilElement", "RusSet_Common", "RUS_Name"},
            new[] {"IfcCivilElement", "RusSet_Quantities", "RUS_Area"},
        };

        /// <summary>Карта выгрузки: копия пользовательской карты, в которую недостающие слоты
        /// дописываются свойствами Renga с тем же именем. Пользовательская карта не трогается.</summary>
        public static string AugmentedMap(IProject project, string mapPath, List<string> log)
        {
            RMap map = null;
            if (!string.IsNullOrEmpty(mapPath) && File.Exists(mapPath)) map = RMap.Load(mapPath);

            var adds = new List<Tuple<string, string, string, Guid>>();
            foreach (var need in Need)
            {
                if (map?.Get(need[0], need[2]) != null) continue;
                var src = RAgr.Resolve(project, null, need[0], need[2]);
                // Only a resolved Renga property qualifies. For spaces, buildings and sites it
                // must also be assigned to the matching Renga object type, while IfcCivilElement
                // maps to Guid.Empty and skips that check.
                if (src.Kind != "prop") continue;
                var at = need[0] == "IfcSpace" ? RengaTypes.Room
                    : need[0] == "IfcBuilding" ? RengaTypes.Building
                    : need[0] == "IfcSite" ? RengaTypes.Site : Guid.Empty;
                if (at != Guid.Empty && !project.PropertyManager.IsPropertyAssignedToType(src.Id, at)) continue;
                adds.Add(Tuple.Create(need[0], "PELRANO (по имени)", need[2], src.Id));
                log.Add(need[0] + "." + need[2] + " ← свойство Renga «" + src.Name + "»");
            }

            string aug = Path.Combine(Path.GetTempPath(), "IxtaTix");
            Directory.CreateDirectory(aug);
            aug = Path.Combine(aug, "tep_map_" + Environment.ProcessId + ".json");
            // Without a user map, a leftover file from an earlier call in this process is deleted
            // so stale slots cannot carry over.
            if (map != null) File.Copy(mapPath, aug, true);
            else if (File.Exists(aug)) File.Delete(aug);

            // дополнять нечего — достаточно копии пользовательской карты.
            if (adds.Count == 0 && map != null) return aug;

            // AddToMapping gets the copied map as its base when one exists, otherwise an empty
            // string, plus the additions and the temp path. Either way the temp path is returned.
            RAgr.AddToMapping(File.Exists(aug) ? aug : "", "", adds, out _, out _, aug);
            return aug;
        }
        static Dictionary<string, object> Flat(El el)
        {
            // Keys compare case-insensitively and the first value seen for a name is kept. Sorting
            // puts the by-name set last, and OrderBy is stable, so a property from any other set
            // wins over a by-name duplicate.
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var ps in el.Ps.OrderBy(p => p.Key == "PELRANO (по имени)" ? 1 : 0))
                foreach (var kv in ps.Value) if (!d.ContainsKey(kv.Key)) d[kv.Key] = kv.Value;
            return d;
        }
        public static string TextOf(Dictionary<string, object> d, string name) =>
            d.TryGetValue(name, out var o) && o != null
                ? (o is bool b ? (b ? "Да" : "Нет") : Convert.ToString(o, CultureInfo.InvariantCulture).Trim()) : "";
        public static double NumOf(Dictionary<string, object> d, string name)
        {
            if (!d.TryGetValue(name, out var o) || o == null) return 0;
            if (o is double dd) return dd;
            if (o is long ll) return ll;
            // Text is normalised before parsing, so "1 234,5" becomes "1234.5" and yields 1234.5.
            // Anything unparsable counts as 0, the same as a missing value.
            return double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture).Replace(",", ".").Replace(" ", ""),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
        public static bool? BoolOf(Dictionary<string, object> d, string name)
        {
            if (!d.TryGetValue(name, out var o) || o == null) return null;
            if (o is bool bb) return bb;
            if (o is long l) return l != 0;
            return RAgr.Bool(Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        /// <summary>Извлечение данных ПЗ: открытая модель выгружается в IFC, остальные читаются из файлов.</summary>
        public static RTepInput Run(
            RengaBridge rb, string typeMap, string mapPath, IList<RTepModel> models, bool areaRenga,
            Action<string, double> progress)
        {
            var input = new RTepInput();

            for (int i = 0; i < models.Count; i++)
            {
                var model = models[i];
                List<El> list;
                Dictionary<string, RengaObject> objs = null;
                if (model.Host)
                {
                    // Progress is a fraction of all models. With two models and the host second (i
                    // = 1), the steps report 0.55 before export and 0.8 before reading.
                    if (progress != null) progress("Выгрузка IFC из Renga…", (i + 0.1) / models.Count);
                    var aug = AugmentedMap(rb.App.Project, mapPath, input.Augmented);
                    var tmp = rb.ExportIfc(typeMap, aug, false);
                    if (progress != null) progress("Чтение IFC…", (i + 0.6) / models.Count);
                    // The temporary IFC file is deleted even when reading fails, and a failed
                    // delete is ignored so it cannot replace the read result or its exception.
                    try { list = IfcStep.Read(tmp); }
                    finally { try { File.Delete(tmp); } catch (Exception) { } }
                    // Global ids link IFC elements back to Renga objects. objs stays null for
                    // file-based models, which disables linking and Renga areas below.
                    objs = rb.ObjectsByGlobalId();
                }
                else
                {
                    if (progress != null) progress("Чтение " + Path.GetFileName(model.Path) + "…", (i + 0.3) / models.Count);
                    list = IfcStep.Read(model.Path);
                }

                string fno = "";
                // Every building overwrites fno, so with several buildings the last one's RUS_FNO
                // applies to all spaces of the model, even if it is empty.
                foreach (var b in list.Where(x => x.Ifc.Equals("IfcBuilding", StringComparison.OrdinalIgnoreCase)))
                    fno = TextOf(Flat(b), "RUS_FNO");

                var modelObjects = model.Host ? rb.App.Project.Model.GetObjects() : null;
                var byUid = list.GroupBy(e => e.Uid).ToDictionary(g => g.Key, g => g.First());
                // A storey comes from the element's own Level when that is set. Otherwise the
                // parent chain is walked through byUid up to the first IfcBuildingStorey, using
                // its Name attribute or element name; an unknown parent ends the walk with "".
                string StoreyOf(El e)
                {
                    if (!string.IsNullOrEmpty(e.Level)) return e.Level;
                    var p = e.Parent;
                    while (p != null && byUid.TryGetValue(p, out var pe))
                    {
                        if (pe.Ifc.Equals("IfcBuildingStorey", StringComparison.OrdinalIgnoreCase))
                            return pe.Attrs.TryGetValue("Name", out var nm) ? nm : pe.Name;
                        p = pe.Parent;
                    }
                    return "";
                }

                foreach (var e in list)
                {
                    var d = Flat(e);
                    var k = e.Ifc.ToUpperInvariant();
                    if (k == "IFCSITE")
                    {
                        // RUS_AreaSquare takes precedence, and RUS_Area is used only when the
                        // first is missing, zero or unreadable.
                        double s = NumOf(d, "RUS_AreaSquare"); if (s == 0) s = NumOf(d, "RUS_Area");
                        if (s > 0 && !input.Site.HasValue) input.Site = s;
                    }
                    else if (k == "IFCCIVILELEMENT")
                        input.Civil.Add(new TepCivil { Model = model.Title, Id = e.Uid, Name = TextOf(d, "RUS_Name"), Area = NumOf(d, "RUS_Area") });
                    else if (k == "IFCSPACE")
                    {
                        // Id starts as the IFC Uid and is replaced below by the Renga object id
                        // when the space is linked. Number and RoomName come from the IFC Name and
                        // LongName attributes, not from property sets.
                        var sp = new TepSpace
                        {
                            Model = model.Title, Id = e.Uid, Uid = e.Uid, Host = model.Host,
                            Number = e.Attrs.TryGetValue("Name", out var nm) ? nm : "",
                            RoomName = e.Attrs.TryGetValue("LongName", out var ln) ? ln : "",
                            RusName = TextOf(d, "RUS_Name"),
                            MsskName = TextOf(d, "RUS_MSSK_SpaceAndZone_Name"),
                            MsskCode = TextOf(d, "RUS_MSSK_SpaceAndZone_Code"),
                            GroupType = TextOf(d, "RUS_Group_Type"),
                            GroupNum = TextOf(d, "RUS_Group_Number"),
                            Obj = TextOf(d, "RUS_Object"),
                            Sub = TextOf(d, "RUS_Object_Sub"),
                            Storey = StoreyOf(e), Fno = fno, Area = NumOf(d, "RUS_Area"),
                            Basement = BoolOf(d, "RUS_BasementFloor"), ResRoom = BoolOf(d, "RUS_ResidentalRoom")
                        };
                        if (objs != null && objs.TryGetValue(e.Uid, out var ro))
                        {
                            sp.Id = ro.Id.ToString(CultureInfo.InvariantCulture);
                            input.Ids[sp] = ro.Id;
                            // Renga area is used only when the IFC area is zero or negative and
                            // the caller asked for it. modelObjects is non-null here because objs
                            // is set only for the host model.
                            if (sp.Area <= 0 && areaRenga)
                            {
                                var mo = modelObjects.GetById(ro.Id);
                                double a = 0;
                                // NetFloorArea is tried first, and GrossFloorArea only if that
                                // gives no positive value; a failed parse leaves a at 0.
                                double.TryParse(RAgr.Read(mo, new RSrc { Kind = "qty", Id = RengaQty.NetFloorArea }),
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out a);
                                if (a <= 0) double.TryParse(RAgr.Read(mo, new RSrc { Kind = "qty", Id = RengaQty.GrossFloorArea }),
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out a);
                                // Only a positive Renga area replaces the IFC value; otherwise the
                                // space keeps its original area and is not counted.
                                if (a > 0) { sp.Area = Math.Round(a, 4); sp.AreaFromRenga = true; input.FromRenga++; }
                            }
                        }
                        input.Spaces.Add(sp);
                    }
                }
            }

            return input;
        }
    }
}
