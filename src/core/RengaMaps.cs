using System;
using System.Collections.Generic;
using System.Linq;

namespace IxtaTix
{
    /// <summary>Одна проблема, найденная при проверке сопоставлений.</summary>
    public class RIssue
    {
        public string File = "";
        public int Line;
        public string Sev = "";   // error | warning | info
        public string Code = "";
        public string Msg = "";

        /// <summary>Ключ замечания, составленный из всех его полей.</summary>
        public string Key() { return File + "|" + Line + "|" + Sev + "|" + Code + "|" + Msg; }
    }

    /// <summary>Сопоставления Renga: классы по типам, наборы свойств, проблемы.</summary>
    public class RengaMaps
    {
        public List<RIssue> Issues = new List<RIssue>();
        public Dictionary<string, List<string>> TypeClasses = new Dictionary<string, List<string>>();
        public MapReport Params = new MapReport();

        /// <summary>
        /// Exact, case-sensitive match, so an issue whose Sev is not exactly error, warning or info
        /// is left out of every Summary count.
        /// </summary>
        public int Count(string sev) { return Issues.Count(i => i.Sev == sev); }

        public string Summary()
        {
            // A class listed under several types counts once: {A: [X, Y], B: [Y]} gives 2.
            // Properties are summed per set, so a property in two sets counts twice.
            return $"Классов в сопоставлении типов: {TypeClasses.SelectMany(kv => kv.Value).Distinct().Count()}, наборов: {Params.Psets.Count}, свойств: {Params.Psets.Sum(p => p.Props.Count)} · ошибок: {Count("error")}, предупреждений: {Count("warning")}, замечаний: {Count("info")}";
        }
    }
}
