/*
 * Adds three drop-down buttons of actions to Renga's primary panel, and each action opens a WPF
 * window built around the running Renga application. Initialize must run first: it stores the
 * plugin folder that icons load from, creates the application object and builds the panel. Every
 * action's event source is kept in `events`. Open keeps one live window per action display name in
 * `windows`, so a second click brings the existing window forward. Stop closes those windows and
 * disposes the event sources.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Renga;

namespace IxtaTix;

/// <summary>Плагин Renga: кнопки на ленте, окна работают с моделью через RengaBridge.</summary>
public class Plugin : IPlugin
{
    /// <summary>
    /// Static and empty until Initialize sets it. Icon resolves image file names relative to it.
    /// </summary>
    public static string Folder = "";
    private IApplication? app;

    /// <summary>
    /// Returns null when the file is missing or anything fails while loading, so the button just
    /// keeps no icon. It needs `app` to be set already.
    /// </summary>
    private IImage? Icon(string file)
    {
        try
        {
            var path = Path.Combine(Folder, file);
            if (!File.Exists(path)) return null;
            var img = app!.UI.CreateImage();
            img.LoadFromFile(path);
            return img;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The display name doubles as the key in `windows`, so two actions with the same name would
    /// share one window.
    /// </summary>
    private IAction Action(string name, string tip, string icon, Func<RengaBridge, Window> make)
    {
        var a = app!.UI.CreateAction();
        a.DisplayName = name;
        a.ToolTip = tip;
        if (Icon(icon) is { } img) a.Icon = img;
        // Kept in `events` so that Stop can dispose it.
        var ev = new ActionEventSource(a);
        events.Add(ev);
        // `make` runs only when the action is triggered, so no window is built until the user asks
        // for it.
        ev.Triggered += (s, e) => Open(name, make);
        return a;
    }

    private IDropDownButton Drop(string tip, string icon, params IAction[] actions)
    {
        var b = app!.UI.CreateDropDownButton();
        b.ToolTip = tip;
        if (Icon(icon) is { } img) b.Icon = img;
        foreach (var a in actions) b.AddAction(a);
        return b;
    }

    public bool Initialize(string pluginFolder)
    {
        Folder = pluginFolder;
        // Folder is set before any icon loads, and `app` is created before any UI call below uses
        // it.
        Safety.EnsureEncodings();
        app = new ApplicationClass();

        IUIPanelExtension panel = app.UI!.CreateUIPanelExtension();
        panel.AddDropDownButton(Drop("PELRANO: Проверка", "icon.png",
            Action("Проверка по IDS", "Проверка модели по IDS-файлам, ошибки в свойство и CSV", "icon.png", b => new MainWindow(b)),
            Action("Проверка сопоставления", "Файлы сопоставления IFC (типы и параметры) — ошибки в файлах, что выгружается из модели, покрытие IDS", "mapicon.png", b => new RengaMapWindow(b)),
            Action("Анализ СтроимПросто", "Отчёт СтроимПросто (ссылка или архив): ошибки параметров, площадей, коллизии и дубликаты — показать объекты в Renga", "sp.png", b => new SpWindow(b))));
        panel.AddDropDownButton(Drop("PELRANO: АГР утилиты", "buildings.png",
            Action("Свойства АГР", "Создать свойства RUS_… по шаблону АГР и дописать их в файл сопоставления IFC", "props.png", b => new AgrPropsWindow(b)),
            Action("Нумерация корпусов / секций", "RUS_Object / RUS_Object_Sub у объектов: весь проект, корпуса по геометрии или выбранные", "buildings.png", b => new BuildingsWindow(b)),
            Action("Коды МССК элементов", "Подбор и запись RUS_MSSK_Element_Code / _Name по классу IFC и имени объекта", "elcodes.png", b => new ElemCodesWindow(b)),
            Action("Таблица ТЭП", "ТЭП по помещениям по правилам сайта PELRANO, сравнение с XML АГР и запись в него", "tep.png", b => new TepWindow(b)),
            Action("Именование уровней", "Имена уровней (этажей IFC) по шаблону: номер, отметка", "plans.png", b => new LevelPlansWindow(b))));
        panel.AddDropDownButton(Drop("PELRANO: Помещения", "codes.png",
            Action("Проверка помещений", "Контуры помещений: разрывы и перехлёсты, контур до грани стены, выход за стену, короткие участки, острые углы, узкие места", "zones.png", b =>
            {
                // This action ignores the bridge `b` it is given and builds its own zones host
                // directly from `app`.
                var zw = new PriviVia.ZonesWindow(new PriviVia.RengaZonesHost(app), null, IntPtr.Zero);
                zw.W.ContentRendered += (s, e) => zw.Run();   // загрузка после показа — пользователь видит окно сразу
                return zw.W;
            }),
            Action("Коды МССК помещений", "Подбор и запись RUS_MSSK_SpaceAndZone_Code / _Name по имени помещения", "codes.png", b => new RoomCodesWindow(b))));

        // The panel is added only after all its buttons are filled.
        app.UI.AddExtensionToPrimaryPanel(panel);
        return true;
    }

    readonly List<ActionEventSource> events = new();

    /// <summary>
    /// Maps action display names to their open windows. Entries are removed by each window's Closed
    /// handler.
    /// </summary>
    readonly Dictionary<string, Window> windows = new();
    void Open(string key, Func<RengaBridge, Window> make)
    {
        // A window that is still listed but no longer loaded falls through and is rebuilt, and the
        // new one replaces it in the dictionary.
        if (windows.TryGetValue(key, out var w) && w.IsLoaded)
        {
            // The window is restored before it is activated, so a minimized window actually comes
            // back into view.
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
            return;
        }
        // Without an open project no bridge is created. The user gets an info message instead.
        if (app!.Project == null)
        {
            app.UI!.ShowMessageBox(MessageIcon.MessageIcon_Info, "PELRANO", "Откройте проект Renga.");
            return;
        }
        try
        {
            // Each window gets its own fresh bridge.
            w = make(new RengaBridge(app));
            // Making Renga's main window the owner keeps this window tied to it. If that fails,
            // the window still opens without an owner.
            try { new WindowInteropHelper(w).Owner = new IntPtr(app.GetMainWindowHandle()); } catch (Exception) { }
            // Removing the entry on close makes the next click create a new window.
            w.Closed += (s, e) => windows.Remove(key);
            windows[key] = w;
            w.Show();
        }
        catch (Exception e)
        {
            // Any exception from the factory or from Show ends up here, reported with the action
            // name.
            app.UI!.ShowMessageBox(MessageIcon.MessageIcon_Error, "PELRANO", $"Не удалось открыть «{key}»: {e.Message}");
        }
    }

    public void Stop()
    {
        // The loop runs over a copy, because each Close raises Closed, and its handler removes the
        // window from `windows` while the loop is running.
        foreach (var w in new List<Window>(windows.Values)) { try { w.Close(); } catch (Exception) { } }
        windows.Clear();
        foreach (var ev in events) ev.Dispose();
        events.Clear();
    }
}
