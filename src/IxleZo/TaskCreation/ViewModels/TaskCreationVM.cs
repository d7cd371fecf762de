using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskCreation.Views;
using IxleZo.TaskEdit.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using FileType = CerebellumRestLib.Models.Enums.FileType;

namespace IxleZo.TaskCreation.ViewModels;

/// <summary>
/// The create-task dialog: metadata, custom fields, files and the map point of a new task. Load
/// prepares the parts (and, for a subtask, asks what to copy from the parent); CreateCmd checks
/// the input, creates the task on the server and joins its files to it.
/// </summary>
internal class TaskCreationVM : ViewModelBase, IDisposable
{
    private readonly ILogger<TaskCreationVM> _logger;
    private readonly ILocalizationService _ls;
    private readonly IAppDictionariesService _dictionariesService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ITasksServiceV2 _tasksService;
    private readonly IAttachmentsService _attachmentsService;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly ITaskFileCacheService _taskFileCacheService;
    private IWindowOwner _windowOwner;
    private Action<int>? _createTask;
    private TaskUnit? _parentTask;
    private TaskFieldsVisibleManager _taskFieldsManager;
    private bool _isTemplate;
    private bool _isCreating;
    private IDisposable? _workTypeSubscription;

    public TaskCreationVM(ILogger<TaskCreationVM> logger, ILocalizationService ls, IAppDictionariesService dictionariesService,
        ICurrentUserProvider currentUserProvider, ITasksServiceV2 tasksService, IAttachmentsService attachmentsService,
        IDialogOpenService dialogOpenService, ITaskFileCacheService taskFileCacheService, TaskCreationMetadataVM metadataVM, TaskCreationFilesVM filesVM,
        TaskCreationCustomFieldsVM customFieldsVM, TaskCreationMapVM mapVM)
    {
        _logger = logger;
        _ls = ls;
        _dictionariesService = dictionariesService;
        _currentUserProvider = currentUserProvider;
        _tasksService = tasksService;
        _attachmentsService = attachmentsService;
        _dialogOpenService = dialogOpenService;
        _taskFileCacheService = taskFileCacheService;
        MetadataVM = metadataVM;
        FilesVM = filesVM;
        CustomFieldsVM = customFieldsVM;
        MapVM = mapVM;

        CreateCmd = ReactiveCommand.CreateFromTask<Window>(Create, this.WhenAnyValue(w => w.IsCreating, w => !w));
        CancelCmd = ReactiveCommand.Create<Window>(w => w?.Close(false));
    }

    public TaskCreationMetadataVM MetadataVM { get; }

    public TaskCreationFilesVM FilesVM { get; }

    public TaskCreationCustomFieldsVM CustomFieldsVM { get; }

    public TaskCreationMapVM MapVM { get; }

    public TaskFieldsVisibleManager TaskFieldsManager => _taskFieldsManager;

    public bool IsTemplate => _isTemplate;

    /// <summary>True once the task was created.</summary>
    public bool Result { get; private set; }

    public bool IsCreating
    {
        get => _isCreating;
        private set => this.RaiseAndSetIfChanged(ref _isCreating, value);
    }

    public ReactiveCommand<Window, Unit> CreateCmd { get; }

    public ReactiveCommand<Window, Unit> CancelCmd { get; }

    public Task Load(bool isTemplate, IWindowOwner windowOwner) => Load(isTemplate, windowOwner, true);

    /// <summary>
    /// Prepares the dialog. A parent task makes the new task its subtask: the user is asked what to
    /// copy from it (parent files of the kinds offered only when copyFiles is set). A copy task
    /// is copied whole without a question (a schedule's template).
    /// </summary>
    public async Task Load(bool isTemplate, IWindowOwner windowOwner, bool copyFiles, Action<int>? createTask = null,
        int? createdOrgId = null, TaskUnit? parentTask = null, TaskUnit? copyTask = null)
    {
        _isTemplate = isTemplate;
        _windowOwner = windowOwner;
        _createTask = createTask;
        _parentTask = parentTask;

        var roleId = (int)_currentUserProvider.GetCurrentUser().Role;
        _taskFieldsManager = new TaskFieldsVisibleManager(_dictionariesService.GetFieldsAll(), roleId);
        this.RaisePropertyChanged(nameof(TaskFieldsManager));

        FilesVM.Load(windowOwner);
        await CustomFieldsVM.Load();
        await MetadataVM.Load(SetCustomFieldValue, (x, y) => MapVM.SetMapPoint(x, y), windowOwner, _taskFieldsManager, createdOrgId, parentTask);

        // The custom fields shown follow the chosen work type.
        CustomFieldsVM.SetVisible(roleId, MetadataVM.SelectedWorkType?.Id);
        _workTypeSubscription = MetadataVM.WhenAnyValue(w => w.SelectedWorkType)
            .Subscribe(workType => CustomFieldsVM.SetVisible(roleId, workType?.Id));

        if (copyTask is not null)
        {
            await CopyFromTask(copyTask, new ParentCopyQuestionVM(false, false));
        }
        else if (parentTask is not null)
        {
            var question = new ParentCopyQuestionVM(false, copyFiles);
            var view = new ParentCopyQuestionV { DataContext = question };
            // The dialog itself is not shown yet, so the question is put over the window in front.
            if (await view.ShowDialog<bool>(_dialogOpenService.GetActiveWindow()))
            {
                await CopyFromTask(parentTask, question);
            }
        }
    }

    /// <summary>
    /// The object a task is created for (from a layer object): its values fill the metadata as the
    /// service-object settings map them. Without a layer or values nothing changes.
    /// </summary>
    public void SetServiceObjectValues(Layer? layer, Dictionary<string, object>? values)
    {
        if (layer is null || values is null)
        {
            return;
        }

        MetadataVM.SetServiceObjectValues(layer, values);
    }

    public void Dispose()
    {
        _workTypeSubscription?.Dispose();
        MapVM.Dispose();
    }

    /// <summary>
    /// Puts a text into the custom field with the given id; returns the field's error for it, or
    /// null.
    /// </summary>
    private string? SetCustomFieldValue(int fieldId, string value)
    {
        var field = CustomFieldsVM.CustomFields.FirstOrDefault(w => w is not GroupCustomFieldValueM && w.CustomField.Id == fieldId);
        if (field is null)
        {
            return null;
        }

        field.Value = field.ConvertValue(value);
        return field["Value"];
    }

    /// <summary>Copies the parts of a task that the question marks into the new task.</summary>
    private async Task CopyFromTask(TaskUnit source, ParentCopyQuestionVM question)
    {
        if (question.Title)
        {
            MetadataVM.Title = source.Title;
        }

        if (question.Text)
        {
            MetadataVM.Text = source.Text;
        }

        if (question.Priority)
        {
            MetadataVM.SelectedPriority = MetadataVM.Priorites.FirstOrDefault(w => w.Id == source.PriorityId) ?? MetadataVM.SelectedPriority;
        }

        if (question.WorkType)
        {
            MetadataVM.SelectedWorkType = MetadataVM.WorkTypes.FirstOrDefault(w => w.Id == source.WorkTypeId) ?? MetadataVM.SelectedWorkType;
        }

        if (question.PerformerOrganization && source.AssignedTo.HasValue)
        {
            MetadataVM.SelectedOrganisation = MetadataVM.AvailableOrganisations.FirstOrDefault(w => w.Id == source.AssignedTo.Value) ?? MetadataVM.SelectedOrganisation;
        }

        if (question.Performer && source.AssignedToUser.HasValue)
        {
            MetadataVM.SelectedPerformer = MetadataVM.AvailablePerformers.FirstOrDefault(w => w.Id == source.AssignedToUser.Value) ?? MetadataVM.SelectedPerformer;
        }

        if (question.Location && source.Longitude.HasValue && source.Latitude.HasValue)
        {
            MapVM.SetMapPoint(source.Longitude.Value, source.Latitude.Value);
        }

        if (question.ServiceObject && source.ServiceObjectId.HasValue && source.ServiceObjectLayerId.HasValue)
        {
            MetadataVM.LayerObjectM = new IxleZo.Controls.LayerObjectSearch.Models.LayerObjectSearchM
            {
                Id = Convert.ToInt32(source.ServiceObjectId.Value),
                LayerId = Convert.ToInt32(source.ServiceObjectLayerId.Value),
                LayerName = source.ServiceObjectLayerTitle,
                Title = source.ServiceObjectTitle,
            };
        }

        if (question.CustomFields && source.CustomFieldDictionary is not null)
        {
            foreach (var field in CustomFieldsVM.CustomFields.Where(w => w is not GroupCustomFieldValueM))
            {
                if (source.CustomFieldDictionary.TryGetValue(field.CustomField.NameTranslit, out var stored) && stored?.Value is not null)
                {
                    await field.SetInitValue(field.ConvertValue(stored.Value), null);
                }
            }
        }

        if (question.CopyFiles is not null && source.Attachments is not null)
        {
            await CopyFiles(source, question.CopyFiles.Where(w => w.IsCopyed).Select(w => w.FileType).ToList());
        }
    }

    /// <summary>The source task's files of the chosen kinds are fetched and added to the new task's files.</summary>
    private async Task CopyFiles(TaskUnit source, List<FileType> fileTypes)
    {
        foreach (var entry in source.Attachments.Where(w => fileTypes.Contains(w.FileType)))
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), $"{entry.Id}_{entry.Name}");
                await using (var stream = await _taskFileCacheService.GetTaskFileStream(new TaskFileInfoM
                             {
                                 Id = entry.Id,
                                 SystemName = entry.FileName,
                                 FileType = entry.FileType
                             }, null, null))
                await using (var file = File.Create(path))
                {
                    await stream.CopyToAsync(file);
                }

                FilesVM.AddFile(path, FileType.FILE, entry);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in CopyFiles");
            }
        }
    }

    /// <summary>
    /// Returns the first reason why the task can't be created, or null: the metadata's rules,
    /// then each visible custom field's own check, then the files' groups.
    /// </summary>
    internal string? IsValid() =>
        MetadataVM.IsValid()
        ?? CustomFieldsVM.IsValid()
        ?? FilesVM.IsValid(MetadataVM.SelectedWorkType);

    private async Task Create(Window window)
    {
        var error = IsValid();
        if (error is not null)
        {
            await _dialogOpenService.Show(error, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Warning, window);
            return;
        }

        IsCreating = true;
        try
        {
            var point = MapVM.TaskPoint;
            var create = new TaskCreate
            {
                Title = MetadataVM.Title,
                Text = MetadataVM.Text,
                TaskDate = MetadataVM.IssueDate.GetUnixTime(),
                Deadline = MetadataVM.Deadline.GetUnixTime(),
                PriorityId = MetadataVM.SelectedPriority?.Id,
                WorkTypeId = MetadataVM.SelectedWorkType?.Id,
                ContractId = MetadataVM.SelectedContract?.Id,
                ParentId = MetadataVM.ParentTaskId,
                ServiceObjectId = MetadataVM.LayerObjectM?.Id,
                ServiceObjectLayerId = MetadataVM.LayerObjectM?.LayerId,
                Point = point.HasValue ? new[] { point.Value.X, point.Value.Y } : null,
                Fields = CustomFieldsVM.GetCustomFields() ?? new Dictionary<string, CustomFieldValue>(),
            };

            if (MetadataVM.IsGlobalUser && MetadataVM.SelectedCreatorOrganisation is not null)
            {
                create.OrganizationId = MetadataVM.SelectedCreatorOrganisation.Id;
            }

            if (MetadataVM.SelectedOrganisation is not null)
            {
                // A task given to an organisation starts in the "assigned" stage, as the batch
                // creation does it.
                create.StatusId = 2;
                create.AssignedOrganizationId = MetadataVM.SelectedOrganisation.Id;
                create.AssignedUserId = MetadataVM.SelectedPerformer?.Id;
            }

            var created = await _tasksService.AddTask(create);
            await AttachFiles(created.Id);

            if (_isTemplate)
            {
                await _tasksService.EditTask(created.Id, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit { IsTemplate = true });
            }

            Result = true;
            _createTask?.Invoke(created.Id);
            window?.Close(true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in Create");
            await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>
    /// Sends the files of the dialog and of its file fields to the server and joins them to the
    /// new task; the chosen main photo becomes the task's main photo.
    /// </summary>
    private async Task AttachFiles(int taskId)
    {
        var files = FilesVM.GetAttachments().Cast<FileModel>().ToList();
        var mainPhotoIndex = FilesVM.Photos.ToList().FindIndex(w => w.IsMainPhoto);

        foreach (var local in CustomFieldsVM.GetLocalCustomFieldFiles().Where(w => File.Exists(w.FilePath)))
        {
            files.Add(new FileModel
            {
                FileInfo = new FileInfo(local.FilePath),
                FileType = local.Type,
                AttachmentInfo = local.Guid,
                StickerId = local.Group?.Id > 0 ? local.Group.Id : null,
            });
        }

        if (!files.Any())
        {
            return;
        }

        var attachments = (await _attachmentsService.UploadFiles(files.ToArray(), null, CancellationToken.None)).ToList();
        await _attachmentsService.AssignAttachments(taskId, attachments);

        if (mainPhotoIndex > 0)
        {
            await _tasksService.EditTask(taskId, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit { PhotoMain = mainPhotoIndex });
        }
    }
}
