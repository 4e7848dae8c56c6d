/*
 * Returns the MapProp entries given for an IFC class name.
 */
using System.Collections.Generic;

namespace IxtaTix {
    public interface IMappingHints {
        IEnumerable<MapProp> PropsFor(string ifcClass);
    }
}
