/*
 * Opens the application's dialogs and windows: message boxes, file and folder pickers, the task
 * edit and task creation windows, layer object pickers and browsers, and the image viewer. Many
 * methods follow one path: resolve the current owner window through the views service, build a
 * view-model from the service provider or a factory, await its Load, assign it as DataContext,
 * then show the view. Modal layer windows dispose their map wrapper, view and view-model in a
 * finally block after the dialog closes, while modeless ones do this in the Closed handler.
 * Message box buttons carry localized captions, and the clicked caption is mapped back to a result
 * by comparing it with the same localized strings. The _selectedFolder field is shared by the file
 * and folder pickers so that each starts where the last successful pick was.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Controls.ErrorsControl.ViewModels;
using IxleZo.Controls.ErrorsControl.Views;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskEditVMFabric;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.LayersDataEdit.Views;
using IxleZo.Models.TaskModels;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.ViewsService;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskCreation.Views;
using IxleZo.TaskEdit.Models;
using IxleZo.TaskEdit.ViewModels;
using IxleZo.TaskEdit.Views;
using IxleZo.ViewModels;
using IxleZo.Views;
using DesktopCoreLib.Models;
using DesktopCoreLib.Models.Geo;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using CerebellumRestLib.Models.Enums;
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Services.LayersDataServices.Models;
using IxleZo.Services.ImageViewer.ViewModels;
using IxleZo.Services.ImageViewer.Views;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using Avalonia.Controls.Shapes;
using Microsoft.Extensions.DependencyInjection;
using FileType = CerebellumRestLib.Models.Enums.FileType;

namespace IxleZo.Services.DialogOpenService;

/// <summary>
/// Stateful service: apart from the injected dependencies, it keeps the last selected folder, so
/// every caller that uses the same instance shares that start location.
/// </summary>
internal class DialogOpenService : IDialogOpenService
{
    private readonly ILogger<DialogOpenService> _logger;
    private readonly ILocalizationService _ls;
    private readonly IServiceProvider _serviceProvider;
    private readonly ITaskEditVMFabric _taskEditVMFabric;
    private readonly IProgressBarServiceFabric _progressBarServiceFabric;
    private readonly IViewsService _viewsService;

    /// <summary>
    /// Only localization and the provider are injected. The logger, task edit factory, progress bar
    /// factory and views service are resolved once here, so they stay fixed for the life of this
    /// instance.
    /// </summary>
    public DialogOpenService(ILocalizationService localizationService, IServiceProvider serviceProvider)
    {
        _ls = localizationService;
        _serviceProvider = serviceProvider;
        _logger = _serviceProvider.GetService<ILogger<DialogOpenService>>();
        _taskEditVMFabric = _serviceProvider.GetService<ITaskEditVMFabric>();
        _progressBarServiceFabric  = _serviceProvider.GetService<IProgressBarServiceFabric>();
        _viewsService = _serviceProvider.GetService<IViewsService>();
    }

    /// <summary>
    /// Returns whatever the views service reports as the current owner. The dialog methods below
    /// use the same call to parent their windows.
    /// </summary>
    public Window GetActiveWindow()
    {
        return _viewsService.GetCurrentOwner(true);
    }

    /// <summary>
    /// Shows a modal MsBox window over the given owner and returns the clicked button as an enum.
    /// The icon is cast straight to MsBox's Icon enum, so each EMessageBoxImage member must have
    /// the same numeric value as the Icon member it stands for.
    /// </summary>
    public async Task<EMessageBoxResult> Show(
            string messageBoxText,
            string caption, EMessageBoxButton button,
            EMessageBoxImage icon, Window owner)
    {
        // The window icon is loaded from the application's embedded assets on every call, not
        // cached.
        var uri = new Uri("avares://IxleZo/Assets/icon.ico");
        var messageBoxWindowIcon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(uri));

        // Button captions are localized here, and ParseLocalizedMessageBoxResult reverses them, so
        // both must use the same localization keys.
        var buttons = GetLocalizedButtonDefinitions(button).ToList();

        // Создаем кастомный MessageBox
        var msBox = MessageBoxManager.GetMessageBoxCustom(
            new MessageBoxCustomParams
            {
                WindowIcon = messageBoxWindowIcon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ContentTitle = caption,
                ContentMessage = messageBoxText,
                Icon = (Icon)icon,
                ButtonDefinitions = buttons,
                WindowDecorations = WindowDecorations.Full
            });

        // MsBox returns the caption of the clicked button as a string, not an enum value.
        var result = await msBox.ShowWindowDialogAsync(owner);
        
        // Парсим локализованный результат в enum
        return ParseLocalizedMessageBoxResult(result);
    }

    /// <summary>
    /// Returns the local paths of the chosen files, or null when the picker is closed with nothing
    /// chosen. With multiselect off, the array holds one path.
    /// </summary>
    public async Task<string[]?> OpenFileDialog(
        bool multiselect, 
        string? defaultExt,
        string filterName)
    {
        var view = _viewsService.GetCurrentOwner(true);
        var ofd = new FilePickerOpenOptions()
        {
            AllowMultiple = multiselect,
            FileTypeFilter = GetFilter(defaultExt, filterName)
        };

        // The start folder is the last folder picked by this method or by FolderBrowserDialog, or
        // the desktop before any pick. TryGetFolderFromPathAsync can yield null, in which case the
        // picker uses its own default.
        if (!string.IsNullOrWhiteSpace(_selectedFolder))
            ofd.SuggestedStartLocation = await view.StorageProvider.TryGetFolderFromPathAsync(new Uri(_selectedFolder));
        else
            ofd.SuggestedStartLocation = await view.StorageProvider.TryGetFolderFromPathAsync(new Uri(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify)));

        // The result is empty when the user cancels, which gives the null branch below.
        var result = await view.StorageProvider.OpenFilePickerAsync(ofd);
        if (result.Count > 0)
        {
            // Only the first file's folder is remembered as the next start location, even with
            // multiselect.
            _selectedFolder = System.IO.Path.GetDirectoryName(result[0].Path.LocalPath.ToString());
            return result.Select(w => w.Path.LocalPath.ToString()).ToArray();
        }
        else
            return null;
    }

    /// <summary>
    /// Modeless: the method returns once the window is shown, without waiting for it to close. Load
    /// is awaited before DataContext is set, so the bindings first see loaded data.
    /// </summary>
    public async Task OpenEditTask(
        TaskM taskM, 
        IWindowOwner windowOwner, 
        double? scale = null,
        Func<bool, TaskM, Task>? savedAction = null)
    {
        var dataContext = _taskEditVMFabric.CreateTaskEditVM(
            taskM, 
            windowOwner,
            _progressBarServiceFabric.CreateProgressBarService(),
            scale,            
            savedAction);

        var view = new TaskEditV();
        await dataContext.Load();

        view.DataContext = dataContext;
        view.Show(windowOwner.GetWindow());
    }

    /// <summary>
    /// Modal variant. The new view itself is passed to the factory as the view-model's window
    /// owner, while the dialog is parented to the current owner through IWindowOwner. After the
    /// dialog closes, the result is the view-model's HasChange flag.
    /// </summary>
    public async Task<bool> OpenEditTaskModal(
        TaskM task, 
        double? scale = null,
        Func<bool, TaskM, Task>? savedAction = null
        )
    {
        var owner = _viewsService.GetCurrentOwner(true);
        var windowOwner = owner as IWindowOwner;

        var view = new TaskEditV();

        var dataContext = _taskEditVMFabric.CreateTaskEditVM(
            task, 
            view,            
            _progressBarServiceFabric.CreateProgressBarService(), 
            scale,
            savedAction
            );            

        await dataContext.Load();

        view.DataContext = dataContext;
        await view.ShowDialog(windowOwner.GetWindow());

        return dataContext.HasChange;
    }

    /// <summary>
    /// Returns the chosen local path, or null if the user cancels. filterName labels the single
    /// file type choice built by GetFilter from the same pattern string.
    /// </summary>
    public async Task<string?> SaveFileDialog(string fileName, string? defaultExt, string filterName, Window owner)
    {
        var sfd = new FilePickerSaveOptions
        {
            SuggestedFileName = fileName,
            // The first pattern without "*." ("*.xlsx" gives "xlsx", "*" gives none) is added to a name given without extension.
            DefaultExtension = defaultExt?.Split("|")[0].TrimStart('*', '.'),
            FileTypeChoices = GetFilter(defaultExt, filterName)
        };

        var result = await owner.StorageProvider.SaveFilePickerAsync(sfd);
        if (result != null)
            return result.Path.LocalPath.ToString();
        else
            return null;
    }

    /// <summary>
    /// Completes only after the error window is closed, so the caller can continue once the user
    /// has read the errors.
    /// </summary>
    public async Task ShowErrors(Window owner
            , string errorList
            , string? title = null
            , string? text = null)
    {
        var vm = new ErrorLogVM(_ls, errorList, title, text);
        var view = new ErrorsV { DataContext = vm };
        await view.ShowDialog(owner);
    }

    /// <summary>
    /// Opens the task creation dialog modally and returns the view-model's Result.
    /// GetRequiredService throws if TaskCreationVM is not registered, and this happens before any
    /// window appears.
    /// </summary>
    public async Task<bool> OpenTaskCreationVM(
        bool isTemplate, 
        Action<int>? createTask = null, 
        int? createdOrgId = null, 
        TaskUnit? parentTask = null, 
        double? scale = null,
        Layer? layer = null, 
        Dictionary<string, object>? serviceObjInfo = null, 
        LocationPoint? locationPoint = null,
        Dictionary<string, FileEntry>? files = null)
    {
        var vm = _serviceProvider.GetRequiredService<TaskCreationVM>();
        var view = new TaskCreationV();

        var owner = _viewsService.GetCurrentOwner(true);

        // The map point is set in Opened, once the window is shown, not during setup. The handler
        // is attached before ShowDialog so that it cannot miss the event.
        view.Opened += (object? o, EventArgs e) =>
        {
            if (locationPoint is not null)
                vm.MapVM.SetMapPoint(locationPoint.Lon, locationPoint.Lat);
        };

        // The map is initialised with the scale before Load. Load receives the view, and a flag
        // that is true only when no files were passed in.
        vm.MapVM.Init(scale: scale);
        await vm.Load(isTemplate, view, files is null, createTask, createdOrgId, parentTask, null);

        // Layer and service object values are applied after Load and before the dialog is shown.
        vm.SetServiceObjectValues(layer, serviceObjInfo);

        // The file paths already held by custom fields, used below to avoid adding the same file
        // twice.
        IEnumerable<LocalCustomFieldFileM> localCustomFieldFiles = vm.CustomFieldsVM.GetLocalCustomFieldFiles();

        if (files is not null)
        foreach (var file in files)
        {
            // Paths are compared as exact, case-sensitive strings. Example: files "a.pdf" and
            // "b.jpg", with "b.jpg" already a custom field file, add only "a.pdf" as an
            // Attachment.
            if (!localCustomFieldFiles.Any(x => x.FilePath == file.Key))
                vm.FilesVM.AddFile(file.Key, FileType.Attachment, file.Value);
        }

        view.DataContext = vm;
        // The view-model is disposed even if the dialog throws. Result is read before the finally
        // block runs.
        try
        {
            await view.ShowDialog(owner);
            return vm.Result;
        }
        finally
        {
            vm.Dispose();
        }
    }

    /// <summary>
    /// Single-object picker (flags true, false). Returns the selected object's title when the
    /// dialog closes with true, otherwise null.
    /// </summary>
    public async Task<string?> SelectLayerObjectTitle(int layerId)
    {
        var view = new LayerItemsV();

        var map = new LayerMapWrapper(_serviceProvider.GetService<ILogger<LayerMapWrapper>>()!, _serviceProvider);
        var owner = _viewsService.GetCurrentOwner(true);
        var tasksVM = _serviceProvider.GetRequiredService<TasksVM>();
        var data = new LayerItemsVM(layerId, _serviceProvider, map, _progressBarServiceFabric.CreateProgressBarService(), tasksVM, true, false);
        await data.Load(null, null);
        view.DataContext = data;

        try
        {
            // The awaited title is fetched inside try, so the map, view and view-model are
            // disposed only after it has been read.
            if (await view.ShowDialog<bool>(owner))
            {
                return await data.GetSelectedObjectTitle();
            }
        }
        finally
        {
            map.Dispose();
            view.Dispose();
            data.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Same flow as SelectLayerObjectTitle, but returns the selected object's property dictionary
    /// instead of its title.
    /// </summary>
    public async Task<Dictionary<string, object>?> SelectLayerObjectWindow(int layerId)
    {
        var view = new LayerItemsV();
        var map = new LayerMapWrapper(_serviceProvider.GetService<ILogger<LayerMapWrapper>>()!, _serviceProvider);
        var tasksVM = _serviceProvider.GetRequiredService<TasksVM>();
        var data = new LayerItemsVM(layerId, _serviceProvider, map, _progressBarServiceFabric.CreateProgressBarService(), tasksVM, true, false);
        await data.Load(null, null);
        view.DataContext = data;

        var owner = _viewsService.GetCurrentOwner(true);
        try
        {
            if (await view.ShowDialog<bool>(owner))
            {
                return await data.GetSelectedObject();
            }
        }
        finally
        {
            map.Dispose();
            view.Dispose();
            data.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Multi-select picker (last flag true). The result is keyed by an int per selected object. Any
    /// exception during setup, loading or the dialog is shown in an error message box and turned
    /// into null, so callers see the same value for a failure and a cancel.
    /// </summary>
    public async Task<Dictionary<int, Dictionary<string, object>>?> SelectLayerObjectsWindow(int layerId)
    {
        try
        {
            var view = new LayerItemsV();
            var map = new LayerMapWrapper(_serviceProvider.GetService<ILogger<LayerMapWrapper>>()!, _serviceProvider);
            var owner = _viewsService.GetCurrentOwner(true);
            var tasksVM = _serviceProvider.GetRequiredService<TasksVM>();
            var data = new LayerItemsVM(layerId, _serviceProvider, map, _progressBarServiceFabric.CreateProgressBarService(), tasksVM, true, true);
            await data.Load(null, null);
            view.DataContext = data;
            try
            {
                if (await view.ShowDialog<bool>(owner))
                {
                    return await data.GetSelectedObjects();
                }
            }
            finally
            {
                map.Dispose();
                view.Dispose();
                data.Dispose();
            }
            return null;

        }
        catch (Exception ex)
        {
            var owner = _viewsService.GetCurrentOwner(true);
            await Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, owner);
            return null;
        }
    }

    /// <summary>
    /// Null until the first successful file or folder pick. OpenFileDialog stores the folder of its
    /// first chosen file, and FolderBrowserDialog stores the chosen folder.
    /// </summary>
    string? _selectedFolder = null;
    /// <summary>
    /// Returns the first chosen folder's local path, or null on cancel. A successful pick also
    /// becomes the next start location for both pickers.
    /// </summary>
    public async Task<string?> FolderBrowserDialog()
    {
        var owner = _viewsService.GetCurrentOwner(true);
        var ofd = new FolderPickerOpenOptions();

        if (!string.IsNullOrWhiteSpace(_selectedFolder))
            ofd.SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(new Uri(_selectedFolder));
        else
            ofd.SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(new Uri(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify)));

        var result = await owner.StorageProvider.OpenFolderPickerAsync(ofd);
        if (result.Count > 0)
        {
            string? selectedFolder = result[0].Path.LocalPath;
            _selectedFolder = selectedFolder;
            return selectedFolder;
        }
        else
            return null;
    }

    /// <summary>
    /// Modeless browser (flags false, false). The method returns after Show, so disposal is done in
    /// the Closed handler rather than a finally block.
    /// </summary>
    public async Task ShowLayerObjectsWindow(int layerId)
    {
        try
        {
            var view = new LayerItemsV();
            var map = new LayerMapWrapper(_serviceProvider.GetService<ILogger<LayerMapWrapper>>()!, _serviceProvider);
            var tasksVM = _serviceProvider.GetRequiredService<TasksVM>();
            var data = new LayerItemsVM(layerId, _serviceProvider, map, _progressBarServiceFabric.CreateProgressBarService(), tasksVM, false, false);
            await data.Load(null, null);
            view.DataContext = data;
            view.Closed += (object? o, EventArgs e) =>
            {
                map.Dispose();
                view.Dispose();
                data.Dispose();
            };
            view.Show(_viewsService.GetCurrentOwner(true));
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Opens a single layer object editor as a modeless window that is shown without an owner. Data
    /// is loaded with the view before display, and the object's files are loaded only after the
    /// window has opened.
    /// </summary>
    public async Task OpenLayerObject(
        Layer layer,
        int layerObjectId,
        double[]? mapExtent = null,
        long? taskId = null
        )
    {
        try
        {
            var view = new LayerItemEditV();
            var map = new LayerMapEditWrapper(_serviceProvider);

            var data = new LayerItemEditVM(
                _serviceProvider,
                _progressBarServiceFabric.CreateProgressBarService(),
                map,
                layer,
                layerObjectId,
                mapExtent,
                taskId: taskId
                )
            ;

            var owner = _viewsService.GetCurrentOwner(true);

            await data.Load(view, null);
            view.DataContext = data;
            // The owner is captured before the window opens and is passed to FilesLoad together
            // with the new view.
            view.Opened += async (object? s, EventArgs o) => { await data.FilesLoad(owner, view); };
            // Disposal waits until the window closes, because the method returns while the editor
            // is still open.
            view.Closed += (object? o, EventArgs e) =>
            {
                map.Dispose();
                view.Dispose();
                data.Dispose();
            };
            view.Show();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Synchronous and modeless. This service is passed into the viewer's view-model, and the
    /// viewer window is shown without an owner.
    /// </summary>
    public void OpenImage(PhotoFileM openingImage, IEnumerable<PhotoFileM> images, IProcessService processService, List<string>? usageStat = null, LocationPoint? locationPoint = null)
    {
        try
        {
            new ImageViewerV() { DataContext = new ImageViewerVM(openingImage, images, usageStat, processService, _serviceProvider.GetService<ILogger<ImageViewerVM>>()!, this, locationPoint) }
                .Show();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Modal list of one layer's objects. Load receives the given object ids and optional filter,
    /// and the method returns nothing once the dialog closes.
    /// </summary>
    public async Task OpenLayerObjects(int layerId, IEnumerable<int> objectsIds, FilterParamM? filterParam = null)
    {
        var view = new LayerItemsV();
        var map = new LayerMapWrapper(_serviceProvider.GetService<ILogger<LayerMapWrapper>>()!, _serviceProvider);
        var owner = _viewsService.GetCurrentOwner(true);
        var tasksVM = _serviceProvider.GetRequiredService<TasksVM>();
        var data = new LayerItemsVM(layerId, _serviceProvider, map, _progressBarServiceFabric.CreateProgressBarService(), tasksVM, true, false);
        await data.Load(objectsIds, filterParam);
        view.DataContext = data;
        try
        {
            await view.ShowDialog(owner);
        }
        finally
        {
            map.Dispose();
            view.Dispose();
            data.Dispose();
        }
    }

    /// <summary>
    /// Выбор слоя и объекта карты
    /// </summary>
    /// <returns>Id слоя, свойства выбранного объекта</returns>
    public async Task<(int? LayerId, Dictionary<string, object>? LayerObjFieldsData)> GetSelectLayerObject()
    {
        // Two modal steps: first pick a layer, then an object in it through
        // SelectLayerObjectWindow. Cancelling the first step gives (null, null), and cancelling
        // the second gives (layer id, null).
        _logger.LogInformation("GetSelectLayerObject");
        var layers = _serviceProvider.GetService<IMapSurferLayersProvider>()!;
        var data = new SelectLayerDialogVM(layers);
        var view = new SelectLayerDialogV();
        view.DataContext = data;
        var owner = _viewsService.GetCurrentOwner(true);
        if (await view.ShowDialog<bool>(owner))
        {
            try
            {
                // If no layer is selected, the dereference here throws. The catch below then logs
                // it and the method falls through to (null, null).
                _logger.LogDebug($"GetSelectLayerObject Selected: {data.SelectedLayer!.ID}");
                var properties = await SelectLayerObjectWindow(data.SelectedLayer.ID);
                return (data.SelectedLayer.ID, properties);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetSelectLayerObject");
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Builds one file type named filterName. Example: "*.png|*.jpg" gives the patterns ["*.png",
    /// "*.jpg"], and a null defaultExt gives null Patterns.
    /// </summary>
    private List<FilePickerFileType> GetFilter(string? defaultExt, string filterName)
    {
        return new List<FilePickerFileType>()
            {
                new FilePickerFileType(filterName)
                {
                    Patterns = defaultExt is null ? null : defaultExt.Split("|").Where(w => w is not null).ToList()
                }
            };
    }

    /// <summary>
    /// Генерирует список локализованных кнопок
    /// </summary>
    private IEnumerable<ButtonDefinition> GetLocalizedButtonDefinitions(EMessageBoxButton button)
    {
        // IsDefault marks the button that Enter activates, and IsCancel marks the one that Escape
        // activates. YesNo has no cancel button. Any unlisted value falls back to a single OK
        // button.
        return button switch
        {
            EMessageBoxButton.OK => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("OK"), IsDefault = true, IsCancel = true }
            },
            
            EMessageBoxButton.YesNo => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("Yes"), IsDefault = true, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("No"), IsDefault = false, IsCancel = false }
            },
            
            EMessageBoxButton.OKCancel => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("OK"), IsDefault = true, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("Cancel"), IsDefault = false, IsCancel = true }
            },
            
            EMessageBoxButton.OkAbort => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("OK"), IsDefault = true, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("Abort"), IsDefault = false, IsCancel = true }
            },
            
            EMessageBoxButton.YesNoCancel => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("Yes"), IsDefault = true, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("No"), IsDefault = false, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("Cancel"), IsDefault = false, IsCancel = true }
            },
            
            EMessageBoxButton.YesNoAbort => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("Yes"), IsDefault = true, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("No"), IsDefault = false, IsCancel = false },
                new ButtonDefinition { Name = _ls.Loc("Abort"), IsDefault = false, IsCancel = true }
            },
            
            _ => new List<ButtonDefinition>
            {
                new ButtonDefinition { Name = _ls.Loc("OK"), IsDefault = true, IsCancel = true }
            }
        };
    }

    /// <summary>
    /// Парсит локализованный результат в EMessageBoxResult
    /// </summary>
    private EMessageBoxResult ParseLocalizedMessageBoxResult(string? localizedResult)
    {
        // The map is rebuilt on each call from the current localized captions. Its collection
        // initializer calls Add, which throws on a duplicate key, so the five localized captions
        // must be distinct.
        var resultMapping = new Dictionary<string, EMessageBoxResult>
        {
            { _ls.Loc("OK"), EMessageBoxResult.OK },
            { _ls.Loc("Yes"), EMessageBoxResult.Yes },
            { _ls.Loc("No"), EMessageBoxResult.No },
            { _ls.Loc("Abort"), EMessageBoxResult.Abort },
            { _ls.Loc("Cancel"), EMessageBoxResult.Cancel }
        };

        // Example: a click on the localized "Cancel" caption gives Cancel. A null or unrecognised
        // caption gives None.
        return localizedResult != null && resultMapping.TryGetValue(localizedResult, out var result) 
            ? result 
            : EMessageBoxResult.None;
    }
}
