// Stands in for Renga's API: the application, its ribbon UI, the selection and the view.
// No window, no ribbon is drawn; what the plug-in puts on the ribbon is kept so that a host can trigger it.
namespace Renga;

/// <summary>
/// Models the Renga application as in-memory objects. ApplicationClass forwards every member to the
/// static RengaApp in Running, so a host must fill that in before the plug-in creates its
/// application object. Actions the plug-in adds to the ribbon are collected in Panels and can be
/// found by name with Find; their Trigger raises the event that ActionEventSource passes on to the
/// plug-in.
/// </summary>
public interface IPlugin
{
    bool Initialize(string pluginFolder);
    void Stop();
}

public interface IApplication
{
    IUI UI { get; }
    IProject Project { get; }
    object ActiveView { get; }
    ISelection Selection { get; }
    IIfcExportSettings CreateIfcExportSettings();
    int GetMainWindowHandle();
    bool HasLastError { get; }
    string LastError { get; }
}

/// <summary>The in-memory application that a host or a test sets up.</summary>
public class RengaApp : IApplication
{
    public Project? OpenProject;
    public UI Ribbon = new();
    public Selection Selected = new();
    public ModelView View = new();
    public IUI UI => Ribbon;
    public IProject Project => OpenProject!;
    public object ActiveView => View;
    public ISelection Selection => Selected;
    public IIfcExportSettings CreateIfcExportSettings() => new IfcExportSettings();
    /// <summary>
    /// Always 0 here, whereas Renga returns the handle of its main window.
    /// </summary>
    public int GetMainWindowHandle() => 0;
    public bool HasLastError => !string.IsNullOrEmpty(LastError);
    public string LastError => OpenProject?.Error ?? "";
}

/// <summary>In Renga `new ApplicationClass()` is the running program; here it is <see cref="Running"/>.</summary>
public class ApplicationClass : IApplication
{
    public static RengaApp Running = new();
    public IUI UI => Running.UI;
    public IProject Project => Running.Project;
    public object ActiveView => Running.ActiveView;
    public ISelection Selection => Running.Selection;
    public IIfcExportSettings CreateIfcExportSettings() => Running.CreateIfcExportSettings();
    public int GetMainWindowHandle() => Running.GetMainWindowHandle();
    public bool HasLastError => Running.HasLastError;
    public string LastError => Running.LastError;
}

public enum MessageIcon { MessageIcon_Info, MessageIcon_Error }

public interface IImage { void LoadFromFile(string path); }
public interface IAction { string DisplayName { get; set; } string ToolTip { get; set; } IImage Icon { get; set; } }
public interface IDropDownButton { string ToolTip { get; set; } IImage Icon { get; set; } void AddAction(IAction action); }
public interface IUIPanelExtension { void AddDropDownButton(IDropDownButton button); }

public interface IUI
{
    IImage CreateImage();
    IAction CreateAction();
    IDropDownButton CreateDropDownButton();
    IUIPanelExtension CreateUIPanelExtension();
    void AddExtensionToPrimaryPanel(IUIPanelExtension extension);
    void ShowMessageBox(MessageIcon icon, string title, string text);
}

public class RibbonImage : IImage
{
    public string Path = "";
    public void LoadFromFile(string path) { if (!File.Exists(path)) throw new FileNotFoundException(path); Path = path; }
}

public class RibbonAction : IAction
{
    public string DisplayName { get; set; } = "";
    public string ToolTip { get; set; } = "";
    public IImage Icon { get; set; }
    internal event EventHandler? Triggered;
    /// <summary>What a click on the ribbon does.</summary>
    public void Trigger() => Triggered?.Invoke(this, EventArgs.Empty);
}

public class DropDownButton : IDropDownButton
{
    public string ToolTip { get; set; } = "";
    public IImage Icon { get; set; }
    public List<RibbonAction> Actions = new();
    public void AddAction(IAction action) => Actions.Add((RibbonAction)action);
}

public class UIPanelExtension : IUIPanelExtension
{
    public List<DropDownButton> Buttons = new();
    public void AddDropDownButton(IDropDownButton button) => Buttons.Add((DropDownButton)button);
}

public class UI : IUI
{
    public List<UIPanelExtension> Panels = new();
    public List<string> Messages = new();
    public IImage CreateImage() => new RibbonImage();
    public IAction CreateAction() => new RibbonAction();
    public IDropDownButton CreateDropDownButton() => new DropDownButton();
    public IUIPanelExtension CreateUIPanelExtension() => new UIPanelExtension();
    public void AddExtensionToPrimaryPanel(IUIPanelExtension extension) => Panels.Add((UIPanelExtension)extension);
    /// <summary>
    /// Renga shows a dialog here; this stub only appends title and text to Messages and ignores the
    /// icon.
    /// </summary>
    public void ShowMessageBox(MessageIcon icon, string title, string text) => Messages.Add(title + ": " + text);
    /// <summary>The action on the primary panel with this name, or null.</summary>
    public RibbonAction? Find(string name) => Panels.SelectMany(p => p.Buttons).SelectMany(b => b.Actions).FirstOrDefault(a => a.DisplayName == name);
}

public sealed class ActionEventSource : IDisposable
{
    readonly RibbonAction action;
    public event EventHandler? Triggered;
    public ActionEventSource(IAction a) { action = (RibbonAction)a; action.Triggered += Raise; }
    void Raise(object? s, EventArgs e) => Triggered?.Invoke(s, e);
    public void Dispose() => action.Triggered -= Raise;
}

public interface ISelection { object GetSelectedObjects(); void SetSelectedObjects(int[] ids); }

public class Selection : ISelection
{
    public int[] Ids = Array.Empty<int>();
    public object GetSelectedObjects() => Ids;
    public void SetSelectedObjects(int[] ids) => Ids = ids;
}

public interface IModelView
{
    void ShowObjects(int[] ids);
    bool IsObjectVisible(int id);
    void SetObjectsVisibility(int[] ids, bool visible);
}

public class ModelView : IModelView
{
    public HashSet<int> Hidden = new();
    public int[] Shown = Array.Empty<int>();
    public void ShowObjects(int[] ids) => Shown = ids;
    public bool IsObjectVisible(int id) => !Hidden.Contains(id);
    public void SetObjectsVisibility(int[] ids, bool visible) { foreach (var id in ids) if (visible) Hidden.Remove(id); else Hidden.Add(id); }
}
