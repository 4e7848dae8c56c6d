using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxtaTix
{
    /// <summary>Имена в файлах сопоставления: классы IFC, сравнение и подсказки похожих имён.</summary>
    public static class MapCheck
    {
        /// <summary>Каноническое имя класса IFC в любом регистре; пусто — такого класса нет.</summary>
        public static string ResolveEntity(string name)
        {
            string n;
            // The lookup key is the trimmed, upper-cased name, and null counts as an empty name.
            // An unknown name gives "" rather than null, so callers test Length.
            return IfcStep.Names.TryGetValue((name ?? "").Trim().ToUpperInvariant(), out n) ? n : "";
        }

        // кириллица, похожая на латиницу (после перевода в нижний регистр)
        const string Cyr = "аеорсухкмтвн", Lat = "aeopcyxkmtbh";

        /// <summary>Ключ имени: без регистра, пробелов и различий похожих букв кириллицы и латиницы.</summary>
        public static string NormName(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in (name ?? "").ToLowerInvariant())
            {
                if (char.IsWhiteSpace(ch)) continue;
                // Cyr and Lat are paired by position, so both strings must keep the same length
                // and order. Lower-casing runs first, so upper-case look-alikes are mapped too.
                int k = Cyr.IndexOf(ch);
                sb.Append(k >= 0 ? Lat[k] : ch);
            }
            return sb.ToString();
        }

        public static string Q(string name) { return "«" + name + "»"; }

        /// <summary>До n самых близких имён из набора (по числу правок), далёкие не берутся.</summary>
        public static List<string> Similar(string name, IEnumerable<string> pool, int n)
        {
            string a = NormName(name);
            // Up to max(2, len/3) edits are allowed: a 9-char key allows 3 edits, a 4-char key
            // allows 2. Equal distances are ordered by ordinal name so the suggestions are stable.
            return pool.Distinct().Select(p => Tuple.Create(p, Distance(a, NormName(p))))
                .Where(t => t.Item2 <= Math.Max(2, a.Length / 3))
                .OrderBy(t => t.Item2).ThenBy(t => t.Item1, StringComparer.Ordinal)
                .Take(n).Select(t => t.Item1).ToList();
        }

        static int Distance(string a, string b)
        {
            // This is Levenshtein distance kept in one row. prev holds the diagonal cell, and
            // insert, delete and substitute each cost 1.
            var d = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) d[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                int prev = d[0];
                d[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cur = d[j];
                    d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                    prev = cur;
                }
            }
            return d[b.Length];
        }
    }
}
