/*
 * Declares ICatalogue, which exposes column-name strings and a PreserveCustomCondition string map,
 * and IUpdater, which carries a settable id_operazione.
 */
using System.Collections.Generic;

namespace MilleBridge.DBModel
{
    public interface ICatalogue
    {
        string custom_cloumns { get; }
        string delete_marker_cloumn { get; }
        Dictionary<string, string> PreserveCustomCondition { get; }
    }

    public interface IUpdater
    {
        string id_operazione { get; set; }
    }
}
