using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.LayersDataEdit.Abstract;

/// <summary>
/// Cервис обьектов слоя в excel
/// </summary>
internal interface ILayerObjectsExportService
{
    /// <summary>
    /// Записать файл
    /// </summary>
    /// <param name="filePath">Путь до файла</param>
    /// <param name="layer">Слой</param>
    /// <param name="layerObjects">Объекты слоя</param>
    Task ExportLayerObjects(string filePath, Layer layer, LayerObjects layerObjects, CancellationToken token);
}
