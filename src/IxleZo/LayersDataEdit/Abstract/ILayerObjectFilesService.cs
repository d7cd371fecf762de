/*
 * Turns a layer object's LayerObjectFile links into LayerItemFileM items and fetches file
 * contents. DownloadLayerObjectFiles handles a whole sequence, which may be null, while
 * GetLayerItemFileM handles a single link. Both need the layer id and object id the link belongs
 * to, and their needDownloadFile flag defaults to false, so content is fetched only when the
 * caller asks for it. The DownloadFileInCache and DownloadFile methods fetch content under a given
 * file name, either for an existing item or from a URL.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Domain.Layers.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.LayersDataEdit.Abstract;

internal interface ILayerObjectFilesService
{
    /// <summary>
    /// Загрузка файлов
    /// </summary>
    /// <param name="files">Загружаемые файлы</param>
    /// <param name="layerId">Id слоя</param>
    /// <param name="layerObjectId">Id объекта слоя</param>
    /// <param name="needDownloadFile">Надо ли загружать файл</param>
    Task<IEnumerable<LayerItemFileM>> DownloadLayerObjectFiles(IEnumerable<LayerObjectFile>? files, int layerId, int layerObjectId, bool needDownloadFile = false);

    /// <summary>
    /// Загрузка файла в кэш
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <param name="layerObjectFile">Объект файла</param>
    Task DownloadFileInCache(string fileName, LayerItemFileM layerObjectFile);

    /// <summary>
    /// Загрузка файла
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <param name="layerObjectFile">Объект файла</param>
    Task DownloadFile(string fileName, LayerItemFileM layerObjectFile);

    /// <summary>
    /// Загрузка файла
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <param name="url">Ссылка для построения файла</param>
    Task DownloadFile(string fileName, string url );

    /// <summary>
    /// Получить LayerItemFile по объекту связи object_file
    /// </summary>
    /// <param name="layerObjectFile">Связь object_file</param>
    /// <param name="layerId">Id слоя</param>
    /// <param name="layerObjectId">Id объекта слоя</param>
    /// <param name="needDownloadFile">Файл надо загрузить</param>
    Task<LayerItemFileM> GetLayerItemFileM(LayerObjectFile layerObjectFile, int layerId, int layerObjectId, bool needDownloadFile = false);
}
