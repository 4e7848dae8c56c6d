// Stands in for Renga's API: the project, its model objects, operations and IFC export.
// Objects live in memory; the export writes the IFC text the project was given (no IFC is generated here).
namespace Renga;

/// <summary>
/// Holds the project and its model in memory. Model.Add numbers objects from 1 in the order they
/// are added and links each to the project, whose PropertyManager decides which properties an
/// object's Props container exposes. An operation only toggles a flag, and Start throws while
/// another one is active.
/// </summary>
public interface IIfcExportSettings { string TypeMappingFilePath { get; set; } string ParameterMappingFilePath { get; set; } }

public class IfcExportSettings : IIfcExportSettings
{
    public string TypeMappingFilePath { get; set; } = "";
    public string ParameterMappingFilePath { get; set; } = "";
}

public interface IOperation { void Start(); void Apply(); void Rollback(); }

public interface IProject
{
    string FilePath { get; }
    IModel Model { get; }
    IPropertyManager PropertyManager { get; }
    IOperation CreateOperation();
    bool HasActiveOperation();
    int ExportToIfc2(string file, bool overwrite, IIfcExportSettings settings);
    int ExportObjectsToIFC(string file, int[] ids, bool overwrite, IIfcExportSettings settings);
}

public class Project : IProject
{
    public string FilePath { get; set; } = "";
    public Model Objects = new();
    public PropertyManager Properties = new();
    /// <summary>The IFC text an export writes; null — the export fails.</summary>
    public string? IfcText;
    internal string Error = "";
    bool active;

    public Project() { Objects.Project = this; }
    public IModel Model => Objects;
    public IPropertyManager PropertyManager => Properties;
    public IOperation CreateOperation() => new Operation(this);
    public bool HasActiveOperation() => active;

    public int ExportToIfc2(string file, bool overwrite, IIfcExportSettings settings)
    {
        if (IfcText == null) { Error = "Нет данных IFC для выгрузки"; return 1; }
        if (File.Exists(file) && !overwrite) { Error = "Файл уже есть: " + file; return 2; }
        File.WriteAllText(file, IfcText);
        Error = "";
        return 0;
    }

    /// <summary>
    /// Renga exports only the listed objects; this stub ignores ids and writes the whole IFC text,
    /// as ExportToIfc2 does.
    /// </summary>
    public int ExportObjectsToIFC(string file, int[] ids, bool overwrite, IIfcExportSettings settings) => ExportToIfc2(file, overwrite, settings);

    class Operation : IOperation
    {
        readonly Project p;
        public Operation(Project p) { this.p = p; }
        public void Start() { if (p.active) throw new InvalidOperationException("operation already active"); p.active = true; }
        public void Apply() => p.active = false;
        public void Rollback() => p.active = false;
    }
}

public interface IModel { Guid Id { get; } IModelObjectCollection GetObjects(); }

public interface IModelObjectCollection
{
    int Count { get; }
    IModelObject GetByIndex(int index);
    IModelObject GetById(int id);
    int[] GetIds();
}

public class Model : IModel, IModelObjectCollection
{
    public Guid Id { get; set; } = Guid.NewGuid();
    internal Project? Project;
    readonly List<ModelObject> list = new();

    /// <summary>Puts an object into the model and gives it the next id.</summary>
    public ModelObject Add(ModelObject o) { o.Id = list.Count + 1; o.Project = Project; list.Add(o); return o; }
    public IModelObjectCollection GetObjects() => this;
    public int Count => list.Count;
    public IModelObject GetByIndex(int index) => list[index];
    public IModelObject GetById(int id) => list.FirstOrDefault(o => o.Id == id)!;
    public int[] GetIds() => list.Select(o => o.Id).ToArray();
}

public interface IModelObject
{
    int Id { get; }
    Guid UniqueId { get; }
    string Name { get; }
    Guid ObjectType { get; }
    IParameterContainer GetParameters();
    IPropertyContainer GetProperties();
    IQuantityContainer GetQuantities();
    object GetInterfaceByName(string name);
}

public class ModelObject : IModelObject
{
    public int Id { get; internal set; }
    public Guid UniqueId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid ObjectType { get; set; }
    public Dictionary<Guid, Parameter> Parameters = new();
    public Dictionary<Guid, Quantity> Quantities = new();
    /// <summary>Interfaces such as IRoom or IWallParams, by name.</summary>
    public Dictionary<string, object> Interfaces = new();
    internal Project? Project;
    readonly Dictionary<Guid, Property> values = new();

    public ModelObject(Guid type, string name = "") { ObjectType = type; Name = name; }
    public IParameterContainer GetParameters() => new Parameters(this.Parameters);
    public IQuantityContainer GetQuantities() => new Quantities(this.Quantities);
    public object GetInterfaceByName(string name) => Interfaces.TryGetValue(name, out var i) ? i : null!;
    public IPropertyContainer GetProperties() => new Props(this);

    /// <summary>Properties of the object: those the property manager assigned to its type.</summary>
    class Props : IPropertyContainer
    {
        readonly ModelObject o;
        public Props(ModelObject o) { this.o = o; }
        PropertyManager? Pm => o.Project?.Properties;
        public bool Contains(Guid id) => Pm != null && Pm.IsPropertyAssignedToType(id, o.ObjectType);
        public IProperty Get(Guid id)
        {
            if (!Contains(id)) throw new ArgumentException("property is not assigned to the object's type");
            if (!o.values.TryGetValue(id, out var p)) o.values[id] = p = new Property(Pm!.GetPropertyType(id));
            return p;
        }
    }
}
