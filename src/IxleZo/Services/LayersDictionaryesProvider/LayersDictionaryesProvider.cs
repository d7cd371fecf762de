/*
 * Caches dictionary values by layer and dictionary name, so each pair is fetched from the layers
 * service once. The cache is a two-level map: layer id, then dictionary name. The async lookup
 * fills it lazily, the field-type overload flattens it, and ClearLayersDictionaryValues empties
 * it, after which the next lookup fetches again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using DesktopCoreLib.Services.LayersDictionaryesProvider;

namespace IxleZo.Services.LayersDictionaryesProvider {
    class LayersDictionaryesProvider : ILayersDictionaryesProvider {

        private readonly ILayersService _layersService;
        /// <summary>
        /// The outer key is the layer id and the inner key is the dictionary name. A stored value
        /// is never null, because a null result is replaced by an empty list.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, IEnumerable<LayerDictionaryValue>>> _dictionaryValues;

        public LayersDictionaryesProvider(ILayersService layersService) {
            _layersService = layersService;
            _dictionaryValues = new Dictionary<int, Dictionary<string, IEnumerable<LayerDictionaryValue>>>();
        }

        public async Task<IEnumerable<LayerDictionaryValue>> GetDictionaryValues(int layerId, string dictionaryName) {
            IEnumerable<LayerDictionaryValue> dictionaryValues;

            // There are three cases. If the layer and name are both cached, the cached values are
            // returned with no service call. If the layer is known but the name is new, the values
            // are fetched and added to that layer's inner map. If the layer is unknown, the values
            // are fetched and a new inner map is created for it.
            if (_dictionaryValues.TryGetValue(layerId, out var value)) {
                if (!value.TryGetValue(dictionaryName, out var enumerable)) {
                    dictionaryValues = await _layersService.GetDictionaryValues(layerId, dictionaryName);
                    // A null service result is cached as an empty list, and every call
                    // returns an empty list for it.
                    _dictionaryValues[layerId].Add(dictionaryName, dictionaryValues ?? new List<LayerDictionaryValue>());
                } else {
                    dictionaryValues = enumerable;
                }
            } else {
                dictionaryValues = await _layersService.GetDictionaryValues(layerId, dictionaryName);
                _dictionaryValues.Add(layerId, new Dictionary<string, IEnumerable<LayerDictionaryValue>>() {
                    { dictionaryName, dictionaryValues ?? new List<LayerDictionaryValue>() }
                });
            }

            // A null result on the first fetch is stored as an empty list but is still null in
            // this local, so it is replaced here as well.
            return dictionaryValues ?? new List<LayerDictionaryValue>();
        }

        /// <summary>
        /// The values of the dictionaries loaded so far (the cache keeps no field type, so every
        /// reference kind gets them all).
        /// </summary>
        public IEnumerable<LayerDictionaryValue> GetDictionaryValues(LayerFieldType layerFieldType) =>
            _dictionaryValues.Values.SelectMany(w => w.Values).SelectMany(w => w).GroupBy(w => w.RefValue).Select(w => w.First());

        public void ClearLayersDictionaryValues() => _dictionaryValues.Clear();
    }
}
