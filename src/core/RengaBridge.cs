/*
 * Connects the plugin to Renga. It exports the model to an IFC file in the temp folder, maps
 * compressed IFC global ids back to Renga object ids, selects objects, and writes result strings
 * into a string property inside one Renga operation. ObjectsByGlobalId stores the current
 * project's key and name through BindProject. Select, PreviewWrite and WriteProperty first pass
 * that stored key and name, together with the current ones, to Safety.CheckSameProject.
 * PreviewWrite finds the target property the same way WriteProperty does and only counts what
 * would change. Config keeps user settings as JSON and falls back to defaults whenever loading
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Renga;

namespace IxtaTix
{
    /// <summary>Один объект модели: внутренний id и тип объекта (для группировки).</summary>
    public class RengaObject
    {
        /// <summary>
        /// Renga's internal object id, the value passed to selection and used as the key of the
        /// values dictionaries in PreviewWrite and WriteProperty.
        /// </summary>
        public int Id;
        public Guid Type;
        public string Name = "";
    }

    /// <summary>Всё, что умеет делать Renga: выгрузка IFC, выделение, свойства.</summary>
    public class RengaBridge
    {
        /// <summary>
        /// Every Renga call in this class goes through this application object.
        /// </summary>
        public readonly IApplication App;
        /// <summary>Каталог установки; если задан, используется вместо пути процесса.</summary>
        public static string InstallOverride = null;
        /// <summary>
        /// Stays empty until BindProject runs, so a check made before any run compares an empty key
        /// with the current one.
        /// </summary>
        private string boundKey = "";   // какой проект Renga привязан к диалогу
        private string boundName = "";

        public RengaBridge(IApplication app) { App = app; }

        /// <summary>
        /// Both default map paths sit under InstallDir\IFCMap; if InstallDir is empty, Path.Combine
        /// returns the relative path IFCMap\export_type.json.
        /// </summary>
        public string DefaultTypeMap
        { get { return Path.Combine(InstallDir, "IFCMap", "export_type.json"); } }

        public string DefaultParamMap
        { get { return Path.Combine(InstallDir, "IFCMap", "export_attr_qto_pset.json"); } }

        public string InstallFolder { get { return InstallDir; } }

        private static string InstallDir
        {
            get
            {
                // Only null falls through: an override set to an empty string is returned as is
                // and is not replaced by the process path.
                if (InstallOverride != null) return InstallOverride;
                using Process self = Process.GetCurrentProcess();
                // MainModule can be null, and then the directory is empty rather than an
                // exception.
                string exe = self.MainModule?.FileName;
                return exe == null ? "" : Path.GetDirectoryName(exe);
            }
        }

        /// <summary>Имя проекта Renga без расширения. Пусто — проекта нет.</summary>
        public string ProjectName
        {
            get
            {
                try
                {
                    IProject p = App.Project;
                    if (p == null) return "";
                    string path = p.FilePath;
                    // An open project that has never been saved has no file path and gets the
                    // fixed name "Новый проект"; any exception while reading gives "", just as
                    // when no project is open.
                    return string.IsNullOrEmpty(path) ? "Новый проект" : Path.GetFileNameWithoutExtension(path);
                }
                catch (Exception) { return ""; }
            }
        }

        /// <summary>Имя проекта на момент запуска отчёта.</summary>
        public string BoundProjectName { get { return boundName; } }

        /// <summary>Ключ проекта: его файл + guid модели. Совпал — тот же проект.</summary>
        public string ProjectKey()
        {
            // Builds, for example, "file:C:\p\a.rnp|model:<32 hex digits>". The file and the model
            // are each read in their own try, so if one read fails the key still holds the other
            // part.
            try
            {
                IProject p = App.Project;
                if (p == null) return "";
                string model = "";
                try { model = p.Model.Id.ToString("N"); } catch (Exception) { }
                // An empty model guid is normalised to "", so it gives the same key as a model id
                // that could not be read.
                if (model == Guid.Empty.ToString("N")) model = "";
                string file = "";
                try { file = p.FilePath ?? ""; } catch (Exception) { }
                return "file:" + file + "|model:" + model;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Запоминает, к какому проекту относится отчёт.</summary>
        public void BindProject()
        {
            boundKey = ProjectKey();
            boundName = ProjectName;
        }

        /// <summary>Тот же проект, с которым начался разбор; иначе — чужие id.</summary>
        public void EnsureSameProject() { Safety.CheckSameProject(boundKey, boundName, ProjectKey(), ProjectName); }

        /// <summary>Каждый объект модели Renga — по глобальному id IFC (сжатому).</summary>
        public Dictionary<string, RengaObject> ObjectsByGlobalId()
        {
            // The reference project is reset on every call, so later EnsureSameProject checks
            // compare against the project of the most recent run.
            BindProject(); // любой прогон фиксирует опорный проект
            Dictionary<string, RengaObject> map = new Dictionary<string, RengaObject>();
            IModelObjectCollection all = App.Project.Model.GetObjects();
            for (int i = 0; i < all.Count; i++)
            {
                IModelObject o = all.GetByIndex(i);
                if (o == null) continue;
                // The key is the compressed form of UniqueId; if two objects compress to the same
                // key, the later one replaces the earlier one.
                map[IfcStep.Compress(o.UniqueId)] = new RengaObject { Id = o.Id, Type = o.ObjectType, Name = o.Name ?? "" };
            }
            return map;
        }

        /// <summary>Выделенные в Renga объекты.</summary>
        public int[] SelectedIds()
        {
            // A result that is not an int array, or an exception, both give an empty array, so
            // callers never get null.
            try { return App.Selection.GetSelectedObjects() as int[] ?? new int[0]; }
            catch (Exception) { return new int[0]; }
        }

        /// <summary>Выгружает модель Renga в IFC и возвращает путь к файлу.
        /// selectedOnly — только выделенное в Renga, иначе вся модель.</summary>
        public string ExportIfc(string typeMap, string paramMap, bool selectedOnly)
        {
            IProject p = App.Project ?? throw new IdsError("Нет открытого проекта Renga");

            IIfcExportSettings settings = App.CreateIfcExportSettings();
            // An empty map path leaves that setting at whatever CreateIfcExportSettings returned.
            if (!string.IsNullOrEmpty(typeMap)) settings.TypeMappingFilePath = typeMap;
            if (!string.IsNullOrEmpty(paramMap)) settings.ParameterMappingFilePath = paramMap;

            string dir = Path.Combine(Path.GetTempPath(), "IxtaTix");
            Directory.CreateDirectory(dir);
            // Files go to a fixed IxtaTix folder under the user's temp directory, with the file
            // name supplied by Safety.TempIfcName.
            string file = Path.Combine(dir, Safety.TempIfcName());

            int code;
            if (selectedOnly)
            {
                int[] ids = SelectedIds();
                // An empty selection throws before Renga is asked to write anything.
                if (ids.Length == 0) throw new IdsError("В Renga ничего не выделено.");
                code = p.ExportObjectsToIFC(file, ids, true, settings);
            }
            else
            {
                code = p.ExportToIfc2(file, true, settings);
            }

            // Treated as a failure if Renga returns a nonzero code or the file is missing. The
            // message includes Renga's last error when there is one, otherwise a hint about the
            // mapping files.
            if (code != 0 || !File.Exists(file))
            {
                // частично записанный файл не должен потом читаться как выгрузка
                try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
                throw new IdsError("Renga не выгрузила IFC (код " + code + "). " +
                    (App.HasLastError ? App.LastError : "Проверьте файлы сопоставления."));
            }
            return file;
        }

        /// <summary>Выделяет в Renga объекты с этими id.</summary>
        public void Select(IEnumerable<int> ids)
        {
            EnsureSameProject();
            // Duplicate ids are removed before they are handed to Renga.
            App.Selection.SetSelectedObjects(ids.Distinct().ToArray());
        }

        // -- запись свойств -------------------------------------------

        /// <summary>Все свойства модели: ключ — id свойства, значение — имя.</summary>
        public Dictionary<string, string> PropertyNames()
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            IPropertyManager pm = App.Project?.PropertyManager;
            if (pm == null) return names;
            for (int i = 0; i < pm.PropertyCount; i++)
            {
                Guid id = pm.GetPropertyId(i);
                // Keys use the "B" guid format, with braces and hyphens.
                names[id.ToString("B")] = pm.GetPropertyName(id);
            }
            return names;
        }

        /// <summary>Строковые свойства — кандидаты для записи результатов.</summary>
        public List<Tuple<Guid, string>> StringProperties()
        {
            List<Tuple<Guid, string>> list = new List<Tuple<Guid, string>>();
            IPropertyManager pm = App.Project?.PropertyManager;
            if (pm == null) return list;
            for (int i = 0; i < pm.PropertyCount; i++)
            {
                Guid id = pm.GetPropertyId(i);
                if (pm.GetPropertyType(id) != PropertyType.PropertyType_String) continue;
                list.Add(Tuple.Create(id, pm.GetPropertyName(id)));
            }
            // Sorted by name, ignoring case, by the current culture's rules.
            return list.OrderBy(t => t.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Что изменится при записи: объекты со старым значением.</summary>
        public WritePreview PreviewWrite(Guid? existing, string newName,
            Dictionary<int, string> values, bool clearOthers)
        {
            EnsureSameProject();
            WritePreview pv = new WritePreview();
            IProject project = App.Project ?? throw new IdsError("Нет открытого проекта Renga");
            IPropertyManager pm = project.PropertyManager;
            Guid prop = Guid.Empty;
            // The property lookup matches WriteProperty: either the given guid, or the first
            // string property whose name matches exactly.
            if (existing.HasValue) prop = existing.Value;
            else
                for (int i = 0; i < pm.PropertyCount; i++)
                {
                    Guid id = pm.GetPropertyId(i);
                    if (pm.GetPropertyName(id) == newName && pm.GetPropertyType(id) == PropertyType.PropertyType_String) { prop = id; break; }
                }
            // PropertyExists stays false and both counts stay zero.
            if (prop == Guid.Empty) return pv;            // свойство новое — старых значений негде затирать
            pv.PropertyExists = true;

            IModelObjectCollection objs = project.Model.GetObjects();
            // Objects without the property, without a value, or with an empty value are skipped.
            // Example: if values is {5:"A"}, object 5 holding "B" adds one Overwrite, and object 7
            // holding "X" adds one OthersToClear, but only when clearOthers is set.
            foreach (int oid in objs.GetIds())
            {
                try
                {
                    IPropertyContainer props = objs.GetById(oid)?.GetProperties();
                    if (props == null || !props.Contains(prop)) continue;
                    IProperty cur = props.Get(prop);
                    if (!cur.HasValue()) continue;
                    string old = cur.GetStringValue();
                    if (string.IsNullOrEmpty(old)) continue;
                    string want;
                    // A requested empty value also counts as an overwrite when the old text is not
                    // empty, because "" differs from it.
                    if (values.TryGetValue(oid, out want)) { if (want != old) pv.Overwrites++; }
                    else if (clearOthers) pv.OthersToClear++;
                }
                catch (Exception) { }
            }
            return pv;
        }

        /// <summary>Класс итогов записи.</summary>
        public class WriteStats
        {
            /// <summary>
            /// Written counts non-empty values other than okText; Ok counts values equal to a
            /// non-empty okText; Cleared counts resets done by clearOthers; Assigned counts types
            /// that newly got the property; Failed counts objects that could not be written.
            /// </summary>
            public int Written, Ok, Cleared, Failed, Assigned;
            public bool Created;
            public Guid Property;
            public string FirstError = "";
        }

        /// <summary>Класс предпросмотра записи.</summary>
        public class WritePreview
        {
            public bool PropertyExists;
            public int OthersToClear;
            public int Overwrites;
        }

        /// <summary>Записывает результат в свойство на объекты.</summary>
        public WriteStats WriteProperty(Guid? existing, string newName, Dictionary<int, string> values, string okText, bool clearOthers)
        {
            EnsureSameProject();
            WriteStats st = new WriteStats();
            IProject project = App.Project ?? throw new IdsError("Нет открытого проекта Renga");
            // Refuses to start while another Renga operation is open.
            if (project.HasActiveOperation())
                throw new IdsError("В Renga уже выполняется другая операция — завершите её и повторите.");
            IPropertyManager pm = project.PropertyManager;
            // объекты модели, а не выделение: id из прогона относятся к модели
            IModelObjectCollection objs = project.Model.GetObjects();

            // All property creation, assignment and value changes happen inside this one
            // operation. It is applied only at the end and rolled back if an exception escapes.
            IOperation op = project.CreateOperation();
            op.Start();
            try
            {
                Guid prop;
                // A guid passed in existing is used without checking its type.
                if (existing.HasValue) prop = existing.Value;
                else
                {
                    // ищем свойство с тем же именем; иначе создаём
                    prop = Guid.Empty;
                    for (int i = 0; i < pm.PropertyCount; i++)
                    {
                        Guid id = pm.GetPropertyId(i);
                        if (pm.GetPropertyName(id) == newName && pm.GetPropertyType(id) == PropertyType.PropertyType_String) { prop = id; break; }
                    }
                    if (prop == Guid.Empty)
                    {
                        // When no string property has this name, a new one is registered under a
                        // fresh guid.
                        prop = Guid.NewGuid();
                        pm.RegisterProperty(prop, new PropertyDescription { Name = newName, Type = PropertyType.PropertyType_String });
                        st.Created = true;
                    }
                }
                st.Property = prop;

                // назначаем свойство типам записываемых объектов заранее, до записи значений
                HashSet<Guid> types = new HashSet<Guid>();
                foreach (int oid in values.Keys)
                {
                    IModelObject o = objs.GetById(oid);
                    if (o != null) types.Add(o.ObjectType);
                }
                foreach (Guid t in types)
                {
                    try
                    {
                        if (!pm.IsPropertyAssignedToType(prop, t)) { pm.AssignPropertyToType(prop, t); st.Assigned++; }
                    }
                    catch (Exception ex) { if (st.FirstError == "") st.FirstError = ex.Message; }
                }

                foreach (KeyValuePair<int, string> kv in values)
                {
                    IModelObject o = objs.GetById(kv.Key);
                    try
                    {
                        IPropertyContainer props = o?.GetProperties();
                        // Objects that are missing, or that lack the property, are counted as
                        // failed with a fixed message, and the loop goes on.
                        if (props == null || !props.Contains(prop)) { st.Failed++; if (st.FirstError == "") st.FirstError = "свойство недоступно объекту"; continue; }
                        IProperty cur = props.Get(prop);
                        // An empty value resets the property instead of storing an empty string.
                        if (string.IsNullOrEmpty(kv.Value))
                        {
                            if (cur.HasValue()) cur.ResetValue();
                        }
                        else cur.SetStringValue(kv.Value);
                        // With okText "ОК", the value "ОК" counts as Ok, any other non-empty text
                        // counts as Written, and "" counts as neither. An empty okText never
                        // counts as Ok.
                        if (kv.Value == okText && okText.Length > 0) st.Ok++; else if (kv.Value.Length > 0) st.Written++;
                    }
                    catch (Exception ex) { st.Failed++; if (st.FirstError == "") st.FirstError = ex.Message; }
                }

                // прошлый прогон мог оставить значения на объектах, которых в этом нет
                if (clearOthers)
                {
                    // Resets non-empty values on every model object that is absent from values.
                    // Errors on single objects are ignored here without counting them.
                    foreach (int oid in objs.GetIds())
                    {
                        if (values.ContainsKey(oid)) continue;       // этот объект только что записан
                        try
                        {
                            IPropertyContainer props = objs.GetById(oid)?.GetProperties();
                            if (props == null || !props.Contains(prop)) continue;
                            IProperty cur = props.Get(prop);
                            if (cur.HasValue() && !string.IsNullOrEmpty(cur.GetStringValue()))
                            { cur.ResetValue(); st.Cleared++; }
                        }
                        catch (Exception) { }
                    }
                }

                op.Apply();
            }
            catch
            {
                // A failed rollback is swallowed so that the original exception is the one
                // rethrown.
                try { op.Rollback(); } catch (Exception) { }
                throw;
            }
            return st;
        }
    }

    /// <summary>Хранилище настроек в LocalAppData, не внутри плагина: переустановка его не перезаписывает.</summary>
    public class Config
    {
        /// <summary>Каталог настроек; если задан, заменяет каталог по умолчанию.</summary>
        public static string DirOverride = null;

        /// <summary>
        /// Without an override, settings live in a fixed subfolder of LocalApplicationData.
        /// </summary>
        public static string Dir
        {
            get { return DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELRANO", "ids-renga"); }
        }
        private static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

        /// <summary>
        /// These initialisers act as defaults for keys missing from the JSON file, because
        /// System.Text.Json creates the object first and then sets only the properties it finds.
        /// </summary>
        public List<string> IdsPaths { get; set; } = new List<string>();
        public List<string> IdsChecked { get; set; } = new List<string>();
        public string TypeMap { get; set; } = "";
        public string ParamMap { get; set; } = "";
        public List<string> ParamMaps { get; set; } = new List<string>();
        public string Scope { get; set; } = "all";
        public string LastDir { get; set; } = "";
        public string PropMode { get; set; } = "new";
        public string PropNew { get; set; } = "IDS_Ошибки";
        public string PropExisting { get; set; } = "";
        public bool ClearOld { get; set; } = true;
        public string OkText { get; set; } = "ОК";
        public bool Overrides { get; set; } = true;
        public bool WriteOk { get; set; }
        public bool WithIdsName { get; set; }
        public bool AutoShow { get; set; } = false;
        /// <summary>
        /// A width or height of 0 is what an unsaved size looks like.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public string GroupMode { get; set; } = "type";
        public string ResFilter { get; set; } = "fail";
        public List<string> CoverIds { get; set; } = new List<string>();

        public static Config Load()
        {
            // A missing, unreadable or malformed file, or the JSON literal null, gives a fresh
            // Config with defaults.
            try { if (File.Exists(FilePath)) return System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath, System.Text.Encoding.UTF8)) ?? new Config(); }
            catch (Exception) { }
            return new Config();
        }

        public void Save()
        {
            try
            {
                // Writes indented UTF-8 without a BOM. Any failure is swallowed, so the settings
                // are then simply not persisted.
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
