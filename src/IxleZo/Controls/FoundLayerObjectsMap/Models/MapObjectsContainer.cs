using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.ViewModels;
using System.Collections.Generic;

namespace IxleZo.Controls.FoundLayerObjectsMap.Models;

/// <summary>
/// Контейнер для списка объектов слоя
/// </summary>
internal class MapObjectsContainer : ViewModelBase
{
    /// <summary>
    /// Имя слоя
    /// </summary>
    public string LayerName { get; set; }

    /// <summary>
    /// ИД слоя
    /// </summary>
    public int LayerID { get; set; }

    /// <summary>
    /// Список объектов
    /// </summary>
    public IEnumerable<MapObject> Objects { get; set; }

    /// <summary>
    /// Objects are taken as given, not copied; ObjectsCount enumerates this sequence on every read.
    /// </summary>
    public MapObjectsContainer(string layerName, int layerID, IEnumerable<MapObject> objects)
    {
        LayerName = layerName;
        LayerID = layerID;
        Objects = objects;
    }
}
