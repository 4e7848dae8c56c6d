// Пример: то, что делает Renga, — на заглушке API (stubs/Renga): приложение с небольшим проектом
// (уровень, четыре стены, помещение), загрузка плагина, нажатие одной кнопки ленты по имени
// из командной строки и цикл WPF до закрытия окна.
using System.Windows;
using IxtaTix;
using Renga;

static class Program
{
    static Parameter P(ParameterValueType t, object v) => new(t, v);

    static Project Sample()
    {
        var p = new Project { FilePath = System.IO.Path.Combine(AppContext.BaseDirectory, "Пример.rnp") };
        var level = p.Objects.Add(new ModelObject(RengaTypes.Level, "Этаж 1"));
        level.Parameters[RengaParams.LevelName] = P(ParameterValueType.ParameterValueType_String, "Этаж 1");
        level.Parameters[RengaParams.LevelElevation] = P(ParameterValueType.ParameterValueType_Double, 0.0);
        // A single parameter instance holding the level's Id is assigned to every wall and to the
        // room, so all of them point at the same level.
        var onLevel = P(ParameterValueType.ParameterValueType_Int, level.Id);
        // Each row is x1, y1, x2, y2 of one wall rectangle; the first, 0,0 to 6000,200, is a
        // bottom wall 6000 long and 200 thick.
        double[][] walls = { new[] { 0.0, 0, 6000, 200 }, new[] { 5800.0, 0, 6000, 4000 }, new[] { 0.0, 3800, 6000, 4000 }, new[] { 0.0, 0, 200, 4000 } };
        foreach (var w in walls)
        {
            var o = p.Objects.Add(new ModelObject(RengaTypes.Wall, "Стена 200"));
            o.Parameters[RengaParams.LevelId] = onLevel;
            o.Interfaces["IWallParams"] = new WallParams(PolyCurve2D.Closed(new Point2D(w[0], w[1]), new Point2D(w[2], w[1]),
                new Point2D(w[2], w[3]), new Point2D(w[0], w[3])), 200);
        }
        var room = p.Objects.Add(new ModelObject(RengaTypes.Room, "Кухня"));
        room.Parameters[RengaParams.LevelId] = onLevel;
        room.Parameters[RengaParams.RoomName] = P(ParameterValueType.ParameterValueType_String, "Кухня-ниша");
        room.Parameters[RengaParams.RoomNumber] = P(ParameterValueType.ParameterValueType_String, "1");
        room.Quantities[RengaQty.GrossFloorArea] = new Quantity(QuantityType.QuantityType_Area, 20.16);
        var region = new Region2D();
        // The inner contour is 5600 by 3600, giving 20,160,000, which is the 20.16 floor area
        // above scaled down by one million.
        region.Contours.Add(PolyCurve2D.Closed(new Point2D(200, 200), new Point2D(5800, 200), new Point2D(5800, 3800), new Point2D(200, 3800)));
        room.Interfaces["IRoom"] = new Room { MarkerPosition = new Point2D(3000, 2000), ControlPoint = new Point2D(3000, 2000), Region = region };
        return p;
    }

    /// <summary>
    /// WPF requires the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // All arguments are joined with spaces, so a multi-word button name can be given without
        // quotes.
        string name = args.Length > 0 ? string.Join(" ", args) : "Проверка помещений";
        ApplicationClass.Running.OpenProject = Sample();
        // The WPF Application must exist before the action runs, so that windows the plugin opens
        // register with it and the last one closing ends Run.
        var wpf = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        var plugin = new Plugin();
        plugin.Initialize(AppContext.BaseDirectory);
        var ribbon = ApplicationClass.Running.Ribbon;
        var action = ribbon.Find(name);
        if (action == null)
        {
            // Lists the display names of every action on every button of every panel, then exits
            // with code 1.
            Console.Error.WriteLine("Нет кнопки «" + name + "». Кнопки ленты: " +
                string.Join(", ", ribbon.Panels.SelectMany(p => p.Buttons).SelectMany(b => b.Actions).Select(a => a.DisplayName)));
            return 1;
        }
        action.Trigger();
        foreach (var m in ribbon.Messages) Console.Error.WriteLine(m);
        // Run is entered only if the action opened a window; with none, nothing would ever close
        // to end the loop.
        if (wpf.Windows.Count > 0) wpf.Run();
        plugin.Stop();
        return 0;
    }
}
