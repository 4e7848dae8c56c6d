/*
 * Holds the data shapes for checking mapped properties against model elements. MapDataRow
 * accumulates counts and sample elements per pset, entity and property. DataResult gathers the
 * rows and reduces them to a summary line.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace IxtaTix
{
    public class PInfo
    {
        public object Value;
        public string Storage = "string", Kind = "";
    }

    /// <summary>Элемент модели с дружелюбными именами сущности, типа и семейства</summary>
    public class MElem
    {
        public long Id;
        public string Uid, Cls, Category, Name;
        /// <summary>Доступ к значению параметра элемента или его типоразмера</summary>
        public object H;
    }

    /// <summary>Строка анализа соответствия свойства элементам модели (лист Data)</summary>
    public class MapDataRow
    {
        public int Line;
        public string Pset;
        public string Entity;
        public int N, NOk, NMissing, NEmpty, NBad, NFromType, NInstOnly, NUnit;
        /// <summary>
        /// Counts values that are present whether or not they pass, as opposed to missing or empty
        /// ones.
        /// </summary>
        public int Filled { get { return NOk + NBad; } }
        public string Prop = "", Param = "", DType = "", Scope = "";
        public string Status = "", Sev = "info", Note = "";
        /// <summary>Элементы со значением и комментарием — на них открываются карточки</summary>
        public List<KeyValuePair<MElem, string>> Items = new List<KeyValuePair<MElem, string>>();

        public MapDataRow(PsetDef ps, string entity, PropDef pr)
        {
            // Without a property, the row describes the pset itself: it takes the pset line and
            // leaves Prop, Param and DType empty.
            Line = pr != null ? pr.Line : ps.Line;
            Pset = ps.Name;
            Entity = entity;
            Scope = ps.Scope;
            if (pr != null)
            {
                Prop = pr.Name;
                // Built-in parameters get the BuiltInParameter. prefix, the same way
                // CoverRow.Param is built.
                Param = (pr.Builtin ? "BuiltInParameter." : "") + pr.Param;
                DType = pr.MainType();
            }
        }
    }

    public class DataResult
    {
        public List<MapDataRow> Rows = new List<MapDataRow>();

        public int Count(string sev) { return Rows.Count(r => r.Sev == sev); }

        public string Summary()
        {
            // Only property rows count as checked, but pset-level rows with an empty Prop still
            // add to the error, warning and info totals. The status text compared here is the same
            // literal as MapCover.Ok.
            var props = Rows.Where(r => r.Prop.Length > 0).ToList();
            return "Свойств проверено: " + props.Count + ", выгрузятся полностью: " + props.Count(r => r.Status == "ОК")
                + " · ошибок: " + Count("error") + ", предупреждений: " + Count("warning") + ", замечаний: " + Count("info");
        }
    }
}
