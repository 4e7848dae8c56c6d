/*
 * Collects 2D points and keeps their bounding box, so two runs can be tested for overlap within a
 * margin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviVia
{
   class Run
   {
      public double S0, S1, Q0, Q1, OvLen, MX, MY;
      public void Add(double x, double y)
      {
         X0 = Math.Min(X0, x);
         X1 = Math.Max(X1, x);
         Y0 = Math.Min(Y0, y);
         Y1 = Math.Max(Y1, y);
         Pts.Add(new double[2] { x, y });
      }
      /// <summary>
      /// Widens both boxes by m, e.g. X1=5 and o.X0=6 still touch when m=1.
      /// </summary>
      public bool Touches(Run o, double m)
      {
         return X0 <= o.X1 + m && o.X0 <= X1 + m && Y0 <= o.Y1 + m && o.Y0 <= Y1 + m;
      }
      public double MinD = double.MaxValue;
      public List<double[]> Pts = new List<double[]>();
      /// <summary>
      /// Bounds start inverted so the first Add sets all four.
      /// </summary>
      public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = -double.MaxValue, Y1 = -double.MaxValue;
   }
}
