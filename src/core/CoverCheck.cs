/*
 * Checks which property requirements from IDS files are covered by a mapping report and produces
 * one CoverRow per requirement and applicable class. Coverage first builds an index of mapped
 * properties keyed by lowercase entity. For each required or optional property facet, it looks up
 * candidates for every applicable class and checks the data type of the first match. When nothing
 * matches, it records why. Summary condenses the resulting rows into a single counts line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxtaTix
{
    public class CoverRow
    {
        public string Ids = "", Spec = "", Cls = "", Pset = "", Prop = "", Card = "";
        public string Status = "", Sev = "", Note = "", Param = "";
        public int Line;

        /// <summary>
        /// Joins all eleven fields in declaration order with a pipe.
        /// </summary>
        public string Key()
        {
            return string.Join("|", Ids, Spec, Cls, Pset, Prop, Card, Status, Sev, Note, Line.ToString(), Param);
        }
    }

    /// <summary>Что из требований IDS уже есть в маппинге, а чего не хватает</summary>
    public static class MapCover
    {
        /// <summary>
        /// These status labels are written into CoverRow.Status, and Summary counts rows by
        /// comparing them against Ok and DType.
        /// </summary>
        public const string Ok = "ОК";
        public const string PsetOnly = "Набор без свойства";
        public const string OtherClasses = "Для других классов";
        public const string Missing = "Нет в маппинге";
        public const string DType = "Тип данных";

        /// <summary>Значение какого рода требует IDS и даёт параметр из маппинга</summary>
        private static string Kind(string t)
        {
            // Normalises a type name to a coarse kind: lowercase it, drop the ifc prefix and the
            // measure suffix, then fold synonyms together. For example, IfcPositiveLengthMeasure
            // becomes positivelength and then length. Unknown names come back in their stripped
            // form, and null gives an empty string.
            t = (t ?? "").ToLowerInvariant();
            if (t.StartsWith("ifc", StringComparison.Ordinal)) t = t.Substring(3);
            if (t.EndsWith("measure", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 7);
            if (t == "label" || t == "text" || t == "identifier") return "text";
            if (t == "boolean" || t == "logical") return "bool";
            if (t == "integer" || t == "count") return "int";
            if (t == "real" || t == "number" || t == "numeric" || t == "ratio"
                || t == "positiveratio" || t == "normalisedratio") return "real";
            if (t == "positivelength" || t == "nonnegativelength") return "length";
            if (t == "positiveplaneangle") return "planeangle";
            return t;
        }

        /// <summary>Совпадают ли типы из IDS и маппинга. Пустая строка, если всё в порядке</summary>
        public static string DtypeProblem(string idsDt, string mapDt)
        {
            // With no type in the IDS there is nothing to compare, so this case is never reported.
            if (string.IsNullOrEmpty(idsDt)) return "";
            string a = Kind(idsDt), b = Kind(mapDt);
            if (a == b) return "";
            // A real in the IDS accepts the measure kinds and int from the mapping. The reverse
            // accepts the measure kinds but not int, so an IDS integer against a mapped real is
            // reported.
            if (a == "real" && (b == "length" || b == "area" || b == "volume" || b == "planeangle" || b == "int")) return "";
            if (b == "real" && (a == "length" || a == "area" || a == "volume" || a == "planeangle")) return "";
            return "в IDS тип " + idsDt + ", а в маппинге — " + mapDt + ": значение выгрузится другим типом и может не пройти проверку";
        }

        /// <summary>Все непустые свойства покрытия по сущности колонки</summary>
        private static Dictionary<string, List<Tuple<PsetDef, PropDef>>> Index(MapReport rep)
        {
            // Keys are lowercased entities. A trailing type or style is stripped only when the
            // remainder resolves through MapCheck.ResolveEntity, so a type entity shares the
            // bucket of its instance entity.
            var index = new Dictionary<string, List<Tuple<PsetDef, PropDef>>>();
            foreach (PsetDef ps in rep.Psets)
                foreach (string raw in ps.Entities)
                {
                    string e = raw.ToLowerInvariant();
                    foreach (string suf in new[] { "type", "style" })
                        if (e.EndsWith(suf, StringComparison.Ordinal) && MapCheck.ResolveEntity(e.Substring(0, e.Length - suf.Length)).Length > 0)
                        {
                            e = e.Substring(0, e.Length - suf.Length); break;
                        }
                    foreach (PropDef pr in ps.Props)
                    {
                        // Junk properties are left out, so they can never count as coverage.
                        if (pr.Junk) continue;
                        List<Tuple<PsetDef, PropDef>> bucket;
                        if (!index.TryGetValue(e, out bucket))
                            bucket = index[e] = new List<Tuple<PsetDef, PropDef>>();
                        // A pset listed for several entities adds each of its properties to every
                        // one of those buckets.
                        bucket.Add(Tuple.Create(ps, pr));
                    }
                }
            return index;
        }

        public static List<CoverRow> Coverage(IEnumerable<IdsFile> idsFiles, MapReport rep)
        {
            Dictionary<string, List<Tuple<PsetDef, PropDef>>> index = Index(rep);
            var rows = new List<CoverRow>();
            foreach (IdsFile file in idsFiles)
            {
                foreach (Spec sp in file.Specs)
                {
                    List<string> classes = sp.Classes();
                    foreach (Facet f in sp.Req)
                    {
                        // Only property facets that are not prohibited and that name a pset are
                        // checked.
                        if (f.Type != "property" || f.C == "prohibited" || f.Pset == null) continue;
                        string psetLabel = Ids.MName(f.Pset);
                        string propLabel = f.Prop != null ? Ids.MName(f.Prop) : "(любое)";
                        string card = f.C == "required" ? "обязательно" : "необязательно";
                        // A required facet missing from the mapping becomes an error, while an
                        // optional one is only info.
                        string missingSev = f.C == "required" ? "error" : "info";
                        // сущности Ifc*Type из IDS относятся к экземплярам теми же наборами
                        List<string> chk = (classes != null && classes.Count > 0)
                            ? classes.Select(c => { string r = MapCheck.ResolveEntity(c); return r.Length > 0 ? r : c; }).ToList()
                            : new List<string> { "(любой класс)" };
                        // Each class is replaced by its resolved entity name when ResolveEntity
                        // finds one. With no applicability classes, the single placeholder class
                        // makes the candidates span every bucket.
                        foreach (string cls in chk)
                        {
                            var cand = new List<Tuple<PsetDef, PropDef>>();
                            if (classes != null && classes.Count > 0)
                            {
                                List<Tuple<PsetDef, PropDef>> b;
                                if (index.TryGetValue(cls.ToLowerInvariant(), out b)) cand = b;
                            }
                            else
                                foreach (List<Tuple<PsetDef, PropDef>> b in index.Values) cand.AddRange(b);
                            // Only the first full match is reported, even if several pset and
                            // property pairs match.
                            var match = cand.Where(x => Ids.MatchVal(x.Item1.Name, f.Pset, true)
                                && (f.Prop == null || Ids.MatchVal(x.Item2.Name, f.Prop, true))).ToList();
                            var row = new CoverRow { Ids = file.Label, Spec = Ids.SpecTitle(sp.Name), Cls = cls, Pset = psetLabel, Prop = propLabel, Card = card };
                            if (match.Count > 0)
                            {
                                PsetDef ps = match[0].Item1;
                                PropDef pr = match[0].Item2;
                                row.Line = pr.Line;
                                row.Param = (pr.Builtin ? "BuiltInParameter." : "") + pr.Param;
                                // The type check runs only when the mapped property declares a
                                // type. A facet without a datatype is passed as empty and so is
                                // never flagged.
                                string dmis = (pr.DTypes.Count > 0 || !string.IsNullOrEmpty(pr.DType))
                                    ? DtypeProblem(f.Dt ?? "", pr.MainType()) : "";
                                if (dmis.Length > 0) { row.Status = DType; row.Sev = "warning"; row.Note = "Строка " + pr.Line + ": " + dmis + "."; }
                                else { row.Status = Ok; row.Sev = "info"; row.Note = "Строка " + pr.Line + ": из параметра «" + row.Param + "» (" + (ps.Scope == "T" ? "тип" : "экземпляр") + ")."; }
                                rows.Add(row);
                                continue;
                            }
                            // Fallback diagnosis, in priority order: the pset exists for this
                            // class without the property, then the full match exists for other
                            // classes, then nothing at all.
                            var psOnly = cand.Where(x => Ids.MatchVal(x.Item1.Name, f.Pset, true)).Select(x => x.Item1).ToList();
                            var otherCls = new List<string>();
                            if (classes != null && classes.Count > 0)
                                foreach (var kv in index.OrderBy(k => k.Key, StringComparer.Ordinal))
                                {
                                    if (kv.Key == cls.ToLowerInvariant()) continue;
                                    if (kv.Value.Any(x => Ids.MatchVal(x.Item1.Name, f.Pset, true) && (f.Prop == null || Ids.MatchVal(x.Item2.Name, f.Prop, true))))
                                    { string r = MapCheck.ResolveEntity(kv.Key); otherCls.Add(r.Length > 0 ? r : kv.Key); }
                                }
                            // The other-classes note lists at most six classes and adds an
                            // ellipsis beyond that.
                            if (psOnly.Count > 0)
                            { row.Status = PsetOnly; row.Sev = missingSev; row.Note = "Набор «" + psOnly[0].Name + "» для " + cls + " есть (строка " + psOnly[0].Line + "), но свойства " + propLabel + " в нём нет — добавьте строку."; }
                            else if (otherCls.Count > 0)
                            { row.Status = OtherClasses; row.Sev = missingSev; row.Note = "Свойство описано для " + string.Join(", ", otherCls.Take(6)) + (otherCls.Count > 6 ? " …" : "") + ", а для " + cls + " — нет: добавьте " + cls + " в список классов набора."; }
                            else
                            { row.Status = Missing; row.Sev = missingSev; row.Note = "В маппинге нет ни набора " + psetLabel + ", ни свойства " + propLabel + " — экспортёр его не выгрузит."; }
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        public static string Summary(List<CoverRow> rows)
        {
            // The count of required properties without mapping excludes Ok and DType rows, so it
            // covers the required PsetOnly, OtherClasses and Missing rows.
            return "Свойств из IDS: " + rows.Count + " · есть в маппинге: " + rows.Count(r => r.Status == Ok)
                + " · обязательных без маппинга: " + rows.Count(r => r.Status != Ok && r.Status != DType && r.Card == "обязательно")
                + " · не тот тип: " + rows.Count(r => r.Status == DType);
        }
    }
}
