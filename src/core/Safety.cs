using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxtaTix
{
    // Общие защитные проверки и вспомогательные функции для внешних данных и данных Renga.
    public static class Safety
    {
        // Однократная регистрация провайдера кодовых страниц.
        private static bool encodingsDone;
        public static void EnsureEncodings()
        {
            if (encodingsDone) return;
            // On .NET Core and later, legacy code-page encodings are only available after this
            // registration. Any failure is swallowed, and the flag below is set regardless, so
            // registration is attempted at most once.
            try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
            catch (Exception) { }
            encodingsDone = true;
        }

        // Имя временного файла экспорта: идентификатор процесса и GUID, без символов пути
        public static string TempIfcName()
        {
            return "renga_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N") + ".ifc";
        }

        // Загрузка IDS из файла; ошибка возвращается текстом вместо исключения
        public static IdsFile LoadIds(string path, out string error)
        {
            error = null;
            // Code-page encodings are registered before Ids.Load runs.
            EnsureEncodings();
            try
            {
                return Ids.Load(path);
            }
            catch (IdsError ex) { error = ex.Message; }
            catch (Exception ex) { error = "не удалось прочитать файл (" + ex.GetType().Name + "): " + ex.Message; }
            // A null result always comes with a non-null error.
            return null;
        }

        // Запись и выделение запрещены, если открыт не тот проект Renga, для которого выполнялась проверка
        public static void CheckSameProject(string boundKey, string boundName, string curKey, string curName)
        {
            // An unbound check accepts any project, including when the current key is null.
            if (string.IsNullOrEmpty(boundKey)) return; // проверка ещё не привязана к проекту
            // A null current key is compared as an empty string, and keys match
            // case-insensitively. A non-empty bound key never matches a missing current key, so
            // this throws.
            if (string.Equals(boundKey, curKey ?? "", StringComparison.OrdinalIgnoreCase)) return;
            throw new IdsError("Открыт другой проект Renga: проверка выполнялась для «" + boundName + "», сейчас открыт «" + (string.IsNullOrEmpty(curName) ? "—" : curName) +
                "». Идентификаторы объектов не совпадают, поэтому запись и выделение отменены. Вернитесь в прежний проект или выполните проверку заново.");
        }

        // Прямое значение из индекса без перехода к родителям
        public static T Direct<T>(Dictionary<string, T> byGid, string gid) where T : class
        {
            T v;
            return gid != null && byGid != null && byGid.TryGetValue(gid, out v) ? v : null;
        }

        // Поиск значения по цепочке родителей, не более 10 шагов (защита от циклических связей)
        public static T Resolve<T>(Dictionary<string, T> byGid, Dictionary<string, string> parentOf, string gid) where T : class
        {
            // The 10-step limit means a cyclic parent link, or a chain deeper than 10, returns
            // null instead of looping forever.
            for (int i = 0; gid != null && i < 10; i++)
            {
                T v = Direct(byGid, gid);
                if (v != null) return v;
                string up;
                if (parentOf == null || !parentOf.TryGetValue(gid, out up)) return null;
                gid = up;
            }
            return null;
        }

        // Как ToDictionary, но без исключения на дубликате ключа: сохраняется первое вхождение,
        // дубликаты и пустые (null) ключи пропускаются.
        public static Dictionary<string, TV> ToDictSkipDup<T, TV>(IEnumerable<T> src, Func<T, string> key, Func<T, TV> val)
        {
            var d = new Dictionary<string, TV>();
            // val is evaluated only for the first occurrence of each key.
            foreach (var x in src) { var k = key(x); if (k != null && !d.ContainsKey(k)) d[k] = val(x); }
            return d;
        }

        // Значение ячейки без табуляций и переводов строк, чтобы оно не расползалось на соседние ячейки и строки
        private static string Cell(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        // Таблица в виде текста с табуляциями — для вставки в Excel
        public static string TabText(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
        {
            var sb = new StringBuilder();
            // Cell keeps each row on one line and its column count intact.
            sb.Append(string.Join("\t", headers.Select(Cell))).Append("\r\n");
            foreach (var r in rows) sb.Append(string.Join("\t", r.Select(Cell))).Append("\r\n");
            return sb.ToString();
        }
    }
}
