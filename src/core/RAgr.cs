/*
 * Turns the columns of an external table into Renga data sources and moves values between table
 * cells and model objects. Resolve and Own pick a source for a column as an RSrc whose Kind is
 * prop, param, qty, agr, compound, special or missing. They use the column mapping, the project's
 * registered properties and fixed Renga parameter and quantity tables, and Classify finishes the
 * mapped case. Read turns the chosen value into invariant text. Write parses text back, first
 * calling Ensure, which registers a not yet registered agr property from the embedded template
 * (Defs) and assigns it to the object's type. Other helpers enumerate objects, read their category
 * and level, load type-to-IFC-class maps and append new entries to a JSON mapping file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renga;

namespace IxtaTix
{
    /// Параметры и значения атрибутов: каждая колонка внешней таблицы — источник
    /// (нативный параметр / мера / существующий или новый AGR-property),
    /// авторазрешение по маппингу, чтение значений, запись с валидацией и регистрацией
    /// новых свойств. Шаблон новых свойств — ресурс agr_template.txt.
    public static class RAgr
    {
        /// <summary>
        /// The invariant culture keeps numbers read and written with a dot as the decimal
        /// separator, whatever the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Matches a mapping target that is exactly one braced Guid of 36 hex-and-dash characters;
        /// group 1 holds the Guid without braces.
        /// </summary>
        static readonly Regex OneGuid = new Regex(@"^\{([0-9A-Fa-f\-]{36})\}$");

        /// <summary>
        /// The property definitions from the embedded template are parsed on first access and
        /// cached in defs, so later calls return the same list object.
        /// </summary>
        public static List<AgrDef> Defs
        {
            get
            {
                if (defs != null) return defs;
                var res = new List<AgrDef>();
                using (Stream st = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("IxtaTix.agr_template.txt"))
                using (var rd = new StreamReader(st, Encoding.UTF8))
                {
                    string pset = "", cls = "";
                    string line;
                    while ((line = rd.ReadLine()) != null)
                    {
                        // Lines starting with # are comments.
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("PropertySet:"))
                        {
                            // строка-заголовок: задаёт PSET и класс для следующих property-строк
                            string[] h = line.Split('\t');
                            // Header fields are tab-separated: field 1 is the property set and
                            // field 3 the class. A header with fewer fields leaves that value
                            // empty.
                            pset = h.Length > 1 ? h[1].Trim() : "";
                            cls = h.Length > 3 ? h[3].Trim() : "";
                            continue;
                        }
                        // Empty entries are dropped, so "\tWidth\tReal" gives f = [Width, Real].
                        string[] f = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // A property line must start with a tab and carry at least a name and a
                        // type. Lines before any header with a class, or under a header whose
                        // class is empty, are skipped.
                        if (!line.StartsWith("\t") || f.Length < 2 || cls.Length == 0) continue;
                        res.Add(new AgrDef { Cls = cls, Pset = pset, Name = f[0].Trim(),
                            Type = f[1].Trim() });
                    }
                }
                return defs = res;
            }
        }
        static List<AgrDef> defs;

        /// <summary>
        /// Looks up a definition by name, ignoring case; the first match wins and null means no
        /// definition has that name.
        /// </summary>
        public static AgrDef Def(string name)
        {
            return Defs.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// детерминированный Guid AGR-свойства по имени (v3)
        public static Guid AgrGuid(string name)
        {
            // The same name always yields the same Guid, so a property registered once is found
            // again just by recomputing its Guid from the name.
            using (MD5 md5 = MD5.Create())
            {
                // The name is hashed together with a fixed prefix. The hash bytes are then marked
                // as a version-3, name-based Guid.
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes("PELRANO/Renga/" + name));
                // Guid(byte[]) reads bytes 6–7 as the little-endian third field, so h[7] is its
                // high byte and this nibble shows as the version digit 3 in the text form.
                h[7] = (byte)((h[7] & 0x0F) | 0x30);
                // Byte 8 opens the last group; its top two bits are set to binary 10, the standard
                // variant.
                h[8] = (byte)((h[8] & 0x3F) | 0x80);
                return new Guid(h);
            }
        }

        /// <summary>
        /// Maps a template type name to a Renga property type. Any other text, including "Text" and
        /// null, gives String.
        /// </summary>
        public static PropertyType PType(string t)
        {
            if (t == "Real") return PropertyType.PropertyType_Double;
            if (t == "Boolean") return PropertyType.PropertyType_Boolean;
            if (t == "Integer") return PropertyType.PropertyType_Integer;
            return PropertyType.PropertyType_String;
        }

        // ---------------- РАЗРЕШЕНИЕ ИСТОЧНИКА ----------------

        /// встроенный параметр Renga без маппинга:
        /// имена объекта / помещения — параметры, площадь — количество величины
        public static Tuple<Guid, string> Native(string cls, string prop)
        {
            // Class and property are compared upper-cased, so "IfcSpace" and "Rus_Name" match, and
            // null counts as empty.
            string c = (cls ?? "").ToUpperInvariant(), p = (prop ?? "").ToUpperInvariant();
            if (c == "IFCSPACE")
            {
                if (p == "RUS_NAME") return Tuple.Create(RengaParams.RoomName, "param");
                if (p == "RUS_NUMBER") return Tuple.Create(RengaParams.RoomNumber, "param");
                // Room area comes from the gross floor area quantity, not from a parameter.
                if (p == "RUS_AREA") return Tuple.Create(RengaQty.GrossFloorArea, "qty");
                return null;
            }
            if (c == "IFCBUILDING" || c == "IFCSITE")
                // для здания / участка нет встроенного параметра
                return null;
            // Any other class falls through to the general object name and nominal dimensions;
            // unknown property names give null.
            switch (p)
            {
                case "RUS_NAME": return Tuple.Create(RengaParams.ObjectName, "param");
                case "RUS_THICKNESS": return Tuple.Create(RengaQty.NominalThickness, "qty");
                case "RUS_LENGTH": return Tuple.Create(RengaQty.NominalLength, "qty");
                case "RUS_HEIGHT": return Tuple.Create(RengaQty.NominalHeight, "qty");
                case "RUS_WIDTH": return Tuple.Create(RengaQty.NominalWidth, "qty");
            }
            return null;
        }

        /// <summary>
        /// Precedence runs from an explicit mapping entry, to a property registered under the
        /// deterministic AGR Guid, to any project property with exactly this name, and finally to
        /// an agr source that is registered on first write. Without a property manager the registry
        /// steps are skipped.
        /// </summary>
        public static RSrc Resolve(IProject project, RMap map, string cls, string prop)
        {
            IPropertyManager pm = project != null ? project.PropertyManager : null;
            var s = new RSrc { Cls = cls, IfcProp = prop };
            var m = map != null ? map.Get(cls, prop) : null;
            if (m != null)
            {
                s.Mapped = true;
                string to = (m.Item2 ?? "").Trim();
                Match om = OneGuid.Match(to);
                if (!om.Success)
                {
                    // A target that is not one braced Guid is kept as text: it is compound if it
                    // starts with "{", otherwise special. Name holds the raw target.
                    s.Kind = to.StartsWith("{") ? "compound" : "special";
                    s.Name = to;
                    return s;
                }
                s.Id = new Guid(om.Groups[1].Value);
                // A single mapped Guid still has to be identified as a property, parameter or
                // quantity.
                return Classify(pm, s);
            }
            Guid agr = AgrGuid(prop);                      // детерминированный Guid AGR
            if (pm != null && pm.IsPropertyRegistered(agr))
            {
                s.Id = agr;
                s.Kind = "prop";
                s.Name = pm.GetPropertyName(agr);
                return s;
            }
            Guid byName = FindProperty(pm, prop);          // зарегистрированное под своим Guid
            if (byName != Guid.Empty)
            {
                s.Id = byName;
                s.Kind = "prop";
                s.Name = prop;
                return s;
            }
            // Not registered anywhere yet: Kind agr tells Ensure to register the property under
            // this Guid when a value is written.
            s.Id = agr;
            s.Kind = "agr";
            s.Name = prop;
            return s;
        }

        /// колонка — свойство текущего объекта: `IfcProp` = его имя; существующее
        /// свойство ищется по имени, иначе — custom prop с детерминированным Guid.
        public static RSrc Own(IProject project, string name)
        {
            // Unlike Resolve, this consults no mapping and a name match wins over the AGR Guid;
            // Cls is not assigned here.
            IPropertyManager pm = project != null ? project.PropertyManager : null;
            var s = new RSrc { IfcProp = name, Name = name };
            Guid byName = FindProperty(pm, name);
            if (byName != Guid.Empty)
            {
                s.Id = byName;
                s.Kind = "prop";
                return s;
            }
            s.Id = AgrGuid(name);                          // custom prop с детерминированным Guid
            // Kind is prop if the AGR Guid is already registered, otherwise agr so that Ensure
            // registers it on write.
            s.Kind = (pm != null && pm.IsPropertyRegistered(s.Id)) ? "prop" : "agr";
            return s;
        }

        // классификация разрешённого источника:
        //   свойство          — зарегистрированное свойство проекта
        //   нативный параметр — параметр объекта Renga
        //   нативная мера     — количество величины
        //   иначе             — отсутствует
        static RSrc Classify(IPropertyManager pm, RSrc s)
        {
            // Registered properties take precedence over the built-in tables, so a Guid present in
            // both is treated as a property.
            if (pm != null && pm.IsPropertyRegistered(s.Id))
            {
                s.Kind = "prop";
                s.Name = pm.GetPropertyName(s.Id);
                return s;
            }
            string n;
            if (RengaParams.Names.TryGetValue(s.Id, out n))
            {
                s.Kind = "param";
                s.Name = n;
                return s;
            }
            string qn;
            if (RengaQty.Names.TryGetValue(s.Id, out qn))
            {
                s.Kind = "qty";
                s.Name = qn;
                return s;
            }
            // A Guid known nowhere gives Kind missing, and Name is left as it was.
            s.Kind = "missing";
            return s;
        }

        public static Guid FindProperty(IPropertyManager pm, string name)
        {
            // A null manager or an empty name gives Guid.Empty without scanning.
            if (pm == null || string.IsNullOrEmpty(name)) return Guid.Empty;
            // Linear scan of every registered property, comparing names case-sensitively; the
            // first match is returned, and Guid.Empty if none matches.
            for (int i = 0; i < pm.PropertyCount; i++)
            {
                Guid g = pm.GetPropertyId(i);
                if (string.Equals(pm.GetPropertyName(g), name, StringComparison.Ordinal))
                    return g;
            }
            return Guid.Empty;
        }

        // ---------------- ЧТЕНИЕ ----------------

        // число для таблицы — точка как разделитель (независимо от локали)
        static string D(double v) { return Math.Round(v, 6).ToString("0.######", Inv); }

        public static string Read(IModelObject o, RSrc s)
        {
            // A null object reads as empty text. The containers are passed as lambdas, so only the
            // one matching the source kind is fetched.
            if (o == null) return "";
            return ReadCont(s, () => o.GetProperties(), () => o.GetParameters(), () => o.GetQuantities());
        }

        static string ReadCont(RSrc s, Func<IPropertyContainer> props, Func<IParameterContainer> pars,
            Func<IQuantityContainer> qtys)
        {
            // Only prop, param and qty produce text. Other kinds, and any exception thrown by the
            // API, give empty text, so reading a cell does not throw.
            try
            {
            if (s.Kind == "prop")
            {
                IPropertyContainer pc = props();
                if (pc == null || !pc.Contains(s.Id)) return "";
                return PropText(pc.Get(s.Id));
            }
            if (s.Kind == "param")
            {
                IParameterContainer pc = pars();
                if (pc == null || !pc.Contains(s.Id)) return "";
                IParameter par = pc.Get(s.Id);
                switch (par.ValueType)
                {
                    // Booleans print as Да/Нет and doubles go through D; for example 2.50000001
                    // rounds to six places and prints as "2.5".
                    case ParameterValueType.ParameterValueType_String: return (par.GetStringValue() ?? "").Trim();
                    case ParameterValueType.ParameterValueType_Double: return D(par.GetDoubleValue());
                    case ParameterValueType.ParameterValueType_Int: return par.GetIntValue().ToString(Inv);
                    case ParameterValueType.ParameterValueType_Bool: return par.GetBoolValue() ? "Да" : "Нет";
                    default: return "";
                }
            }
            if (s.Kind == "qty")
            {
                IQuantityContainer qc = qtys();
                if (qc == null || !qc.Contains(s.Id)) return "";
                IQuantity q = qc.Get(s.Id);
                // A quantity without a value reads as empty, not as 0.
                if (!q.HasValue()) return "";
                switch (q.Type)
                {
                    // Quantities are converted to m², m, m³ and kg. Any other quantity type uses
                    // the API's own text.
                    case QuantityType.QuantityType_Area: return D(q.AsArea(AreaUnit.AreaUnit_Meters2));
                    case QuantityType.QuantityType_Length: return D(q.AsLength(LengthUnit.LengthUnit_Meters));
                    case QuantityType.QuantityType_Elevation: return D(q.AsElevation(LengthUnit.LengthUnit_Meters));
                    case QuantityType.QuantityType_Volume: return D(q.AsVolume(VolumeUnit.VolumeUnit_Meters3));
                    case QuantityType.QuantityType_Mass: return D(q.AsMass(MassUnit.MassUnit_Kilograms));
                    case QuantityType.QuantityType_Count: return q.AsCount().ToString(Inv);
                    default: return q.Text ?? "";
                }
            }
            }
            catch (Exception) { }
            return "";
        }

        public static string PropText(IProperty p)
        {
            // Null or valueless properties read as empty.
            if (p == null || !p.HasValue()) return "";
            switch (p.Type)
            {
                case PropertyType.PropertyType_String: return (p.GetStringValue() ?? "").Trim();
                case PropertyType.PropertyType_Double: return D(p.GetDoubleValue());
                case PropertyType.PropertyType_Integer: return p.GetIntegerValue().ToString(Inv);
                case PropertyType.PropertyType_Boolean: return p.GetBooleanValue() ? "Да" : "Нет";
                // A logical value that is neither true nor false reads as empty.
                case PropertyType.PropertyType_Logical:
                    switch (p.GetLogicalValue())
                    {
                        case Logical.Logical_True: return "Да";
                        case Logical.Logical_False: return "Нет";
                        default: return "";
                    }
                case PropertyType.PropertyType_Area: return D(p.GetAreaValue(AreaUnit.AreaUnit_Meters2));
                case PropertyType.PropertyType_Length: return D(p.GetLengthValue(LengthUnit.LengthUnit_Meters));
                case PropertyType.PropertyType_Enumeration: return p.GetEnumerationValue() ?? "";
                default:
                    // Other types try string access and fall back to empty if that throws.
                    try { return p.GetStringValue() ?? ""; } catch (Exception) { return ""; }
            }
        }

        // ---------------- РЕГИСТРАЦИЯ НОВОГО ОБЩЕГО ----------------

        public static void Ensure(IProject project, RSrc s, Guid objectType)
        {
            // Requires a project with a property manager.
            IPropertyManager pm = project.PropertyManager;
            if (s.Kind == "agr")
            {
                // An agr source is registered with the template type for its name, or as String
                // when the name has no definition.
                if (!pm.IsPropertyRegistered(s.Id))
                {
                    AgrDef d = Def(s.Name);
                    pm.RegisterProperty(s.Id,
                        new PropertyDescription { Name = s.Name, Type = PType((d != null ? d.Type : null) ?? "Text") });
                }
                // Kind is switched to prop in place, so a second call on the same RSrc skips
                // registration.
                s.Kind = "prop";
            }
            // The property is attached to the object type only when a type is given and the
            // property is not attached yet; Guid.Empty skips this step.
            if (s.Kind == "prop" && objectType != Guid.Empty
                && !pm.IsPropertyAssignedToType(s.Id, objectType))
                pm.AssignPropertyToType(s.Id, objectType);
        }

        // ---------------- ЗАПИСЬ ----------------

        public static string Write(IProject project, IModelObject o, RSrc s, string value)
        {
            // Returns null on success or a message for the user; a null object gives a not-found
            // message.
            if (o == null) return "объект не найден";
            return WriteCont(project, s, value, o.ObjectType, () => o.GetProperties(), () => o.GetParameters());
        }

        public static string WriteCont(IProject project, RSrc s, string value, Guid type,
            Func<IPropertyContainer> props, Func<IParameterContainer> pars)
        {
            // A null value is treated as empty text.
            value = value ?? "";
            // Any exception from the API is returned as its message, not rethrown.
            try
            {
            if (!s.Writable) return s.Label + " — только для чтения";
            // Parameters are written directly, without Ensure. An empty value reaches the typed
            // parsers, so numeric and boolean parameters reject it while string parameters are set
            // to empty.
            if (s.Kind == "param")
            {
                IParameterContainer pc = pars();
                if (pc == null || !pc.Contains(s.Id)) return "у объекта нет параметра «" + s.Name + "»";
                IParameter par = pc.Get(s.Id);
                if (par.IsReadOnly) return "параметр «" + s.Name + "» только для чтения";
                switch (par.ValueType)
                {
                    case ParameterValueType.ParameterValueType_String:
                        par.SetStringValue(value); return null;
                    case ParameterValueType.ParameterValueType_Double:
                    {
                        double d;
                        if (!Num(value, out d)) return "параметр «" + s.Name + "» числовой, «" + value
                            + "» не число";
                        par.SetDoubleValue(d); return null;
                    }
                    case ParameterValueType.ParameterValueType_Int:
                    {
                        int d;
                        if (!int.TryParse(value, out d)) return "параметр «" + s.Name
                            + "» целочисленный, «" + value + "» не число";
                        par.SetIntValue(d); return null;
                    }
                    case ParameterValueType.ParameterValueType_Bool:
                    {
                        bool? b = Bool(value);
                        if (!b.HasValue) return "параметр «" + s.Name + "» логический, «" + value
                            + "» не да/нет";
                        par.SetBoolValue(b.Value); return null;
                    }
                    default: return "тип параметра «" + s.Name + "» не поддерживается";
                }
            }
            // Ensure runs before the container is fetched, so a freshly registered and assigned
            // property is already present. Kinds other than agr and prop are looked up unchanged.
            Ensure(project, s, type);
            IPropertyContainer pc2 = props();
            if (pc2 == null || !pc2.Contains(s.Id)) return "свойство «" + s.Name + "» недоступно объекту";
            IProperty p = pc2.Get(s.Id);
            // Empty text clears the property value instead of storing an empty string, whatever
            // the property type.
            if (value.Length == 0)
            {
                if (p.HasValue()) p.ResetValue();      // пустая ячейка = ПЕРЕЗАПИСЬ (сброс)
                return null;
            }
            switch (p.Type)
            {
                case PropertyType.PropertyType_String: p.SetStringValue(value); return null;
                // Num accepts a comma or a dot: "1 234,5" becomes "1 234.5", then "1234.5", which
                // parses as 1234.5.
                case PropertyType.PropertyType_Double:
                {
                    double d; if (!Num(value, out d)) return "свойство «" + s.Name + "» числовое, «"
                        + value + "» не число";
                    p.SetDoubleValue(d); return null;
                }
                case PropertyType.PropertyType_Area:
                {
                    double d; if (!Num(value, out d)) return "свойство «" + s.Name + "» — площадь, «"
                        + value + "» не число";
                    // Area and length are taken in m² and m, the same units they are read in.
                    p.SetAreaValue(d, AreaUnit.AreaUnit_Meters2); return null;
                }
                case PropertyType.PropertyType_Length:
                {
                    double d; if (!Num(value, out d)) return "свойство «" + s.Name + "» — длина, «"
                        + value + "» не число";
                    p.SetLengthValue(d, LengthUnit.LengthUnit_Meters); return null;
                }
                case PropertyType.PropertyType_Integer:
                {
                    // Integers skip Num's comma and space clean-up; int.TryParse rejects inner
                    // spaces, so "1 000" is refused.
                    int d; if (!int.TryParse(value, out d)) return "свойство «" + s.Name
                        + "» целочисленное, «" + value + "» не число";
                    p.SetIntegerValue(d); return null;
                }
                case PropertyType.PropertyType_Boolean:
                {
                    bool? b = Bool(value);
                    if (!b.HasValue) return "свойство «" + s.Name + "» логическое, «" + value + "» не да/нет";
                    p.SetBooleanValue(b.Value); return null;
                }
                case PropertyType.PropertyType_Logical:
                {
                    // Logical properties accept only yes or no, so the unknown state cannot be
                    // written from text.
                    bool? b = Bool(value);
                    if (!b.HasValue) return "свойство «" + s.Name + "» логическое, «" + value + "» не да/нет";
                    p.SetLogicalValue(b.Value ? Logical.Logical_True : Logical.Logical_False);
                    return null;
                }
                // Enumeration text is passed through unchanged.
                case PropertyType.PropertyType_Enumeration: p.SetEnumerationValue(value); return null;
                default: return "тип свойства «" + s.Name + "» не поддерживается";
            }
            }
            catch (Exception ex) { return ex.Message; }
        }

        static bool Num(string v, out double d)
        {
            // NumberStyles.Float allows a sign and an exponent but no group separators, which is
            // why spaces are removed first.
            return double.TryParse((v ?? "").Replace(",", ".").Replace(" ", ""),
                NumberStyles.Float, Inv, out d);
        }

        public static bool? Bool(string v)
        {
            // Trimmed and lower-cased: Russian and English yes/no words plus 1/0 are accepted, and
            // anything else, including empty text, gives null.
            string s = (v ?? "").Trim().ToLowerInvariant();
            if (s == "да" || s == "true" || s == "1" || s == "yes" || s == "истина") return true;
            if (s == "нет" || s == "false" || s == "0" || s == "no" || s == "ложь") return false;
            return null;
        }

        // ---------------- ОБЪЕКТЫ / КАТЕГОРИИ / УРОВНИ ----------------

        public static IEnumerable<IModelObject> Objects(IProject p)
        {
            // Lazy iterator: objects are fetched by index as enumeration proceeds, and null
            // entries are skipped.
            IModelObjectCollection objs = p.Model.GetObjects();
            for (int i = 0; i < objs.Count; i++)
            {
                IModelObject o = objs.GetByIndex(i);
                if (o != null) yield return o;
            }
        }

        public static string Category(IModelObject o)
        {
            // Prefers the object's non-empty type-name parameter. If it is empty, missing or
            // throws, the name from RengaTypes for the ObjectType Guid is used.
            try
            {
                IParameterContainer pc = o.GetParameters();
                if (pc != null && pc.Contains(RengaParams.ObjectType))
                {
                    string s = pc.Get(RengaParams.ObjectType).GetStringValue();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch (Exception) { }
            return RengaTypes.Name(o.ObjectType);
        }

        public static int LevelId(IModelObject o)
        {
            // Returns 0 when the level parameter is missing or reading fails, so callers cannot
            // tell that case from a level id of 0.
            try
            {
                IParameterContainer pc = o.GetParameters();
                if (pc != null && pc.Contains(RengaParams.LevelId))
                    return pc.Get(RengaParams.LevelId).GetIntValue();
            }
            catch (Exception) { }
            return 0;
        }

        // ---------------- КЛАССЫ IFC ПО ТИПУ ОБЪЕКТА (маппинг) ----------------

        /// класс IFC объекта — из файла маппинга типов: тип объекта Renga (objectType) →
        /// имя IFC-класса (часть ключа до первой точки)
        public static Dictionary<Guid, string> TypeClasses(string typeMapPath)
        {
            // Expects a JSON object whose array values list type Guids. A key such as
            // "IfcWall.Standard" yields the class "IfcWall".
            var res = new Dictionary<Guid, string>();
            try
            {
                // A missing path or file gives an empty map. Any later failure is swallowed and
                // whatever was collected so far is returned.
                if (string.IsNullOrEmpty(typeMapPath) || !File.Exists(typeMapPath)) return res;
                using (JsonDocument doc = JsonDocument.Parse(
                    File.ReadAllText(typeMapPath, Encoding.UTF8),
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                {
                    foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                    {
                        if (prop.Value.ValueKind != JsonValueKind.Array) continue;
                        string cls = prop.Name.Split('.')[0];
                        foreach (JsonElement e in prop.Value.EnumerateArray())
                        {
                            Guid g;
                            // Non-string or unparsable entries are skipped, and a Guid listed
                            // under several keys keeps the first class.
                            if (e.ValueKind == JsonValueKind.String
                                && Guid.TryParse(e.GetString(), out g) && !res.ContainsKey(g))
                                res[g] = cls;
                        }
                    }
                }
            }
            catch (Exception) { }
            return res;
        }

        // ---------------- SIDECAR-МАППИНГ ----------------

        public static bool InInstallDir(string path, string installDir)
        {
            // An empty installDir counts as no install location, so no path is inside it.
            // Otherwise the full paths are compared as a case-insensitive prefix.
            return installDir.Length > 0
                && Path.GetFullPath(path).StartsWith(Path.GetFullPath(installDir),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Добавить (Class, Pset, IfcProp, Guid) в sidecar export_attr_qto_pset_PELRANO.json.
        /// Пишется в пользовательскую копию, не в каталог установки
        /// (target != null → явный целевой файл). Создаётся, если её нет.
        /// Существующие записи сохраняются; дубликат пропускается.</summary>
        public static string AddToMapping(string path, string installDir, IEnumerable<Tuple<string, string, string, Guid>> items,
            out int added, out string backup, string target = null)
        {
            // added counts only new entries; backup stays empty unless a copy is made.
            added = 0;
            backup = "";
            JsonObject root;
            // An existing file is parsed leniently, allowing trailing commas and comments; its
            // root must be a JSON object or the cast throws. Without a file, a fresh root with
            // name, type and version fields is started.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                root = (JsonObject)JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8),
                    default(JsonNodeOptions), new JsonDocumentOptions { AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip });
            else
                root = new JsonObject
                {
                    ["name"] = "PELRANO", ["type"] = "export", ["version"] = "4"
                };
            foreach (Tuple<string, string, string, Guid> it in items)
            {
                // Class keys may carry a suffix after a dot. The first key whose prefix matches
                // the class, ignoring case, is reused, so IfcWall joins an existing "IfcWall.x"
                // entry; otherwise the bare class name becomes a new key.
                string cname = root.Select(kv => kv.Key)
                    .FirstOrDefault(k => string.Equals(k.Split('.')[0], it.Item1, StringComparison.OrdinalIgnoreCase))
                    ?? it.Item1;
                var cls = root[cname] as JsonObject;
                if (cls == null) root[cname] = cls = new JsonObject();
                var psets = cls["psets"] as JsonObject;
                if (psets == null) cls["psets"] = psets = new JsonObject();
                bool dup = false;
                // дубликат по свойству — регистронезависимо, во всех разделах
                // (attributes, psets, qsets)
                foreach (string sec in new[] { "attributes", "psets", "qsets" })
                {
                    var bag = cls[sec] as JsonObject;
                    if (bag == null) continue;
                    foreach (KeyValuePair<string, JsonNode> lay in bag)
                    {
                        // Under attributes a key can itself be the property name. In every
                        // section, the keys of nested objects are checked as well.
                        if (sec == "attributes" && string.Equals(lay.Key, it.Item3, StringComparison.OrdinalIgnoreCase))
                        { dup = true; break; }
                        var ps = lay.Value as JsonObject;
                        if (ps != null && ps.Any(p => string.Equals(p.Key, it.Item3, StringComparison.OrdinalIgnoreCase)))
                        { dup = true; break; }
                    }
                    if (dup) break;
                }
                if (dup) continue;
                var p = psets[it.Item2] as JsonObject;
                if (p == null) psets[it.Item2] = p = new JsonObject();
                // The Guid is stored in braced form, the form that Resolve's single-Guid pattern
                // accepts.
                p[it.Item3] = it.Item4.ToString("B");
                added++;
            }
            // без явной цели пишется в файл маппинга; явная цель — без резервной копии
            if (target == null) target = path;
            else installDir = "";
            // An empty target, or one inside the install directory, is redirected to the fixed
            // file name in Config.Dir. An explicit target has had installDir cleared, so it is
            // never redirected and never backed up.
            if (string.IsNullOrEmpty(target) || InInstallDir(target, installDir))
                target = Path.Combine(Config.Dir, "export_attr_qto_pset_PELRANO.json");
            // Creates the directory first, so the write succeeds for a new user copy.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target) && installDir.Length > 0)
            {
                // The backup name appends the local time as yyyyMMdd_HHmmss plus .bak; a backup
                // made within the same second is overwritten.
                backup = target + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss", Inv) + ".bak";
                File.Copy(target, backup, true);
            }
            File.WriteAllText(target, root.ToJsonString(new JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                new UTF8Encoding(false));
            // Returns the path actually written, which can differ from both path and target.
            return target;
        }
    }
}
