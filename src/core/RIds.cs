/*
 * Loads a JSON mapping file into per-class lookup tables and describes one model data source.
 * RMap.Load walks the root object, folds each key to the text before its first dot as the class,
 * and records string leaves as property name -> (group, value); Get answers lookups against those
 * tables. RSrc derives from its Kind whether it is writable and which Russian label to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace IxtaTix
{
    /// <summary>
    /// Plain holder of four strings; each starts as an empty string, so readers never see null
    /// unless it is assigned.
    /// </summary>
    public class AgrDef { public string Cls = "", Pset = "", Name = "", Type = ""; }

    public class RSrc
    {
        public Guid Id;
        public string Kind = "", Name = "", Cls = "", IfcProp = "";
        public bool Mapped;
        /// <summary>
        /// True only for the kinds prop, agr and param; qty, compound, missing and any other kind
        /// are read-only.
        /// </summary>
        public bool Writable => Kind == "prop" || Kind == "agr" || Kind == "param";
        /// <summary>
        /// An unknown kind falls back to the bare Name; missing prints the id in the braced "B"
        /// format.
        /// </summary>
        public string Label => Kind == "prop" ? "свойство «" + Name + "»"
            : Kind == "agr" ? "свойство «" + Name + "» (будет создано)"
            : Kind == "param" ? "параметр Renga «" + Name + "»"
            : Kind == "qty" ? "расчётная характеристика «" + Name + "»"
            : Kind == "compound" ? "составной источник"
            : Kind == "missing" ? "источник " + Id.ToString("B") + " не найден в проекте" : Name;
    }

    public class RMap
    {
        public string Path = "";

        public static RMap Load(string path)
        {
            RMap m = new RMap { Path = path };
            string txt = File.ReadAllText(path, Encoding.UTF8);
            using (JsonDocument doc = JsonDocument.Parse(txt,
                new JsonDocumentOptions
                    { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                foreach (JsonProperty e in doc.RootElement.EnumerateObject())
                {
                    if (e.Value.ValueKind != JsonValueKind.Object) continue;
                    // Keys such as "IfcWall.Common" and "IfcWall.Extra" both fold to class IfcWall
                    // and share one table.
                    string cls = e.Name.Split('.')[0];
                    Dictionary<string, Tuple<string, string>> o;
                    if (!m.ByClass.TryGetValue(cls, out o))
                        m.ByClass[cls] = o = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonProperty p in e.Value.EnumerateObject())
                    {
                        if (p.Value.ValueKind != JsonValueKind.Object) continue;
                        if (p.Name == "attributes")
                        {
                            foreach (JsonProperty a in p.Value.EnumerateObject())
                                if (a.Value.ValueKind == JsonValueKind.String && !o.ContainsKey(a.Name))
                                    o[a.Name] = Tuple.Create("(атрибут)", a.Value.GetString());
                            continue;
                        }
                        foreach (JsonProperty k in p.Value.EnumerateObject())
                        {
                            if (k.Value.ValueKind != JsonValueKind.Object) continue;
                            // Example: {"g":{"Pset_A":{"LoadBearing":"LB"}}} stores LoadBearing ->
                            // (Pset_A, LB); non-string leaves and non-object levels are skipped
                            // silently.
                            foreach (JsonProperty f in k.Value.EnumerateObject())
                                if (f.Value.ValueKind == JsonValueKind.String && !o.ContainsKey(f.Name))
                                    o[f.Name] = Tuple.Create(k.Name, f.Value.GetString());
                        }
                    }
                }
            }
            return m;
        }
        public Tuple<string, string> Get(string cls, string prop)
        { Dictionary<string, Tuple<string, string>> o; Tuple<string, string> t;
          // A null cls is looked up as the empty class; null is returned when either the class or
          // the property is absent.
          return ByClass.TryGetValue(cls ?? "", out o) && o.TryGetValue(prop, out t) ? t : null; }
        /// <summary>
        /// Outer keys are class prefixes matched case-insensitively; the field initializer creates
        /// the table at construction, so Load can fill it right away.
        /// </summary>
        public Dictionary<string, Dictionary<string, Tuple<string, string>>> ByClass =
            new Dictionary<string, Dictionary<string, Tuple<string, string>>>(StringComparer.OrdinalIgnoreCase);
    }
}
