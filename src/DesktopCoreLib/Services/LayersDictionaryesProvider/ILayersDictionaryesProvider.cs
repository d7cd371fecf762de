/*
 * Provides dictionary values for map layers. They are looked up asynchronously by layer id and
 * dictionary name, or synchronously by field type, and there is an operation to clear stored
 * values.
 */
using System.Collections.Generic;
using ActiveMapLayersRestAPI.Models.Rest;
using System.Threading.Tasks;

namespace DesktopCoreLib.Services.LayersDictionaryesProvider
{
    public interface ILayersDictionaryesProvider
    {
        Task<IEnumerable<LayerDictionaryValue>> GetDictionaryValues(int layerId, string dictionaryName);
        IEnumerable<LayerDictionaryValue> GetDictionaryValues(LayerFieldType layerFieldType);

        void ClearLayersDictionaryValues();
    }
}
