/*
 * Host contract: run a ZonesWindow, show it over a plan region, and handle Closed.
 */
using System.Collections.Generic;

namespace PriviVia {
    public interface IZonesHost {
        void Run(ZonesWindow ui);
        void Show(ZonesWindow ui, PlanIn plan, double x0, double y0, double x1, double y1, List<long> ids, double[] marker, string ok);
        void Closed();
    }
}
