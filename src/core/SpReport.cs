/*
 * Holds a checking report as plain data: a report lists rules, each rule lists groups, and each
 * group carries its filters, requirements and issues, with issues pointing at model elements
 * through references. Whether a rule failed and how many issues it has are worked out from its
 * groups on every read, not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxtaTix
{
    public class SpReq
    {
        public string Pset = "";
        public string Prop = "";
        public bool Optional = false;
        public string Text = "";
        public List<string> Enum = new List<string>();
        public string Pattern = "";
        public string Value = "";
    }

    public class SpRef
    {
        public string Name = "";
        public string Guid = "";
        public string Model = "";
        public string IfcClass = "";
        public long RevitId = 0;
        public string Key
        {
            // Joins the model and the element identity with a bar, falling back to Name when Guid
            // is empty: Model "A", Guid "", Name "Wall" gives "A|Wall".
            get { return Model + "|" + (Guid.Length > 0 ? Guid : Name); }
        }
    }

    public class SpIssue
    {
        public string Kind = "";
        public string Text = "";
        public string Detail = "";
        public string Image = "";
        public List<SpRef> Refs = new List<SpRef>();
    }

    public class SpGroup
    {
        public int Errors = 0;
        public string Title = "";
        public string Status = "";
        public string Applies = "";
        public string IfcClass = "";
        public List<Tuple<string, string, string>> Filters = new List<Tuple<string, string, string>>();
        public List<SpReq> Reqs = new List<SpReq>();
        public List<SpIssue> Issues = new List<SpIssue>();
    }

    public class SpRule
    {
        public int Errors = 0;
        public string Id = "";
        public string Name = "";
        public string Section = "";
        public List<SpGroup> Groups = new List<SpGroup>();
        public bool Failed
        {
            // Status is compared exactly, so "Fail" does not count; a rule with zero errors and no
            // groups is not failed.
            get { return Errors > 0 || Groups.Any(g => g.Status == "fail"); }
        }
        public int IssueCount { get { return Groups.Sum(g => g.Issues.Count); } }
    }

    public class SpReport
    {
        public string Source = "";
        public string Title = "";
        public int TotalErrors = -1;
        public int Critical = -1;
        public List<string> Models = new List<string>();
        public List<SpRule> Rules = new List<SpRule>();
        /// <summary>
        /// Keys ignore case, so "a.png" and "A.png" name one image; adding both with Add throws.
        /// </summary>
        public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public List<string> Notes = new List<string>();
    }
}
