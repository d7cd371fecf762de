using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.RelatedTasks.ViewModels;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.TaskEdit.ViewModels
{
    /// <summary>
    /// The editor of one task: its fields (shown by work type through TaskFieldsManager), custom
    /// fields, map, files, comments, related tasks, related tables and service-object info.
    /// Load fills the parts; SaveCmd sends the changed fields to the task server.
    /// </summary>
    internal class TaskEditVM : ViewModelBase, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<TaskEditVM> _logger;
        private readonly ILocalizationService _ls;
        private readonly IAppDictionariesService _dictionariesService;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly ITasksServiceV2 _tasksService;
        private readonly IAttachmentsService _attachmentsService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly IWindowOwner _owner;
        private readonly IProgressBarService _progressBarService;
        private readonly Func<bool, TaskM, Task>? _savedAction;
        private readonly CapabilityRights _caps;
        private readonly ITabControlIndexService _tabControlIndexService;

        private TaskFieldsVisibleManager _taskFieldsManager;
        private ServiceObjectInfoVM? _serviceObjectInfoVM;
        private RelatedTablesVM? _relatedTablesDataVM;
        private PriorityM? _selectedPriority;
        private WorkTypeM? _selectedWorkType;
        private StageM? _selectedStage;
        private OrgM? _selectedOrganisation;
        private PerformerM? _selectedPerformer;
        private bool _isChanged;
        private bool _pointChanged;
        private bool _loading;
        private bool _saved;

        public TaskEditVM(IServiceProvider serviceProvider, TaskM task, IWindowOwner owner, IProgressBarService progressBarService,
            double? scale = null, Func<bool, TaskM, Task>? savedAction = null, Action<int>? reloadFiles = null)
        {
            _serviceProvider = serviceProvider;
            Task = task;
            _owner = owner;
            _progressBarService = progressBarService;
            _savedAction = savedAction;
            _logger = serviceProvider.GetRequiredService<ILogger<TaskEditVM>>();
            _ls = serviceProvider.GetRequiredService<ILocalizationService>();
            _dictionariesService = serviceProvider.GetRequiredService<IAppDictionariesService>();
            _currentUserProvider = serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _tasksService = serviceProvider.GetRequiredService<ITasksServiceV2>();
            _attachmentsService = serviceProvider.GetRequiredService<IAttachmentsService>();
            _dialogOpenService = serviceProvider.GetRequiredService<IDialogOpenService>();
            _tabControlIndexService = serviceProvider.GetRequiredService<ITabControlIndexService>();

            // The rights are the server's answer for this task; the parts below all use them.
            _caps = new CapabilityRights(serviceProvider.GetRequiredService<ICapabilitiesHelper>().TaskUnitCapability(task.GetModel()));
            task.SetCapsRights(_caps);

            var roleId = (int)_currentUserProvider.GetCurrentUser().Role;
            _taskFieldsManager = new TaskFieldsVisibleManager(_dictionariesService.GetFieldsAll(), roleId);

            CommentsVM = new CommentsVM(task, serviceProvider);
            FilesVM = new TaskEditFilesVM(serviceProvider, task, _caps, reloadFiles ?? (_ => { }));
            MapVM = serviceProvider.GetRequiredService<TaskEditMapVM>();
            RelatedTasksVM = new RelatedTasksVM(task, serviceProvider.GetRequiredService<ITaskModelFabric>(), _ls, _dictionariesService,
                _dialogOpenService, serviceProvider.GetRequiredService<ILogger<RelatedTasksVM>>(), true, _caps, _tasksService,
                serviceProvider.GetRequiredService<ITimerServiceFabric>(), serviceProvider.GetRequiredService<ICapabilitiesHelper>(),
                progressBarService, owner, serviceProvider.GetRequiredService<TasksVM>());

            Priorities = new ObservableCollection<PriorityM>(_dictionariesService.GetPriorities().OrderBy(w => w.Name));
            WorkTypes = new ObservableCollection<WorkTypeM>(_dictionariesService.GetWorkTypes().OrderBy(w => w.TypeName));
            Stages = new ObservableCollection<StageM>(_dictionariesService.GetStages().Where(w => w.IsVisible || w.Id == task.IdStage));
            Organisations = new ObservableCollection<OrgM>(_dictionariesService.GetOrganisationModels().OrderBy(w => w.OrgName));
            Performers = new ObservableCollection<PerformerM>();

            SaveCmd = ReactiveCommand.CreateFromTask(Save, this.WhenAnyValue(w => w.IsChanged, w => w && (_caps.CanEdit || _caps.CanUpdate)));
            CancelCmd = ReactiveCommand.CreateFromTask(Cancel, this.WhenAnyValue(w => w.IsChanged));
        }

        #region Properties

        public TaskM Task { get; }

        public int Id => Task.Id;

        public long TaskNomer => Task.TaskNomer;

        public CapabilityRights Caps => _caps;

        /// <summary>True once something of the task was saved, or its files or comments changed.</summary>
        public bool HasChange => _saved || FilesVM.HasChange || CommentsVM.HasChange || RelatedTasksVM.HasChange;

        /// <summary>True while edited fields are not saved yet.</summary>
        public bool IsChanged
        {
            get => _isChanged;
            private set => this.RaiseAndSetIfChanged(ref _isChanged, value);
        }

        public TaskFieldsVisibleManager TaskFieldsManager => _taskFieldsManager;

        /// <summary>The tab shown, kept for the next task opened.</summary>
        public int SelectedTabIndex
        {
            get => _tabControlIndexService.GetTabIndex();
            set
            {
                _tabControlIndexService.SetTabIndex(value);
                this.RaisePropertyChanged();
            }
        }

        public CommentsVM CommentsVM { get; }

        public TaskEditFilesVM FilesVM { get; }

        public TaskEditMapVM MapVM { get; }

        public RelatedTasksVM RelatedTasksVM { get; }

        public RelatedTablesVM? RelatedTablesDataVM
        {
            get => _relatedTablesDataVM;
            private set => this.RaiseAndSetIfChanged(ref _relatedTablesDataVM, value);
        }

        public ServiceObjectInfoVM? ServiceObjectInfoVM
        {
            get => _serviceObjectInfoVM;
            private set => this.RaiseAndSetIfChanged(ref _serviceObjectInfoVM, value);
        }

        public bool HasServiceObject => Task.ServiceObjectId.HasValue && Task.ServiceObjectLayerId.HasValue;

        public ObservableCollection<PriorityM> Priorities { get; }

        public ObservableCollection<WorkTypeM> WorkTypes { get; }

        public ObservableCollection<StageM> Stages { get; }

        public ObservableCollection<OrgM> Organisations { get; }

        public ObservableCollection<PerformerM> Performers { get; }

        public string Title
        {
            get => Task.Title;
            set
            {
                Task.Title = value;
                this.RaisePropertyChanged();
                SetChanged();
            }
        }

        public string? Text
        {
            get => Task.Text;
            set
            {
                Task.Text = value;
                this.RaisePropertyChanged();
                SetChanged();
            }
        }

        public DateTime? DeadLine
        {
            get => Task.DeadLine;
            set
            {
                Task.DeadLine = value;
                this.RaisePropertyChanged();
                SetChanged();
            }
        }

        public PriorityM? SelectedPriority
        {
            get => _selectedPriority;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedPriority, value);
                SetChanged();
            }
        }

        public WorkTypeM? SelectedWorkType
        {
            get => _selectedWorkType;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedWorkType, value);
                // The form and the custom fields follow the work type at once, before the save.
                _taskFieldsManager.SetWorkType(value?.Id);
                Task.SetVisibleCustomFields(value?.Id, _caps);
                SetChanged();
            }
        }

        public StageM? SelectedStage
        {
            get => _selectedStage;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedStage, value);
                SetChanged();
            }
        }

        public OrgM? SelectedOrganisation
        {
            get => _selectedOrganisation;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedOrganisation, value);
                LoadPerformers();
                SetChanged();
            }
        }

        public PerformerM? SelectedPerformer
        {
            get => _selectedPerformer;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedPerformer, value);
                SetChanged();
            }
        }

        public bool CanEdit => _caps.CanEdit || _caps.CanUpdate;

        public ReactiveCommand<Unit, Unit> SaveCmd { get; }

        public ReactiveCommand<Unit, Unit> CancelCmd { get; }

        #endregion

        #region Public methods

        public async Task Load()
        {
            _logger.LogDebug("Load task {TaskId}", Task.Id);
            _loading = true;
            try
            {
                await LoadFields();

                FilesVM.Init(_owner, _progressBarService);
                await FilesVM.Load();
                MapVM.Load(Task, FilesVM, _owner, _progressBarService, () =>
                {
                    _pointChanged = true;
                    SetChanged();
                });
                await CommentsVM.Load(_owner, _progressBarService);
                await RelatedTasksVM.Load();

                await LoadServiceObject();
            }
            finally
            {
                _loading = false;
            }
        }

        public void Dispose()
        {
            CommentsVM.Dispose();
            MapVM.Dispose();
        }

        #endregion

        #region Private methods

        /// <summary>Fills the choices and the custom fields from the task as stored.</summary>
        private async Task LoadFields()
        {
            _loading = true;
            _isChanged = false;
            _pointChanged = false;
            this.RaisePropertyChanged(nameof(IsChanged));

            _selectedPriority = Priorities.FirstOrDefault(w => w.Id == Task.IdPriority);
            _selectedWorkType = WorkTypes.FirstOrDefault(w => w.Id == Task.IdWorkType);
            _selectedStage = Stages.FirstOrDefault(w => w.Id == Task.IdStage);
            _selectedOrganisation = Organisations.FirstOrDefault(w => w.Id == Task.IdAssignedOrg);
            LoadPerformers();
            _selectedPerformer = Performers.FirstOrDefault(w => w.Id == Task.IdAssignedUser);

            _taskFieldsManager.SetWorkType(Task.IdWorkType);
            Task.SetChangeNotificationAction(_ => SetChanged());
            await Task.SetCustomFields(false, _caps, Task.IdWorkType);
            Task.SetVisibleCustomFields(Task.IdWorkType, _caps);

            foreach (var name in new[] { nameof(Title), nameof(Text), nameof(DeadLine), nameof(SelectedPriority), nameof(SelectedWorkType),
                         nameof(SelectedStage), nameof(SelectedOrganisation), nameof(SelectedPerformer), nameof(HasServiceObject) })
            {
                this.RaisePropertyChanged(name);
            }

            _loading = false;
        }

        private void LoadPerformers()
        {
            Performers.Clear();
            if (_selectedOrganisation is null)
            {
                return;
            }

            foreach (var user in _dictionariesService.GetDepUsers(_selectedOrganisation.Id))
            {
                Performers.Add(new PerformerM(user));
            }

            if (_selectedPerformer is not null && Performers.All(w => w.Id != _selectedPerformer.Id))
            {
                SelectedPerformer = null;
            }
        }

        private async Task LoadServiceObject()
        {
            ServiceObjectInfoVM = null;
            RelatedTablesDataVM = null;
            if (!HasServiceObject)
            {
                return;
            }

            try
            {
                var layersService = _serviceProvider.GetRequiredService<ILayersService>();
                var layer = await layersService.GetLayerById(Convert.ToInt32(Task.ServiceObjectLayerId));
                var layerObject = await layersService.GetLayerObject(layer.Id, Task.ServiceObjectId!.Value, Task.Id);
                if (layerObject is null)
                {
                    return;
                }

                var info = new ServiceObjectInfoVM(_serviceProvider, layer, layerObject, Task.Id);
                await info.ParceDictionary();
                ServiceObjectInfoVM = info;

                var related = new RelatedTablesVM(Task.GetModel(), _dialogOpenService, _ls,
                    _serviceProvider.GetRequiredService<IMapSurferLayersProvider>(), layersService);
                await related.Load();
                RelatedTablesDataVM = related;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in LoadServiceObject");
            }
        }

        private void SetChanged()
        {
            if (!_loading)
            {
                IsChanged = true;
            }
        }

        /// <summary>
        /// Returns the first reason why the task can't be saved, or null: the title must be set and
        /// every visible custom field must pass its own check (a required field must be filled).
        /// </summary>
        internal string? IsValid()
        {
            var titleError = Task[nameof(TaskM.Title)];
            if (titleError is not null)
            {
                return titleError;
            }

            foreach (var field in Task.CustomFields.Where(w => w.IsVisible && w is not GroupCustomFieldValueM))
            {
                var error = field["Value"];
                if (!string.IsNullOrEmpty(error))
                {
                    return $"{field.CustomField.NameRus}: {error}";
                }
            }

            return null;
        }

        private async Task Save()
        {
            var error = IsValid();
            if (error is not null)
            {
                await _dialogOpenService.Show(error, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Warning, _owner.GetWindow());
                return;
            }

            var userTask = new UserTask(_progressBarService, _ls["SavingProcess"]);
            _progressBarService.AddUserTask(userTask);
            try
            {
                var model = Task.GetModel();
                var edit = new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit
                {
                    Title = Task.Title,
                    Text = Task.Text,
                    Deadline = Task.DeadLine.GetUnixTime(),
                    WorkTypeId = SelectedWorkType?.Id,
                    PriorityId = SelectedPriority?.Id,
                    Fields = Task.GetUpdateFields(),
                };

                if (SelectedStage is not null && SelectedStage.Id != model.StatusId)
                {
                    edit.StatusId = SelectedStage.Id;
                }

                if (SelectedOrganisation is not null && SelectedOrganisation.Id != model.AssignedTo)
                {
                    edit.AssignedOrganizationId = SelectedOrganisation.Id;
                }

                if (SelectedPerformer?.Id != model.AssignedToUser)
                {
                    // 0 clears the performer, as the batch editor sends it.
                    edit.AssignedUserId = SelectedPerformer?.Id ?? 0;
                }

                var point = MapVM.MapControlWrap?.GetMapPoint();
                if (_pointChanged && point.HasValue)
                {
                    edit.Point = new[] { point.Value.X, point.Value.Y };
                }

                await UploadCustomFieldFiles();

                var saved = await _tasksService.EditTask(Task.Id, edit);
                Task.UpdateModel(saved);

                _saved = true;
                await LoadFields();
                MapVM.ReloadGeometryCustomFields();

                if (_savedAction is not null)
                {
                    await _savedAction(true, Task);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in Save");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _owner.GetWindow());
            }
            finally
            {
                _progressBarService.RemoveUserTask(userTask);
            }
        }

        /// <summary>
        /// Files put into file fields are sent to the server and joined to the task; the field's
        /// value names each of them by its guid.
        /// </summary>
        private async Task UploadCustomFieldFiles()
        {
            var localFiles = Task.GetChangedCustomFieldFiles().LocalnCustomFieldFiles.Where(w => !w.Uploaded).ToList();
            if (!localFiles.Any())
            {
                return;
            }

            var models = localFiles.Select(w => new CerebellumRestLib.Queries.FileModel
            {
                FileInfo = new FileInfo(w.FilePath),
                FileType = w.Type,
                AttachmentInfo = w.Guid,
                StickerId = w.Group?.Id > 0 ? w.Group.Id : null,
            }).ToArray();

            var attachments = (await _attachmentsService.UploadFiles(models, null, CancellationToken.None)).ToList();
            await _attachmentsService.AssignAttachments(Task.Id, attachments);

            for (var i = 0; i < localFiles.Count && i < attachments.Count; i++)
            {
                localFiles[i].RemoteFileName = attachments[i].FileName;
                localFiles[i].Uploaded = true;
            }
        }

        /// <summary>Drops the unsaved edits: the task is read again from the server.</summary>
        private async Task Cancel()
        {
            try
            {
                var stored = await _tasksService.GetTask(Task.Id);
                Task.UpdateModel(stored);
                await LoadFields();
                MapVM.ReloadGeometryCustomFields();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in Cancel");
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _owner.GetWindow());
            }
        }

        #endregion
    }
}
