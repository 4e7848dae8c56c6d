/*
 * Holds the data used to check a model's elements against specifications: elements with their
 * values, facets built from matchers, specs grouped into files, and result records.
 * IdsFile.GetNeeds walks each spec's applicability and requirement facets to decide which classes
 * and which extra data (materials, classifications, GlobalId) must be gathered, using Spec.Classes
 * for the class list. Model.Candidates then narrows a model's elements to those classes through an
 * index it builds on first use, keyed by upper-cased class name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxtaTix {
    public class IdsError : Exception {
        public IdsError(string m) : base(m) { }
    }

    public class CancelledException : Exception { }

    public class Cls {
        public string Sys = "";
        public string Val = "";
    }

    public class El {
        public string Id = "";
        public string Uid = "";
        public string Ifc = "";
        public string Name = "";
        public string Category = "";
        public string CatId = "";
        public string Level = "";
        public string Predefined;
        public bool Hotlink;
        public string Parent;
        /// <summary>
        /// Two-level lookup: outer key to an inner dictionary of untyped values.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Ps = new Dictionary<string, Dictionary<string, object>>();
        public Dictionary<string, string> Attrs = new Dictionary<string, string>();
        public List<string> Materials = new List<string>();
        public List<Cls> Classifications = new List<Cls>();
        public HashSet<string> Miss = new HashSet<string>();
    }

    public class Matcher {
        public bool Simple;
        public string V = "";
        public List<string> Enum = new List<string>();
        public List<string> Pat = new List<string>();
        public List<KeyValuePair<string, double>> Bounds = new List<KeyValuePair<string, double>>();
        public List<KeyValuePair<string, int>> Len = new List<KeyValuePair<string, int>>();
    }

    public class Facet {
        public string Type = "";
        public string C = "required";
        public string Instr = "";
        public string Dt = "";
        public string Rel = "";
        public Matcher Name;
        public Matcher Pt;
        public Matcher Value;
        public Matcher Pset;
        public Matcher Prop;
        public Matcher Sys;
        public Matcher Entity;
    }

    public class Spec {
        public string Name = "";
        public string Identifier = "";
        public string Description = "";
        public string Instructions = "";
        public string IfcVersion = "";
        public int MinOcc;
        public int? MaxOcc;
        public List<Facet> App = new List<Facet>();
        public List<Facet> Req = new List<Facet>();
        public List<string> Unsupported = new List<string>();

        /// <summary>
        /// The result comes from the first App facet of type "entity" with a Name matcher, because
        /// the loop returns there and later entity facets are never looked at. A simple name
        /// "IfcWall" gives ["IFCWALL"]. An enumeration with no patterns gives every entry
        /// upper-cased. Null means the spec cannot be narrowed to a class list, which happens with
        /// patterns or with no such facet.
        /// </summary>
        public List<string> Classes() {
            foreach (var f in App) {
                if (f.Type == "entity" && f.Name != null) {
                    var n = f.Name;
                    if (n.Simple) return new List<string> { n.V.ToUpperInvariant() };
                    if (n.Enum.Count > 0 && n.Pat.Count == 0)
                        return n.Enum.Select(x => x.ToUpperInvariant()).ToList();
                    // A name that uses patterns, or has no value at all, can't be turned into a
                    // fixed list.
                    return null;
                }
            }
            return null;
        }
    }

    public class Needs {
        public HashSet<string> Classes; // null = all
        public bool Material, Classification, Guid;
    }

    public class IdsFile {
        public string Label = "", Path = "", Title = "";
        public List<Spec> Specs = new List<Spec>();

        /// <summary>
        /// Classes starts as an empty set and collects the names from every spec that can be
        /// narrowed. With zero specs it stays empty rather than null, so no class is wanted. The
        /// flags turn on if any facet in either list needs that kind of data.
        /// </summary>
        public Needs GetNeeds() {
            var n = new Needs { Classes = new HashSet<string>() };
            bool any = false;
            foreach (var s in Specs) {
                var c = s.Classes();
                if (c == null) any = true;
                else foreach (var x in c) n.Classes.Add(x);
                foreach (var f in s.App.Concat(s.Req)) {
                    if (f.Type == "material") n.Material = true;
                    else if (f.Type == "classification") n.Classification = true;
                    else if (f.Type == "attribute" && f.Name != null && f.Name.Simple
                             && f.Name.V == "GlobalId") n.Guid = true;
                }
            }
            // This runs after the loop, so one unrestricted spec drops the classes gathered from
            // all the others and makes the whole file apply to every class.
            if (any) n.Classes = null;
            return n;
        }
    }

    public class ErrGroup {
        public string Msg;
        public int Count;
    }

    public class PerModel {
        public string Model;
        public int Total, Failed;
    }

    public class Item {
        public string Model = "";
        public string Id = "", Uid = "", Ifc = "", Name = "", Level = "", Category = "";
        public string Type = "";
        public List<string> Errs = new List<string>();
    }

    public class Result {
        public string Ids = "";
        public string Name = "", Identifier = "", Description = "", Instructions = "";
        public string Applicability = "";
        public List<string> Notes = new List<string>();
        public int Requirements;
        public List<string> Models = new List<string>();
        public int Total, Passed, Failed;
        public bool Ok, Mandatory, Unchecked;
        public List<PerModel> PerModel = new List<PerModel>();
        public List<ErrGroup> ErrorGroups = new List<ErrGroup>();
        public List<Item> Items = new List<Item>();
    }

    public class ElementRecord {
        public string Model = "", Id = "", CatId = "", Category = "", Name = "", Ifc = "";
        public List<Tuple<string, string, List<string>>> Entries
            = new List<Tuple<string, string, List<string>>>();
    }

    public class RunResult {
        public int Specs, Applicable, SpecsFailed, Checked, FailedCount;
        public List<Result> Results = new List<Result>();
        public Dictionary<string, ElementRecord> Elements = new Dictionary<string, ElementRecord>();
        public Dictionary<string, string> CheckedKeys = new Dictionary<string, string>();
    }

    public class MapProp {
        public string Pset = "", Name = "", Param = "";
    }

    public class Model {
        public string Name;
        public List<El> Elements;
        public HashSet<string> Unavailable = new HashSet<string>();
        public IMappingHints Mapping;

        public Model(string name, List<El> elements, IEnumerable<string> unavailable = null) {
            Name = name;
            Elements = elements;
            // These are upper-cased like the names from Spec.Classes and the keys of the index.
            if (unavailable != null) foreach (var u in unavailable) Unavailable.Add(u.ToUpperInvariant());
        }

        /// <summary>
        /// Null classes returns every element. Otherwise the names must already be upper-cased,
        /// because index lookups do not fold case. The index is built once, so elements added to
        /// Elements after the first call are not seen here.
        /// </summary>
        public IEnumerable<El> Candidates(List<string> classes) {
            if (classes == null) return Elements;
            if (index == null) {
                index = new Dictionary<string, List<El>>();
                foreach (var e in Elements) {
                    var k = e.Ifc.ToUpperInvariant();
                    // Each element is filed under its Ifc value upper-cased, so "IfcWall" and
                    // "IFCWALL" share one list.
                    List<El> l; if (!index.TryGetValue(k, out l)) { index[k] = l = new List<El>(); }
                    l.Add(e);
                }
            }
            // One class returns the index's own list, not a copy. An unknown class gives a new
            // empty list.
            if (classes.Count == 1) {
                List<El> one;
                if (!index.TryGetValue(classes[0], out one)) return new List<El>();
                return one;
            }
            // Several classes are concatenated in the order given. A name listed twice adds its
            // elements twice.
            var all = new List<El>();
            foreach (var c in classes) {
                List<El> l; if (index.TryGetValue(c, out l)) all.AddRange(l);
            }
            return all;
        }

        /// <summary>
        /// Starts as null and is filled by the first Candidates call that passes a class list.
        /// </summary>
        private Dictionary<string, List<El>> index;
    }
}
