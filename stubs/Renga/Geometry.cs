// Stands in for Renga's API: the plan geometry of rooms and walls (lines and polylines; no geometry kernel).
namespace Renga;

public struct Point2D
{
    public double X, Y;
    public Point2D(double x, double y) { X = x; Y = y; }
}

public enum Curve2DType { Curve2DType_LineSegment, Curve2DType_Arc, Curve2DType_PolyCurve }

public interface ICurve2D
{
    Curve2DType Curve2DType { get; }
    Point2D GetBeginPoint();
    Point2D GetEndPoint();
    double GetLength();
    Point2D GetPointOn(double t);
    double MinParameter { get; }
    double MaxParameter { get; }
    object GetInterfaceByName(string name);
}

public interface IArc2D { double GetRadius(); }
public interface IPolyCurve2D { int GetSegmentCount(); ICurve2D GetSegment(int index); }

public class LineSegment2D : ICurve2D
{
    readonly Point2D a, b;
    public LineSegment2D(Point2D a, Point2D b) { this.a = a; this.b = b; }
    public Curve2DType Curve2DType => Curve2DType.Curve2DType_LineSegment;
    public Point2D GetBeginPoint() => a;
    public Point2D GetEndPoint() => b;
    public double GetLength() => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    public Point2D GetPointOn(double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    public double MinParameter => 0;
    public double MaxParameter => 1;
    public object GetInterfaceByName(string name) => null!;
}

/// <summary>A chain of segments; its parameter runs 0..1 on each segment in turn.</summary>
public class PolyCurve2D : ICurve2D, IPolyCurve2D
{
    readonly List<ICurve2D> segs;
    public PolyCurve2D(IEnumerable<ICurve2D> segments) { segs = segments.ToList(); }
    /// <summary>A closed polyline through these points.</summary>
    public static PolyCurve2D Closed(params Point2D[] pts) =>
        new(pts.Select((p, i) => (ICurve2D)new LineSegment2D(p, pts[(i + 1) % pts.Length])));
    public Curve2DType Curve2DType => Curve2DType.Curve2DType_PolyCurve;
    public Point2D GetBeginPoint() => segs[0].GetBeginPoint();
    public Point2D GetEndPoint() => segs[^1].GetEndPoint();
    public double GetLength() => segs.Sum(s => s.GetLength());
    public Point2D GetPointOn(double t)
    {
        int i = Math.Clamp((int)Math.Floor(t), 0, segs.Count - 1);
        return segs[i].GetPointOn(t - i);
    }
    public double MinParameter => 0;
    public double MaxParameter => segs.Count;
    public object GetInterfaceByName(string name) => name == "IPolyCurve2D" ? this : null!;
    public int GetSegmentCount() => segs.Count;
    public ICurve2D GetSegment(int index) => segs[index];
}

public interface IRegion2D { int GetContourCount(); ICurve2D GetContour(int index); }

public class Region2D : IRegion2D
{
    public List<ICurve2D> Contours = new();
    public int GetContourCount() => Contours.Count;
    public ICurve2D GetContour(int index) => Contours[index];
}

public class RoomRegion { public IRegion2D Region { get; set; } }

public interface IRoom
{
    bool Automatic { get; }
    Point2D MarkerPosition { get; }
    Point2D ControlPoint { get; }
    RoomRegion CalculateRegion(Point2D point);
}

public class Room : IRoom
{
    public bool Automatic { get; set; } = true;
    public Point2D MarkerPosition { get; set; }
    public Point2D ControlPoint { get; set; }
    public IRegion2D Region = new Region2D();
    public RoomRegion CalculateRegion(Point2D point) => new() { Region = Region };
}

public class WallContour
{
    readonly ICurve2D c;
    public WallContour(ICurve2D c) { this.c = c; }
    public ICurve2D GetContour() => c;
}

public interface IWallParams { double Thickness { get; } WallContour GetContour(); }

public class WallParams : IWallParams
{
    public double Thickness { get; set; }
    public ICurve2D Contour;
    public WallParams(ICurve2D contour, double thickness) { Contour = contour; Thickness = thickness; }
    public WallContour GetContour() => new(Contour);
}

public interface IBaseline2DObject { ICurve2D GetBaseline(); }
