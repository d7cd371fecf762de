/*
 * Drives a dialog that applies one chosen set of changes to many tasks at once: deadline, stadium,
 * organisation, performer, stage, work type, priority and ticked custom fields. Each change is
 * switched on with a NeedChange flag and given a value through the matching Selected property,
 * while the setters of SelectedOrg, SelectedWorkType and NeedChangeWorkType rebuild the
 * organisation and performer lists. Load must be awaited before CustomFields is read, because it
 * builds the custom-field list and the observable property behind it. Save closes the window and
 * runs BatchUpdate, which walks the tasks in order: CheckOnErrors checks rights and records skips,
 * GetTaskForUpdate builds a patch, and the task service sends it. A summary or error dialog
 * follows, then the task list is reloaded and a FilterChange event is raised.
 */
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Extensions;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.AppEvents;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.OrganizationsManager;
using DesktopCoreLib.Services.PerformersManager;
using DesktopCoreLib.Services.PublicOrgUseServices;
using DesktopCoreLib.Services.TimeService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleZo.Controls.BatchEdit.ViewModels
{
    using TaskEdit = CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit;
    internal class BatchEditVM : ViewModelBase
    {
        /// <summary>
        /// Tasks to edit, iterated in order by BatchUpdate; if any of them is a template,
        /// DeadlineIsActive and StageIsActive turn false, and each task gets its capability rights
        /// replaced during the run.
        /// </summary>
        private readonly List<TaskM> _tasks;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ITasksServiceV2 _taskService;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly ILocalizationService _ls;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private readonly ICapabilitiesHelper _capabilitiesHelper;
        private readonly IAppEvents _appEvents;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly IProgressBarService _progresHelper;
        private readonly ITasksVM _tasksVM;
        private readonly ITimeService _timeService;
        private readonly ILogger<BatchEditVM> _logger;
        private readonly IWindowOwner _windowOwner;
        private readonly IPublicOrgUseServices _publicOrgUseServices;
        private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;
        private readonly IPerformersManager _performersManager;
        private readonly IOrganizationsManager _organizationsManager;
        /// <summary>
        /// Values chosen in the dialog; each is applied only while its NeedChange flag is on, and
        /// most are sent only to tasks whose current value differs.
        /// </summary>
        private DateTime? _selectedDeadLine;
        /// <summary>
        /// Full organisation list from LoadOrgs, fixed after loading; AvailableOrganisations is the
        /// subset currently offered.
        /// </summary>
        private IEnumerable<OrgM> _organizations;
        private IEnumerable<PerformerM> _performers;
        private List<WorkTypeM> _workTypes = new List<WorkTypeM>();
        private StadiumM _selectedStadium;
        private PerformerM _selectedPerformer;
        private StageM _selectedStage;
        private OrgM _selectedOrg;
        private WorkTypeM _selectedWorkType;
        private PriorityM _selectedPriority;
        /// <summary>
        /// Every eligible custom field wrapped with a check box, built once in SetCustomFields;
        /// CustomFields exposes the part that matches SelectedWorkType.
        /// </summary>
        private List<Checkable<CustomFieldValueM>> _allCustomFields;
        /// <summary>
        /// Null until SetCustomFields runs, so reading CustomFields before Load throws
        /// NullReferenceException.
        /// </summary>
        private ObservableAsPropertyHelper<IEnumerable<Checkable<CustomFieldValueM>>> _searchCustomFields;
        /// <summary>
        /// One opt-in switch per editable attribute; CanSave, CheckOnErrors and GetTaskForUpdate
        /// ignore an attribute whose flag is off.
        /// </summary>
        private bool _needChangeStatus;
        private bool _needChangePerformer;
        private bool _needChangeOrg;
        private bool _needChangeStadium;
        private bool _needChangeDeadline;
        private bool _needChangePriority;
        private bool _needChangeWorkType;
        /// <summary>
        /// Its value carries no meaning: it is negated on every custom-field tick or value change
        /// so the WhenAny in GetCanSave sees a change and re-runs CanSave.
        /// </summary>
        private bool _hasCheckedCustomField;
        private ICommand _saveCmd;
        private ICommand _cancelCmd;

        /// <summary>
        /// Custom fields are not built here; the caller has to await Load afterwards.
        /// </summary>
        public BatchEditVM(
            List<TaskM> tasks,
            IAppDictionariesService modelDictionariesProvider,
            ICurrentUserProvider currentUserProvider,
            ILogger<BatchEditVM> logger,
            ILocalizationService localizationService,
            ICerebellumConfigurationProvider configurationProvider,
            ICapabilitiesHelper capabilitiesHelper,
            IDialogOpenService dialogOpenService,
            IProgressBarService progresHelper,
            ITasksVM tasksVM,
            ITimeService timeService,
            ITasksServiceV2 taskService,
            IAppEvents appEvents,
            ICustomFieldValueModelFabric customFieldValueModelFabric,
            IWindowOwner windowOwner,
            IPublicOrgUseServices publicOrgUseServices,
            IPerformersManager performersManager,
            IOrganizationsManager organizationsManager)
        {
            _tasks = tasks;
            _modelDictionariesProvider = modelDictionariesProvider;
            _tasksVM = tasksVM;
            _taskService = taskService;
            _currentUserProvider = currentUserProvider;
            _ls = localizationService;
            _configurationProvider = configurationProvider;
            _capabilitiesHelper = capabilitiesHelper;
            _dialogOpenService = dialogOpenService;
            _progresHelper = progresHelper;
            _appEvents = appEvents;
            _timeService = timeService;
            _logger = logger;
            _windowOwner = windowOwner;
            _publicOrgUseServices = publicOrgUseServices;
            _customFieldValueModelFabric = customFieldValueModelFabric;
            _performersManager = performersManager;
            _organizationsManager = organizationsManager;

            // Both collections must exist before LoadOrgs, which fills AvailableOrganisations and,
            // through the SelectedOrg setter, clears and fills AvailablePerformers.
            AvailableOrganisations = new ObservableCollection<OrgM>();
            AvailablePerformers = new ObservableCollection<PerformerM>();
            LoadOrgs();
            LoadWorkTypes();
        }

        /// <summary>
        /// Read-only aliases of the flags, raised by the flag setters and used by the save path.
        /// </summary>
        public bool CanAssignStage => NeedChangeStatus;
        public bool CanChangeStadium => NeedChangeStadium;
        public bool CanAssignOrg => NeedChangeOrg;
        /// <summary>
        /// Needs NeedChangeOrg as well, because performers are only loaded for the selected
        /// organisation.
        /// </summary>
        public bool CanAssignPerformer => NeedChangeOrg && NeedChangePerformer;
        public bool DeadlineIsActive => !_tasks.Any(task => task.IsTemplate);
        public bool StageIsActive => !_tasks.Any(task => task.IsTemplate);
        public ObservableCollection<WorkTypeM> WorkTypes { get; private set; }
        public ObservableCollection<OrgM> AvailableOrganisations { get; private set; }
        public ObservableCollection<PerformerM> AvailablePerformers { get; private set; }
        /// <summary>
        /// Each read queries the dictionary service and builds a new list.
        /// </summary>
        public List<StageM> Stages => _modelDictionariesProvider.GetStages().ToList();
        public List<StadiumM> Stadiums => _modelDictionariesProvider.GetStadiums().ToList();
        public List<PriorityM> Priorities => _modelDictionariesProvider.GetPriorities().ToList();

        public DateTime? SelectedDeadLine
        {
            get => _selectedDeadLine;
            set => this.OnPropertyChanged(ref _selectedDeadLine, value, () => SelectedDeadLine);
        }

        public StadiumM SelectedStadium
        {
            get => _selectedStadium;
            set => this.OnPropertyChanged(ref _selectedStadium, value, () => SelectedStadium);
        }

        public PerformerM SelectedPerformer
        {
            get => _selectedPerformer;
            set => this.OnPropertyChanged(ref _selectedPerformer, value, () => SelectedPerformer);
        }

        public StageM SelectedStage
        {
            get => _selectedStage;
            set => this.OnPropertyChanged(ref _selectedStage, value, () => SelectedStage);
        }

        public OrgM SelectedOrg
        {
            get => _selectedOrg;
            set
            {
                // Reloading performers drops the current performer unless one with the same Id
                // exists in the new organisation, and then the work-type filter is applied to what
                // was loaded.
                this.OnPropertyChanged(ref _selectedOrg, value, () => SelectedOrg);
                LoadPerformers(value);
                SetPerformersAvailability();
                // With exactly one performer left, that performer is selected without user action.
                if (AvailablePerformers.Count() == 1)
                {
                    SelectedPerformer = AvailablePerformers.FirstOrDefault();
                    this.RaisePropertyChanged(nameof(SelectedPerformer));
                }
            }
        }

        public WorkTypeM SelectedWorkType
        {
            get => _selectedWorkType;
            set
            {
                this.OnPropertyChanged(ref _selectedWorkType, value, () => SelectedWorkType);
                // A new work type can make the selected organisation unavailable and clear it, so
                // performers are reloaded for whatever organisation remains. Through the
                // observable built in SetCustomFields it also changes which custom fields are
                // listed.
                SetOrganisationsAvailability();
                LoadPerformers(_selectedOrg);
                SetPerformersAvailability();

                if (AvailablePerformers.Count() == 1)
                {
                    SelectedPerformer = AvailablePerformers.FirstOrDefault();
                    this.RaisePropertyChanged(nameof(SelectedPerformer));
                }
            }
        }

        public PriorityM SelectedPriority
        {
            get => _selectedPriority;
            set => this.OnPropertyChanged(ref _selectedPriority, value, () => SelectedPriority);
        }

        public bool NeedChangeStatus
        {
            get => _needChangeStatus;
            set
            {
                // The dependent Can property is raised here because it is computed and has no
                // setter of its own.
                this.OnPropertyChanged(ref _needChangeStatus, value, () => NeedChangeStatus);
                this.OnPropertyChanged(() => CanAssignStage);
            }
        }

        public bool NeedChangeStadium
        {
            get => _needChangeStadium;
            set
            {
                this.OnPropertyChanged(ref _needChangeStadium, value, () => NeedChangeStadium);
                this.OnPropertyChanged(() => CanChangeStadium);
            }
        }

        public bool NeedChangeOrg
        {
            get => _needChangeOrg;
            set
            {
                // Toggling this flag changes both CanAssignOrg and CanAssignPerformer, so both are
                // raised.
                this.OnPropertyChanged(ref _needChangeOrg, value, () => NeedChangeOrg);
                this.OnPropertyChanged(() => CanAssignOrg);
                this.OnPropertyChanged(() => CanAssignPerformer);
            }
        }
    
        public bool NeedChangePerformer
        {
            get => _needChangePerformer;
            set
            {
                this.OnPropertyChanged(ref _needChangePerformer, value, () => NeedChangePerformer);
                this.OnPropertyChanged(() => CanAssignPerformer);
            }
        }
    
        public bool NeedChangeDeadline
        {
            get => _needChangeDeadline;
            set => this.OnPropertyChanged(ref _needChangeDeadline, value, () => NeedChangeDeadline);
        }

        public bool NeedChangePriority
        {
            get => _needChangePriority;
            set => this.OnPropertyChanged(ref _needChangePriority, value, () => NeedChangePriority);
        }
    
        public bool NeedChangeWorkType
        {
            get => _needChangeWorkType;
            set
            {
                // Only while this flag is on does SelectedWorkType restrict organisations and
                // performers; switching it rebuilds both lists with or without that restriction.
                this.OnPropertyChanged(ref _needChangeWorkType, value, () => NeedChangeWorkType);
                SetOrganisationsAvailability();
                LoadPerformers(_selectedOrg);
                SetPerformersAvailability();
            }
        }

        /// <summary>
        /// Count of tasks in the batch.
        /// </summary>
        public int TasksCount => _tasks.Count;

        /// <summary>
        /// The value is a deferred filter over _allCustomFields, evaluated again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<Checkable<CustomFieldValueM>> CustomFields => _searchCustomFields.Value;

        private bool HasCheckedCustomField
        {
            get => _hasCheckedCustomField;
            set => this.OnPropertyChanged(ref _hasCheckedCustomField, value, () => HasCheckedCustomField);
        }

        /// <summary>
        /// Must be awaited after construction and before CanSave, Save or the view read
        /// CustomFields.
        /// </summary>
        public async Task Load()
        {
            await SetCustomFields(_customFieldValueModelFabric);
        }

        /// <summary>
        /// Created on first access; its enabled state follows GetCanSave, and the window passed as
        /// parameter is the one Save closes.
        /// </summary>
        public ICommand SaveCmd => _saveCmd ?? (_saveCmd = ReactiveCommand.CreateFromTask<Window>(Save, GetCanSave()));

        private IObservable<bool> GetCanSave()
        {
            // Any change of the listed properties re-runs CanSave, and the selector ignores the
            // incoming values because CanSave reads the properties itself. NeedChangePriority is
            // watched by a second WhenAny merged in, so toggling it also re-evaluates.
            return this.WhenAny(
                w => w.NeedChangeDeadline,
                w => w.SelectedDeadLine,
                w => w.NeedChangeStadium,
                w => w.SelectedStadium,
                w => w.NeedChangeOrg,
                w => w.SelectedOrg,
                w => w.NeedChangeStatus,
                w => w.SelectedStage,
                w => w.NeedChangeWorkType,
                w => w.SelectedWorkType,
                w => w.SelectedPriority,
                w => w.HasCheckedCustomField,
                (_, _, _, _, _, _, _, _, _, _, _, _) =>
                {
                    return CanSave();
                }).Merge(this.WhenAny(w => w.NeedChangePriority, _ => CanSave()));
        }

        private bool CanSave()
        {
            // The main rule is that every enabled change has a value and at least one change is
            // enabled; when either part fails, only the custom fields can still allow saving.
            if ((NeedChangeDeadline && !SelectedDeadLine.HasValue)
            || (NeedChangeStadium && SelectedStadium == null)
            || (NeedChangeOrg && SelectedOrg == null)
            || (NeedChangeStatus && SelectedStage == null)
            || (NeedChangeWorkType && SelectedWorkType == null)
            || (NeedChangePriority && SelectedPriority == null)
            || (!NeedChangeDeadline && !NeedChangeStadium && !NeedChangeOrg && !NeedChangeStatus && !NeedChangeWorkType && !NeedChangePriority))
            {
                // Example: no flags on and one ticked field whose Error is empty or whitespace
                // gives true; if that Error holds text, or no field is ticked, the result is
                // false.
                return CustomFields.Any(w => w.IsChecked && string.IsNullOrWhiteSpace(w.Data.Error));
            }

            // Every enabled change has a value, so saving is allowed regardless of the custom
            // fields.
            return true;
        }

        private async Task Save(Window window)
        {
            if (!CanSave()) return;

            _logger.LogInformation("Save changes");
            // The window is closed with true before the update starts, so the dialogs shown during
            // and after BatchUpdate take their parent from IWindowOwner.
            window.Close(true);
            await BatchUpdate();
            // Runs after BatchUpdate has shown its summary, so the reloaded list includes the
            // saved edits.
            await _tasksVM.ReloadTasks(true);
            _appEvents.CreateEvent("FilterChange");
        }

        public ICommand CancelCmd => _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create<Window>(Close));

        private void Close(Window window)
        {
            // Closes with false, where Save closes with true.
            window.Close(false);
        }

        private void LoadWorkTypes()
        {
            Configuration config = _configurationProvider.GetCerebellumConfigSynchronously();
            // With UseCustomWorkTypesSort on, entries sort by OrderKey and the ThenBy key is the
            // same empty string, so ties keep source order; with it off, the OrderBy key is always
            // 0 and the order comes from TypeName alone.
            var infos = _modelDictionariesProvider.GetWorkTypes()
                 .OrderBy(x => config.DesktopTasks.UseCustomWorkTypesSort ? x.OrderKey : 0)
                 .ThenBy(x => config.DesktopTasks.UseCustomWorkTypesSort ? string.Empty : x.TypeName)
                 .ToArray();

            // WorkTypes gets a new instance and its setter raises nothing, so the raise after the
            // loop is what tells bindings about it.
            WorkTypes = new ObservableCollection<WorkTypeM>();
            foreach (WorkTypeM info in infos)
            {
                _workTypes.Add(info);
                WorkTypes.Add(info);
            }

            this.RaisePropertyChanged(nameof(WorkTypes));
        }

        private void WorkTypeFilter()
        {
            foreach (WorkTypeM info in _workTypes)
            {
                if (info.ForAll)
                {
                    WorkTypes.AddSortItem(info, (w, x) => w.TypeName.CompareTo(x.TypeName) > 0);
                }
                else
                {
                    bool condition = true;
                    if (SelectedOrg != null)
                    {
                        condition = info.AvailableOrganisationIds.Contains(SelectedOrg.Id);
                    }

                    if (condition)
                    {

                        WorkTypes.AddSortItem(info, (w, x) => string.Compare(w.TypeName, x.TypeName) > 0);
                    }
                    else
                    {
                        WorkTypes.Remove(info);
                    }
                }
            }

            this.RaisePropertyChanged(nameof(WorkTypes));
        }

        private void LoadOrgs(int? createdOrgId = null)
        {
            // When this returns false, public organisations are dropped from both branches below.
            bool useClientOrgs = _publicOrgUseServices.GetOrgAllowAssignTasks();
            User user = _currentUserProvider.GetCurrentUser();

            // Managers and employees are limited to organisations whose Id is among their
            // workgroup Ids.
            if ((user.Role == UserRole.manager) || (user.Role == UserRole.employee))
            {
                _organizations = _modelDictionariesProvider.GetOrganisationModels()
                    .Where(w => (useClientOrgs || !w.IsPublic) && user.WorkgroupIds.Contains(w.Id)).ToList();
            }
            else
            {
                // Every other role sees all organisations that pass the public check.
                _organizations = _modelDictionariesProvider.GetOrganisationModels()
                    .Where(w => useClientOrgs || !w.IsPublic).ToList();
            }
            foreach (OrgM org in _organizations)
            {
                AvailableOrganisations.Add(org);
            }

            // The user's default assigned organisation is preselected only if it passed the filter
            // above; otherwise SelectedOrg stays null.
            CurrentUserInfo currUserInfo = _modelDictionariesProvider.GetCurrentUserInfo();
            if (currUserInfo.DefaultAssignedOrganizationId is not null)
            {
                OrgM org = AvailableOrganisations.FirstOrDefault(w => w.Id == currUserInfo.DefaultAssignedOrganizationId.Value);
                if (org is not null)
                {
                    SelectedOrg = org;
                    LoadPerformers(SelectedOrg);
                    SetPerformersAvailability();
                }
            }
            this.RaisePropertyChanged(nameof(AvailableOrganisations));
        }

        /// <summary>
        /// Checks the full _organizations list, not only what is shown, so organisations removed
        /// earlier return once they fit again.
        /// </summary>
        private void SetOrganisationsAvailability()
        {
            foreach (OrgM org in _organizations)
            {
                // The work type is passed only while NeedChangeWorkType is on; with null the
                // manager decides availability without a work type.
                bool isAvailable = _organizationsManager.SetOrganisationAvailability(NeedChangeWorkType ? SelectedWorkType : null, org);
                // Clearing the selection through the setter also empties the performer list, since
                // LoadPerformers returns early on a null organisation.
                if (SelectedOrg?.Id == org.Id && !isAvailable)
                {
                    SelectedOrg = null;
                    this.RaisePropertyChanged(nameof(SelectedOrg));
                }

                if (isAvailable)
                {
                    AvailableOrganisations.AddSortItem(org, (w, x) => string.Compare(w.OrgName, x.OrgName) > 0);
                }
                else
                {
                    AvailableOrganisations.Remove(org);
                }
            }

            this.RaisePropertyChanged(nameof(AvailableOrganisations));
        }

        private void SetPerformersAvailability()
        {
            // Only performers already loaded for the current organisation are checked, so a
            // removed one returns only after LoadPerformers rebuilds the list. The ToList copy
            // lets the loop change AvailablePerformers while iterating.
            foreach (PerformerM performer in AvailablePerformers.ToList())
            {
                // As with organisations, the work type counts only while NeedChangeWorkType is on.
                bool isAvailable = _performersManager.SetPerformersAvailability(NeedChangeWorkType ? SelectedWorkType : null, performer);
                if (SelectedPerformer?.Id == performer.Id && !isAvailable)
                {
                    SelectedPerformer = null;
                    this.RaisePropertyChanged(nameof(SelectedPerformer));
                }

                if (isAvailable)
                {
                    AvailablePerformers.AddSortItem(performer, (w, x) => string.Compare(w.FIO, x.FIO) > 0);
                }
                else
                {
                    AvailablePerformers.Remove(performer);
                }
            }

            this.RaisePropertyChanged(nameof(AvailablePerformers));
        }

        private async Task SetCustomFields(ICustomFieldValueModelFabric customFieldValueModelFabric)
        {
            _allCustomFields = new List<Checkable<CustomFieldValueM>>();
            // Hidden fields and fields of geometry, composite or file format are left out.
            foreach (CustomFieldM customField in _modelDictionariesProvider.GetCustomFields()
                     .Where(w => w.IsVisible && !w.Format.Equals("geometry") && !w.Format.Equals("composite") && !w.Format.Equals("file")))
            {
                // Fields that are neither for all nor tied to any work type are left out as well.
                if (customField.IsForAll || customField.NewsTypeIds.Any())
                {
                    CustomFieldValueM data = customFieldValueModelFabric.CreateCustomFieldValueModel(customField);
                    // Fields the factory returns no model for are skipped.
                    if (data == null) continue;

                    if (customField.Format == "composite")
                    {
                        if (!customField.Subfields.Any(w => w.IsVisible)) continue;
                    }

                    // Editing a value re-runs CanSave through the toggle; ticking or unticking
                    // does the same through the Checkable callback below.
                    data.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(CustomFieldValueM.Value))
                        {
                            HasCheckedCustomField = !HasCheckedCustomField;
                        }
                    };

                    // Each field starts from its own conversion of an empty string, with null as
                    // the second argument.
                    await data.SetInitValue(data.ConvertValue(string.Empty), null);
                    // Added unticked, so nothing is sent for a field until the user ticks it.
                    _allCustomFields.Add(new Checkable<CustomFieldValueM>(data, false, _ =>
                    {
                        HasCheckedCustomField = !HasCheckedCustomField;
                    }));
                }
            }

            // ToProperty starts from the full list; each later SelectedWorkType change yields a
            // newly filtered sequence delivered on the main thread scheduler.
            _searchCustomFields = this.WhenAnyValue(x => x.SelectedWorkType)
                .Select(GetCustomFields)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, nameof(CustomFields), _allCustomFields);
        }

        /// <summary>
        /// Tasks are edited one after another, each request awaited before the next task.
        /// </summary>
        private async Task BatchUpdate()
        {
            // The token source goes to the progress entry, and the loop reads it before each edit.
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            UserTask taskDescription = new UserTask(_progresHelper, _ls.Localize("BatchEditTaskTitle"), cancelTokenSource);
            var errorList = new StringBuilder();
            int errorCount = 0;
            int processedCount = 0;
            // Used as the denominator of the progress fraction.
            int totalCount = _tasks.Count;

            try
            {
                _progresHelper.AddUserTask(taskDescription);
                taskDescription.Progress = 0;
                foreach (TaskM task in _tasks)
                {
                    _logger.LogDebug($"Update task = '{task.Id}'");
                    // A task failing a rights check is listed and skipped without any request.
                    if (CheckOnErrors(task, errorList, ref errorCount))
                    {
                        continue;
                    }

                    // Cancellation is seen only after the next task's rights check, so that task
                    // may still be recorded as skipped, but no further edit is sent.
                    if (cancelTokenSource.IsCancellationRequested) break;
                    TaskEdit taskPatch = GetTaskForUpdate(task);
                    try
                    {
                        // The stadium goes in a second request with only Stage set, and only when
                        // it differs; its Id is cast to TaskConfirmedType. If the first request
                        // succeeds and the second throws, the task counts as an error although its
                        // other fields were saved.
                        await _taskService.EditTask(task.Id, taskPatch);
                        if (NeedChangeStadium && SelectedStadium != null && task.IdStadium != SelectedStadium.Id)
                        {
                            await _taskService.EditTask(task.Id, new TaskEdit { Stage = (TaskConfirmedType)SelectedStadium.Id });
                        }

                        processedCount++;
                        // Skipped and edited tasks count alike. Example: 10 tasks, 2 skipped, 3
                        // edited gives 0.5 after the third edit. The value changes only here, so
                        // skips alone do not move it.
                        taskDescription.Progress = (double)(processedCount + errorCount) / totalCount;
                        _logger.LogDebug($"Update task '{task.Id}' complited!");
                    }
                    catch (CerebellumRestLib.Helpers.WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        // A 502 or 504 response ends the whole run after one message: this task
                        // and all later ones are neither edited nor counted, and the summary below
                        // still follows.
                        await _dialogOpenService.Show(ex.Message, _ls.Loc("BatchEditUpdateError"), EMessageBoxButton.OK, EMessageBoxImage.Error, _windowOwner.GetWindow());
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and listed, and the loop goes on with the
                        // next task.
                        _logger.LogError(ex, "Error in BatchUpdate");
                        AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditUpdateError")}: {ex.Message}");
                        Interlocked.Increment(ref errorCount);
                    }
                }
            }
            finally
            {
                // Removes the progress entry even when the loop throws.
                _progresHelper.RemoveUserTask(taskDescription);
            }
            

            // When nothing was skipped or failed an information box is shown; otherwise the
            // collected error lines are shown together with the counts.
            string logText = GetLogText(errorCount, processedCount);
            if (errorCount == 0)
            {
                await _dialogOpenService.Show(logText, _ls.Loc("BatchEditTaskTitle"), EMessageBoxButton.OK, EMessageBoxImage.Information, _windowOwner.GetWindow());
            }
            else
            {
                await _dialogOpenService.ShowErrors(_windowOwner.GetWindow(), errorList.ToString(), _ls.Loc("BatchEditTaskTitle"), logText);
            }
        }

        private string GetLogText(int errorCount, int processedCount)
        {
            // Example: 7 updated and 2 skipped gives the updated line, the skipped line and the
            // list heading; with both zero the text is empty.
            var log = new StringBuilder();
            if (processedCount > 0)
            {
                log.AppendLine($"{_ls.Loc("BatchEditTotalUpdated")}: {processedCount}.");
            }

            if (errorCount > 0)
            {
                log.AppendLine($"{_ls.Loc("BatchEditTotalSkipped")}: {errorCount}.");
                log.AppendLine(_ls.Loc("BatchEditSkippedList"));
            }

            // Trimming the newline characters removes the line break AppendLine left after the
            // last line.
            return log.ToString().TrimEnd(Environment.NewLine.ToCharArray());
        }

        private static void AddErrorConcurrent(StringBuilder sb, string error)
        {
            // Appends are serialised by locking the builder itself; every error line goes through
            // this method.
            lock(sb)
            {
                sb.AppendLine(error);
            }
        }

        private TaskEdit GetTaskForUpdate(TaskM task)
        {
            _logger.LogDebug($"GetTaskForUpdate: {task.Id}");
            // Members are set only where the chosen value differs from the task's; the deadline is
            // the exception and is set whenever chosen and editable.
            var taskPatch = new TaskEdit();
            // Example: task assigned to user 5 and selection 8 sets AssignedUserId to 8; no
            // selection with a task that has a user sets 0; selection 5 leaves it unset.
            if (CanAssignPerformer)
            {
                _logger.LogDebug("Set performer");
                if (SelectedPerformer != null && task.IdAssignedUser != SelectedPerformer.Id)
                {
                    taskPatch.AssignedUserId = SelectedPerformer.Id;
                }
                else if (SelectedPerformer == null && task.IdAssignedUser.HasValue)
                {
                    taskPatch.AssignedUserId = 0;
                }
            }

            // A null SelectedOrg leaves the organisation unset in the patch, unlike the performer
            // case above.
            if (CanAssignOrg)
            {
                _logger.LogDebug("Set assign user");
                if (SelectedOrg != null && task.IdAssignedOrg != SelectedOrg.Id)
                {
                    taskPatch.AssignedOrganizationId = SelectedOrg.Id;
                }
            }

            if (CanAssignStage)
            {
                _logger.LogDebug("Set assign state");
                if (SelectedStage != null && task.IdStage != SelectedStage.Id)
                {
                    taskPatch.StatusId = SelectedStage.Id;
                }
            }

            if (NeedChangeDeadline)
            {
                // CanEdit comes from the rights CheckOnErrors stored on the task just before, so
                // that call has to run first for each task.
                if (SelectedDeadLine.HasValue && task.CapsRights.CanEdit)
                {
                    // GetUnixTime turns the chosen DateTime into the Unix time the patch carries.
                    taskPatch.Deadline = SelectedDeadLine.GetUnixTime()!;
                }
            }

            if (NeedChangeWorkType)
            {
                _logger.LogDebug("Set work type");
                if (SelectedWorkType != null && task.IdWorkType != SelectedWorkType.Id)
                {
                    taskPatch.WorkTypeId = SelectedWorkType.Id;
                }
            }

            if (NeedChangePriority)
            {
                _logger.LogDebug("Set priority");
                if (SelectedPriority != null && task.IdPriority != SelectedPriority.Id)
                {
                    taskPatch.PriorityId = SelectedPriority.Id;
                }
            }

            // Fields stays unset when no custom field is ticked.
            if (CustomFields.Any(w => w.IsChecked))
            {
                var roleId = (int)_currentUserProvider.GetCurrentUser().Role;
                // Only checked fields that are visible for the task's work type (the new one when
                // this patch changes it) and the user's role are sent, so different tasks may get
                // different field sets. ToDictionary throws if two entries share a key.
                taskPatch.Fields = CustomFields
                    .Where(w => w.IsChecked && w.Data.CustomField.IsVisibleCalc(taskPatch.WorkTypeId ?? task.IdWorkType, roleId))
                    .Select(x => x.Data.CustomEntry)
                    .ToDictionary(w => w.Key, w => new CustomFieldValue(w.Value.FieldId, w.Value.Value));
            }

            return taskPatch;
        }

        /// <summary>
        /// Returns true at the first failed check, adding one line and one count, so a task with
        /// several problems lists only the first. It also stores the fetched rights on the task for
        /// GetTaskForUpdate.
        /// </summary>
        private bool CheckOnErrors(TaskM task, StringBuilder errorList, ref int errorCount)
        {
            // With no rights map the task is skipped before any other check.
            Dictionary<string, bool> rights = _capabilitiesHelper.TaskUnitCapability(task.GetModel());
            if (rights == null)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorRights")}.");
                errorCount++;
                return true;
            }

            task.SetCapsRights(new CapabilityRights(rights));
            // Each check below runs only for changes that are switched on; a task lacking rights
            // for a switched-off change is not affected.
            if (CanAssignPerformer && !task.CapsRights.CanAssignUser)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorPerformer")}.");
                errorCount++;
                return true;
            }

            if (CanAssignOrg && !task.CapsRights.CanAssignOrganisation)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorOrganisation")}.");
                errorCount++;
                return true;
            }

            if (CanAssignStage && !task.CapsRights.CanAssignStage)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorStage")}.");
                errorCount++;
                return true;
            }
            if (CanChangeStadium && !task.CapsRights.CanChangeStadium)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorStadium")}.");
                errorCount++;
                return true;
            }

            if (NeedChangeDeadline)
            {
                // The deadline must be set, not before the current time from ITimeService and not
                // before the task was created; for example a deadline one hour ago is rejected
                // even for an editable task.
                if (!task.CapsRights.CanEdit || (!SelectedDeadLine.HasValue || SelectedDeadLine.Value < _timeService.Now || SelectedDeadLine.Value < task.CreateDate))
                {
                    AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorDeadline")}.");
                    errorCount++;
                    return true;
                }
            }

            if (NeedChangeWorkType && !task.CapsRights.CanUpdateWorkType)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorWorkType")}.");
                errorCount++;
                return true;
            }

            if (NeedChangePriority && !task.CapsRights.CanUpdatePriority)
            {
                AddErrorConcurrent(errorList, $"{task.TaskNomer} | {_ls.Loc("BatchEditErrorPriority")}.");
                Interlocked.Increment(ref errorCount);
                return true;
            }

            return false;
        }

        private void LoadPerformers(OrgM org)
        {
            // Always clears the list and SelectedPerformer first, so a null organisation leaves
            // both empty.
            _logger.LogDebug($"{nameof(LoadPerformers)}. Org: {org?.Id}");
            // The previous choice is kept so the same performer, matched by Id, can be reselected
            // in the new list.
            PerformerM selected = SelectedPerformer;
            AvailablePerformers.Clear();
            SelectedPerformer = null;
            if (org is null) return;

            // Users other than heads of department and specialists get performers only for their
            // own department or an organisation whose workgroup is one of theirs; otherwise the
            // list stays empty.
            if (_currentUserProvider.GetCurrentUser().Role != UserRole.HeadOfDepartment && _currentUserProvider.GetCurrentUser().Role != UserRole.Specialist)
            {
                if (org.Id != _currentUserProvider.GetCurrentUser().DepartamentId && !_currentUserProvider.GetCurrentUser().WorkgroupIds.Any(w => w == org.Organization.WorkgroupId))
                {
                    return;
                }
            }

            IEnumerable<DepUser>? performers = _modelDictionariesProvider.GetDepUsers(org.Id);
            // A null result from GetDepUsers also leaves the list empty.
            if (performers is null) return;
            foreach (DepUser performer in performers)
            {
                AvailablePerformers.Add(new PerformerM(performer));
            }

            // If the previous performer is not in this organisation, SelectedPerformer ends as
            // null.
            if (AvailablePerformers.Count > 0 && selected != null)
            {
                SelectedPerformer = AvailablePerformers.FirstOrDefault(x => x.Id == selected.Id);
                this.RaisePropertyChanged(nameof(SelectedPerformer));
            }

            this.RaisePropertyChanged(nameof(AvailablePerformers));
        }

        private IEnumerable<Checkable<CustomFieldValueM>> GetCustomFields(WorkTypeM workTypeM)
        {
            // With no work type every field is listed; otherwise a field is listed when marked for
            // all or tied to that work type.
            return _allCustomFields.Where(item =>
            {
                if (workTypeM is null) return true; 
                if (item is null) return false;
                if (item?.Data.CustomField.IsForAll == true) return true;
                if (item is null) return false;
                // Example: work type Id 7 keeps a field whose NewsTypeIds are 3 and 7 and hides
                // one with only 3.
                return item.Data.CustomField.NewsTypeIds.Any(w => w == workTypeM.Id);
            });
        }
    }
}
