// Stands in for Renga's API: parameters, properties, the property manager and quantities of model objects.
namespace Renga;

/// <summary>
/// Keeps parameters, properties and quantities as plain values. A Parameter converts its stored
/// object on each get and refuses sets while it is read-only. A Property accepts and returns a
/// value only of its own PropertyType and throws when read unset. Quantities can be read back only
/// as their own QuantityType.
/// </summary>
public enum ParameterValueType { ParameterValueType_Bool, ParameterValueType_Int, ParameterValueType_Double, ParameterValueType_String }

public interface IParameter
{
    ParameterValueType ValueType { get; }
    bool IsReadOnly { get; }
    string GetStringValue(); void SetStringValue(string v);
    double GetDoubleValue(); void SetDoubleValue(double v);
    int GetIntValue(); void SetIntValue(int v);
    bool GetBoolValue(); void SetBoolValue(bool v);
}

public interface IParameterContainer { bool Contains(Guid id); IParameter Get(Guid id); }

public class Parameter : IParameter
{
    public ParameterValueType ValueType { get; }
    public bool IsReadOnly { get; set; }
    public object Value;
    public Parameter(ParameterValueType type, object value) { ValueType = type; Value = value; }
    void Set(object v) { if (IsReadOnly) throw new InvalidOperationException("parameter is read-only"); Value = v; }
    public string GetStringValue() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public void SetStringValue(string v) => Set(v);
    public double GetDoubleValue() => Convert.ToDouble(Value);
    public void SetDoubleValue(double v) => Set(v);
    public int GetIntValue() => Convert.ToInt32(Value);
    public void SetIntValue(int v) => Set(v);
    public bool GetBoolValue() => Convert.ToBoolean(Value);
    public void SetBoolValue(bool v) => Set(v);
}

class Parameters : IParameterContainer
{
    readonly Dictionary<Guid, Parameter> d;
    public Parameters(Dictionary<Guid, Parameter> d) { this.d = d; }
    public bool Contains(Guid id) => d.ContainsKey(id);
    public IParameter Get(Guid id) => d[id];
}

public enum PropertyType
{
    PropertyType_Double, PropertyType_String, PropertyType_Area, PropertyType_Boolean,
    PropertyType_Enumeration, PropertyType_Integer, PropertyType_Length, PropertyType_Logical
}

public enum Logical { Logical_False, Logical_True }
public enum AreaUnit { AreaUnit_Meters2 }
public enum LengthUnit { LengthUnit_Meters }
public enum VolumeUnit { VolumeUnit_Meters3 }
public enum MassUnit { MassUnit_Kilograms }

public interface IProperty
{
    PropertyType Type { get; }
    bool HasValue(); void ResetValue();
    string GetStringValue(); void SetStringValue(string v);
    double GetDoubleValue(); void SetDoubleValue(double v);
    int GetIntegerValue(); void SetIntegerValue(int v);
    bool GetBooleanValue(); void SetBooleanValue(bool v);
    Logical GetLogicalValue(); void SetLogicalValue(Logical v);
    string GetEnumerationValue(); void SetEnumerationValue(string v);
    double GetAreaValue(AreaUnit unit); void SetAreaValue(double v, AreaUnit unit);
    double GetLengthValue(LengthUnit unit); void SetLengthValue(double v, LengthUnit unit);
}

public interface IPropertyContainer { bool Contains(Guid id); IProperty Get(Guid id); }

/// <summary>A property's value on one object; a value of another type than the property's is refused.</summary>
public class Property : IProperty
{
    public PropertyType Type { get; }
    object? value;
    public Property(PropertyType type) { Type = type; }
    T Get<T>(PropertyType t) => Type == t && value != null ? (T)value : throw new InvalidOperationException("no " + t + " value");
    void Set(PropertyType t, object v) { if (Type != t) throw new InvalidOperationException("property is " + Type + ", not " + t); value = v; }
    public bool HasValue() => value != null;
    public void ResetValue() => value = null;
    public string GetStringValue() => Get<string>(PropertyType.PropertyType_String);
    public void SetStringValue(string v) => Set(PropertyType.PropertyType_String, v);
    public double GetDoubleValue() => Get<double>(PropertyType.PropertyType_Double);
    public void SetDoubleValue(double v) => Set(PropertyType.PropertyType_Double, v);
    public int GetIntegerValue() => Get<int>(PropertyType.PropertyType_Integer);
    public void SetIntegerValue(int v) => Set(PropertyType.PropertyType_Integer, v);
    public bool GetBooleanValue() => Get<bool>(PropertyType.PropertyType_Boolean);
    public void SetBooleanValue(bool v) => Set(PropertyType.PropertyType_Boolean, v);
    public Logical GetLogicalValue() => Get<Logical>(PropertyType.PropertyType_Logical);
    public void SetLogicalValue(Logical v) => Set(PropertyType.PropertyType_Logical, v);
    public string GetEnumerationValue() => Get<string>(PropertyType.PropertyType_Enumeration);
    public void SetEnumerationValue(string v) => Set(PropertyType.PropertyType_Enumeration, v);
    /// <summary>
    /// The unit argument is ignored and the value comes back as stored, whereas Renga converts to
    /// the unit asked for; with metres as the only unit here the number is the same.
    /// </summary>
    public double GetAreaValue(AreaUnit unit) => Get<double>(PropertyType.PropertyType_Area);
    public void SetAreaValue(double v, AreaUnit unit) => Set(PropertyType.PropertyType_Area, v);
    public double GetLengthValue(LengthUnit unit) => Get<double>(PropertyType.PropertyType_Length);
    public void SetLengthValue(double v, LengthUnit unit) => Set(PropertyType.PropertyType_Length, v);
}

public class PropertyDescription
{
    public string Name = "";
    public PropertyType Type;
}

public interface IPropertyManager
{
    int PropertyCount { get; }
    Guid GetPropertyId(int index);
    string GetPropertyName(Guid id);
    PropertyType GetPropertyType(Guid id);
    bool IsPropertyRegistered(Guid id);
    void RegisterProperty(Guid id, PropertyDescription description);
    void AssignPropertyToType(Guid id, Guid objectType);
    bool IsPropertyAssignedToType(Guid id, Guid objectType);
}

public class PropertyManager : IPropertyManager
{
    readonly List<Guid> ids = new();
    readonly Dictionary<Guid, PropertyDescription> defs = new();
    readonly HashSet<(Guid, Guid)> assigned = new();
    public int PropertyCount => ids.Count;
    public Guid GetPropertyId(int index) => ids[index];
    public string GetPropertyName(Guid id) => defs[id].Name;
    public PropertyType GetPropertyType(Guid id) => defs[id].Type;
    public bool IsPropertyRegistered(Guid id) => defs.ContainsKey(id);
    public void RegisterProperty(Guid id, PropertyDescription description) { defs.Add(id, description); ids.Add(id); }
    public void AssignPropertyToType(Guid id, Guid objectType)
    {
        if (!defs.ContainsKey(id)) throw new ArgumentException("property is not registered");
        assigned.Add((id, objectType));
    }
    public bool IsPropertyAssignedToType(Guid id, Guid objectType) => assigned.Contains((id, objectType));
}

public enum QuantityType { QuantityType_Count, QuantityType_Length, QuantityType_Area, QuantityType_Volume, QuantityType_Mass, QuantityType_Elevation }

public interface IQuantity
{
    QuantityType Type { get; }
    bool HasValue();
    string Text { get; }
    double AsArea(AreaUnit unit); double AsLength(LengthUnit unit); double AsElevation(LengthUnit unit);
    double AsVolume(VolumeUnit unit); double AsMass(MassUnit unit); int AsCount();
}

public interface IQuantityContainer { bool Contains(Guid id); IQuantity Get(Guid id); }

/// <summary>A calculated quantity, held in metres, square metres, cubic metres or kilograms.</summary>
public class Quantity : IQuantity
{
    public QuantityType Type { get; }
    public double? Value;
    public Quantity(QuantityType type, double? value) { Type = type; Value = value; }
    public bool HasValue() => Value.HasValue;
    public string Text => Value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    double As(QuantityType t) => Type == t ? Value!.Value : throw new InvalidOperationException("quantity is " + Type);
    /// <summary>
    /// As with properties, the unit argument is ignored, whereas Renga converts the quantity to the
    /// unit asked for.
    /// </summary>
    public double AsArea(AreaUnit unit) => As(QuantityType.QuantityType_Area);
    public double AsLength(LengthUnit unit) => As(QuantityType.QuantityType_Length);
    public double AsElevation(LengthUnit unit) => As(QuantityType.QuantityType_Elevation);
    public double AsVolume(VolumeUnit unit) => As(QuantityType.QuantityType_Volume);
    public double AsMass(MassUnit unit) => As(QuantityType.QuantityType_Mass);
    public int AsCount() => (int)As(QuantityType.QuantityType_Count);
}

class Quantities : IQuantityContainer
{
    readonly Dictionary<Guid, Quantity> d;
    public Quantities(Dictionary<Guid, Quantity> d) { this.d = d; }
    public bool Contains(Guid id) => d.ContainsKey(id);
    public IQuantity Get(Guid id) => d[id];
}
