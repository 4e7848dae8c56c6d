using System;
using System.Collections.Generic;
using System.Web;
using Renga;

namespace IxtaTix
{
    public class ReportMeta
    {
        public string Title = "", Product = "Revit", Date = "", Mapping = "", Scope = "", Catmap = "";
        public List<string> Models = new List<string>();
        public List<string> Ids = new List<string>();
        public List<Tuple<string, string>> Findings = new List<Tuple<string, string>>();
    }

    public class TypeGroup
    {
        public string Model = "", Category = "", Type = "", Ifc = "";
        public List<string> Errs = new List<string>();
        public List<string> Ids = new List<string>();
        public List<Item> Items = new List<Item>();
    }
}
