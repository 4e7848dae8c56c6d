/*
 * Resolves an MElem's PInfo or its names per which, and exposes project parameter lists, each
 * keyed and paired with a flag.
 */
using System.Collections.Generic;

namespace IxtaTix {
    public interface IParamSource {
        PInfo Find(MElem el, string which, string name, bool builtin);
        IEnumerable<string> Names(MElem el, string which);

        Dictionary<string, System.Tuple<List<string>, bool>> ProjectParams { get; }
    }
}
