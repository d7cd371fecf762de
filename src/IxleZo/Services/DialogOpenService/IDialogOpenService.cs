/*
 * Opens the application's windows and dialogs for its callers. These include message boxes that
 * take an EMessageBoxButton set and an EMessageBoxImage and return an EMessageBoxResult, file,
 * save and folder pickers, error lists, task creation and editing windows, layer object pickers
 * and viewers, and an image viewer. An owner is passed as an Avalonia Window, as an IWindowOwner
 * or not at all, and GetActiveWindow can supply a Window where one is needed. Pickers return
 * nullable paths or data, so callers must handle null. GetSelectLayerObject returns a tuple of a
 * nullable layer id and nullable field data.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Services.LayersDataServices.Models;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.TaskModels;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.Models;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Services.ProcessService;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.Services.DialogOpenService;

/// <summary>
/// Сервис по открытию окон
/// </summary>
internal interface IDialogOpenService
{
    /// <summary>
    /// Вывести окно информации
    /// </summary>
    /// <param name="messageBoxText">Текст</param>
    /// <param name="caption">Название</param>
    /// <param name="button">Кнопки</param>
    /// <param name="icon">Иконка</param>
    /// <param name="owner">Окно родитель для модального</param>
    Task<EMessageBoxResult> Show(string messageBoxText, string caption, EMessageBoxButton button,
                                 EMessageBoxImage icon, Avalonia.Controls.Window? owner);

    /// <summary>
    /// Открыть файл
    /// </summary>
    /// <param name="multiselect">Можно выбирать несколько файлов</param>
    /// <param name="defaultExt">Расширение</param>
    /// <param name="filter">Фильтр</param>
    /// <returns>Пути на файлы</returns>
    Task<string[]?> OpenFileDialog(bool multiselect, string defaultExt, string filter);

    /// <summary>
    /// Открытие окна для редактирования задания
    /// </summary>
    /// <param name="taskM">Задание для открытия</param>
    /// <param name="windowOwner">Предок</param>
    /// <param name="scale">Масштаб</param>
    /// <param name="savedAction">Действие при сохранении</param>
    Task OpenEditTask(TaskM taskM, IWindowOwner windowOwner, double? scale = null,
                      Func<bool, TaskM, Task>? savedAction = null);

    /// <summary>
    /// Открытие диалогового окна для сохранения файла
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <param name="defaultExt">Расширение файла</param>
    /// <param name="filter">Фильтр</param>
    /// <param name="owner">Окно предок</param>
    /// <returns>Путь до сохраняемого файла</returns>
    Task<string?> SaveFileDialog(string fileName, string defaultExt, string filter, Avalonia.Controls.Window? owner);

    /// <summary>
    /// Открыть окно со списком ошибок/предупреждений
    /// </summary>
    /// <param name="owner">Предок окна</param>
    /// <param name="errorList">Список ошибок/предупреждений</param>
    /// <param name="title">Название окна</param>
    /// <param name="text">Текст окна</param>
    Task ShowErrors(Avalonia.Controls.Window? owner, string errorList, string? title = null, string? text = null);

    #region Вызов модальных окон от задач слоев
    
    /// <summary>
    /// Открывает модальное окно создания задания
    /// </summary>
    /// <param name="isTemplate">Является ли задание шаблоном</param>
    /// <param name="createTask">Действие при создании задания, если null и isTemplate == false то будет дефолтное</param>
    /// <param name="createdOrgId">Id орагнизации, выбранной при создании</param>
    /// <param name="parentTask">Является ли задание подзаданием, при условии что null не подзадание</param>
    /// <param name="scale">Размер окна</param>
    /// <param name="layer">Cлой</param>
    /// <param name="serviceObjInfo">Обьект слоя, при его наличии будет производиться дополнительная проверка</param>
    /// <param name="locationPoint">Точка для определения адреса, если null то не будет автоматического заполнения адреса</param>
    /// <param name="files">Файлы, которые будут вставлены в задание</param>
    Task<bool> OpenTaskCreationVM(
        bool isTemplate, Action<int>? createTask = null, int? createdOrgId = null,
        TaskUnit? parentTask = null, double? scale = null,
        Layer? layer = null, Dictionary<string, object>? serviceObjInfo = null,
        LocationPoint? locationPoint = null, Dictionary<string, FileEntry>? files = null);

    /// <summary>
    /// Открыть модальное окно просмотра/редактирования задания
    /// </summary>
    /// <param name="task">Редактируемое задание</param>
    /// <param name="scale">Размер окна</param>
    /// <param name="savedAction">Действие сохранения, если есть попытка сохранения с п. 14</param>
    Task<bool> OpenEditTaskModal(TaskM task, double? scale = null, Func<bool, TaskM, Task>? savedAction = null);
    #endregion
    #region Вызов модальных окон для выбора обьекта слоя

    /// <summary>
    /// Показать окно выбора объекта слоя
    /// </summary>
    Task<string?> SelectLayerObjectTitle(int layerId);

    /// <summary>
    /// Показать окно выбора объекта слоя
    /// </summary>
    /// <returns>Данные объекта слоя</returns>
    Task<Dictionary<string, object>?> SelectLayerObjectWindow(int layerId);

    /// <summary>
    /// Показать окно выбора множества объектов слоя
    /// </summary>
    /// <returns>Данные объектов <see cref="int">id объекта</see>, <see cref="Dictionary{TKey,TValue}">данные объекта</see> </returns>
    Task<Dictionary<int, Dictionary<string, object>>> SelectLayerObjectsWindow(int layerId);
    #endregion
    /// <summary>
    /// Открытие диалога для выбора папки
    /// </summary>
    /// <returns>Путь до выбранной папки</returns>
    Task<string?> FolderBrowserDialog();

    /// <summary>
    /// OpenLayerWindow
    /// </summary>
    /// <param name="layerId"></param>
    [Obsolete("Заменен OpenLayerObjectsWindow, используй его")]
    Task ShowLayerObjectsWindow(int layerId);


    /// <summary>
    /// Opens one object of a layer, given the Layer itself rather than its id. The optional
    /// mapExtent is a double array, the same type that GetMapExtent returns on ILayerMapWrapper and
    /// ILayerMapEditWrapper, so a current map view can be passed straight through. taskId is an
    /// optional long.
    /// </summary>
    Task OpenLayerObject(Layer layer, int layerObjectId, double[]? mapExtent = null, long? taskId = null);
    /// <summary>
    /// Opens several objects of a layer by id, with an optional FilterParamM. The keys of the
    /// dictionary returned by SelectLayerObjectsWindow are object ids of the same int type, so they
    /// can be passed in directly as objectsIds.
    /// </summary>
    Task OpenLayerObjects(int layerId, IEnumerable<int> objectsIds, FilterParamM? filterParam = null);

    /// <summary>
    /// Unlike most members it returns void, so a caller cannot await the viewer. It receives the
    /// image to open together with the whole image sequence and an IProcessService. The usage
    /// statistics and location point are optional and default to null.
    /// </summary>
    void OpenImage(PhotoFileM openingImage, IEnumerable<PhotoFileM> images,
                   IProcessService processService,
                   List<string>? usageStat = null, LocationPoint? locationPoint = null);

    /// <summary>
    /// Получает выбранный слой и выбранный объект на карте
    /// </summary>
    /// <returns>Выбранный слой и выбранный объект на карте</returns>
    Task<(int? LayerId, Dictionary<string, object>? LayerObjFieldsData)>  GetSelectLayerObject();
    
    /// <summary>
    /// The result is nullable and matches the Window? owner parameter of Show, SaveFileDialog and
    /// ShowErrors, so it can be passed there directly.
    /// </summary>
    Avalonia.Controls.Window? GetActiveWindow();
}
