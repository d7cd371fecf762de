/*
 * Declares a per-layer store of map extents, keyed by layer id, with a nullable Bbox on lookup and
 * a Clear that empties every layer at once.
 */
using IxleZo.LayersDataEdit.Models;

namespace IxleZo.LayersDataEdit.Abstract
{
    internal interface ILayerMapCacheService
    {
        Bbox? GetMapExtend(int layerId);
        void SetMapExtend(int layerId, Bbox mapExtend);
        void Clear();
    }
}
