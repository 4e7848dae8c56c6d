/*
 * Data holders: MsskCode is one code entry with text fields, token sets and two derived
 * properties, and CodeMatch pairs an entry with a score and a source string.
 */
using System;
using System.Collections.Generic;

namespace IxtaTix
{
    public class MsskCode
    {
        public string Code = "", Name = "", Norm = "", Ifc = "";
        public HashSet<string> Tokens = new HashSet<string>();
        public HashSet<string> Grams = new HashSet<string>();
        public bool IsApt => Code.StartsWith("ПЗ 30", StringComparison.Ordinal);
        /// <summary>
        /// Depth is the number of spaces, so "ПЗ 30 10" gives 2.
        /// </summary>
        public int Depth => Code.Split(' ').Length - 1;
    }

    public class CodeMatch
    {
        public MsskCode Item;
        public int Score;
        public string Source = "";
    }
}
