/*
 * Holds plugin settings and table data for the UI layer. AgrConfig keeps a loosely typed key-value
 * dictionary that Load reads from agr.json in Config.Dir through MiniJson and Save writes back.
 * Both swallow errors, so a missing or broken file yields empty settings and a failed save stays
 * silent. The typed getters return a default when a key is absent or holds another shape. AgrTable
 * builds a DataTable from column triples and keeps a caption for each column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxtaTix
{
    /// Настройки AGR: словарь ключ → значение, хранится в agr.json.
    public class AgrConfig
    {
        /// <summary>
        /// The getters below expect nested objects as Dictionary&lt;string, object&gt; and arrays
        /// as List&lt;object&gt;.
        /// </summary>
        public Dictionary<string, object> D = new Dictionary<string, object>();

        static string FilePath { get { return Path.Combine(Config.Dir, "agr.json"); } }

        public static AgrConfig Load()
        {
            var c = new AgrConfig();
            try
            {
                if (File.Exists(FilePath))
                {
                    var o = MiniJson.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>;
                    // A file whose root is not an object leaves the settings empty.
                    if (o != null) c.D = o;
                }
            }
            catch (Exception) { }
            return c;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Config.Dir);
                File.WriteAllText(FilePath, MiniJson.Write(D, 0), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        public string S(string key, string def = "")
        {
            object v;
            // Non-null values are converted with the invariant culture, so a stored 1.5 reads as
            // "1.5".
            return D.TryGetValue(key, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        }

        /// <summary>
        /// Only a stored bool counts; a string "true" returns def.
        /// </summary>
        public bool B(string key, bool def) { object v; return D.TryGetValue(key, out v) && v is bool ? (bool)v : def; }
        public void Set(string key, object v) { D[key] = v; }

        public Dictionary<string, string> Map(string key)
        {
            object v;
            if (D.TryGetValue(key, out v))
            {
                // A nested object is flattened to strings; a missing or non-object value gives an
                // empty map.
                var o = v as Dictionary<string, object>;
                if (o != null)
                    return o.ToDictionary(k => k.Key, k => Convert.ToString(k.Value, CultureInfo.InvariantCulture));
            }
            return new Dictionary<string, string>();
        }

        public List<string> List(string key)
        {
            object v;
            if (D.TryGetValue(key, out v))
            {
                var o = v as List<object>;
                if (o != null) return o.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
            }
            return new List<string>();
        }
    }

    /// таблица с подписями колонок; колонки задаются тройками (имя, подпись, тип)
    public class AgrTable
    {
        public DataTable Dt = new DataTable("t");
        public Dictionary<string, string> Caps = new Dictionary<string, string>();
        public Dictionary<string, object> Widths = new Dictionary<string, object>();
        public HashSet<string> Editable = new HashSet<string>();
        public AgrTable(params object[] cols)
        {
            // Arguments come in triples of name, caption and Type; for example ("area", "Площадь",
            // typeof(double)) adds a double column captioned Площадь. A count not divisible by
            // three throws on the missing element.
            for (int k = 0; k < cols.Length; k += 3)
            {
                Dt.Columns.Add(new DataColumn((string)cols[k], (Type)cols[k + 2]));
                Caps[(string)cols[k]] = (string)cols[k + 1];
            }
        }
        public DataRow Add(params object[] values)
        {
            DataRow r = Dt.NewRow();
            for (int k = 0; k < values.Length; k++)
                r[k] = values[k] ?? DBNull.Value;
            Dt.Rows.Add(r);
            return r;
        }
    }
}
