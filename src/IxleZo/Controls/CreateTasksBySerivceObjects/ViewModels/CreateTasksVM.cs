/*
 * Builds the dialog that creates one task for each selected service object of a map layer, using a
 * single set of form values. The constructor resolves services and copies the object ids. Load
 * must be awaited next: it reads the configuration, fills the organisation, work type, contract
 * and priority lists, applies configured defaults, and reads the layer's field mapping. The
 * selection setters then cascade, so picking a work type or an organisation re-filters the other
 * lists and the performers. CreateCmd posts a task for each remaining id, drops the ids that
 * succeeded, and either closes the window or keeps the failed ids for a retry.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Extensions;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.TaskEdit.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.OrganizationsManager;
using DesktopCoreLib.Services.PerformersManager;
using DesktopCoreLib.Services.PublicOrgUseServices;
using DesktopCoreLib.Services.TimeService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Text;
using System.Threading.Tasks;
using WebException = ActiveMapLayersRestAPI.Helpers.WebException;

using UserRole = CerebellumRestLib.Models.Enums.UserRole;

namespace IxleZo.Controls.CreateTasksBySerivceObjects.ViewModels
{
    internal class CreateTasksVM : ViewModelBase
    {
        #region private fields

        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private readonly ITasksServiceV2 _taskService;
        private readonly ITimeService _timeService;
        private readonly ILogger<CreateTasksVM> _logger;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _ls;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly ICapabilitiesHelper _capabilityService;
        private readonly IProgressBarService _progressBarService;
        private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;
        private readonly IPerformersManager _performersManager;
        private readonly IOrganizationsManager _organizationsManager;
        private readonly IPublicOrgUseServices _publicOrgUseServices;
        private readonly Layer _layer;
        /// <summary>
        /// Holds the object ids still to be turned into tasks; Create removes the ids that
        /// succeeded, so a retry after partial failure only resends the failed ones.
        /// </summary>
        private readonly List<int> _objIds;

        private readonly TaskFieldsVisibleManager _taskFieldsManager;

        private Configuration _configuration;
        private ServiceObjects _serviceObjectsMapping;
        private CapabilityRights _rights;

        private DateTime? _deadline;
        private DateTime _issueDate;
        private string _text;
        private string _title;
        private PriorityM _selectedPriority;
        private WorkTypeM _selectedWorkType;
        private OrgM _selectedCreatorOrganisation;
        private OrgM _selectedOrganisation;
        private PerformerM _selectedPerformer;
        private ObservableCollection<Contract> _contracts;
        private Contract _selectedContract;
        /// <summary>
        /// Stays null until Load finds a mapping for this layer; ReloadCustomFields reads it with a
        /// null-conditional for that reason.
        /// </summary>
        private IEnumerable<FieldsMapping> _customFieldsMapping;
        /// <summary>
        /// Full lists behind CreateOrganisations and AvailableOrganisations; the availability
        /// methods add entries from these lists to the visible collections or remove them.
        /// </summary>
        private IEnumerable<OrgM> _createdOrganizations;
        private IEnumerable<OrgM> _organizations;
        /// <summary>
        /// Every work type admitted in LoadWorkTypes; WorkTypes is the visible subset that
        /// WorkTypeFilter rebuilds from this list.
        /// </summary>
        private List<WorkTypeM> _workTypes;
        private bool _titleRequired;
        private bool _priorityRequired;
        private bool _workTypeRequired;
        private bool _textExistMapping;
        private string _canCreateText;

        private ReactiveCommand<Window, Unit> _createCmd;
        private ReactiveCommand<Window, Unit> _cancelCmd;

        #endregion private fields

        #region public fields

        /// <summary>
        /// Set once near the end of Load; it is false only when a work type is already chosen, the
        /// field manager hides it, and the layer mapping does not supply the type.
        /// </summary>
        public bool IsVisibleWorkType { get; private set; }

        public TaskFieldsVisibleManager TaskFieldsManager => _taskFieldsManager;

        #endregion public fields

        #region public properity

        public Layer Layer => _layer;

        /// <summary>
        /// Counts the ids not yet created, so after a partial failure it shows how many are left;
        /// Create raises its change notification.
        /// </summary>
        public int ObjectCount => _objIds.Count();

        /// <summary>
        /// Admin and Client users have to pick a creator organisation themselves, and only for them
        /// is OrganizationId sent on each task.
        /// </summary>
        public bool IsGlobalUser => _currentUserProvider.GetCurrentUser().Role is UserRole.Admin or UserRole.Client;
        
        public CapabilityRights Rights => _rights;

        public IEnumerable<PriorityM> Priorites { get; private set; }

        public ObservableCollection<WorkTypeM> WorkTypes { get; private set; }

        public ObservableCollection<OrgM> AvailableOrganisations { get; private set; }

        public ObservableCollection<OrgM> CreateOrganisations { get; private set; }

        public ObservableCollection<PerformerM> AvailablePerformers { get; }

        public string Title
        {
            get => _title;

            set => this.OnPropertyChanged(ref _title, value);
        }

        public string Text
        {
            get => _text;

            set => this.OnPropertyChanged(ref _text, value);
        }

        public DateTime IssueDate
        {
            get => _issueDate;
            set => this.OnPropertyChanged(ref _issueDate, value);
        }

        public DateTime? Deadline
        {
            get => _deadline;
            set => this.OnPropertyChanged(ref _deadline, value);
        }

        public PriorityM SelectedPriority
        {
            get => _selectedPriority;
            set => this.OnPropertyChanged(ref _selectedPriority, value);
        }

        public WorkTypeM SelectedWorkType
        {
            get => _selectedWorkType;

            set
            {
                // The backing field is stored first, because every call below reads
                // _selectedWorkType or SelectedWorkType. SetOrganisationsAvailability can clear
                // SelectedOrganisation, and that runs its own setter, before the performers are
                // reloaded for whichever organisation is still selected. Custom field visibility
                // is then recomputed for the role and the new type.
                this.OnPropertyChanged(ref _selectedWorkType, value);
                _taskFieldsManager.SetWorkType(_selectedWorkType?.Id);
                SetOrganisationsAvailability();
                SetCreationOrganisationsAvailability();
                LoadPerformers(_selectedOrganisation);
                SetPerformersAvailability();
                SetVisible((int)_currentUserProvider.GetCurrentUser().Role, SelectedWorkType?.Id);
                // When exactly one performer remains after filtering, that performer is selected
                // automatically.
                if (AvailablePerformers.Count == 1)
                {
                    SelectedPerformer = AvailablePerformers.FirstOrDefault();
                    this.RaisePropertyChanged(nameof(SelectedPerformer));
                }
            }
        }

        public OrgM SelectedCreatorOrganisation
        {
            get => _selectedCreatorOrganisation;

            set
            {
                // A new creator organisation narrows the assignee organisations to its cluster and
                // filters the work types by the organisations they allow.
                this.OnPropertyChanged(ref _selectedCreatorOrganisation, value);
                SetOrganisationsAvailability();
                WorkTypeFilter();
            }
        }

        public OrgM SelectedOrganisation
        {
            get => _selectedOrganisation;

            set
            {
                // A new assignee organisation narrows the creator organisations to its cluster,
                // filters the work types, and reloads the performers from that organisation's
                // users. The current performer is kept only if the reload finds the same id.
                this.OnPropertyChanged(ref _selectedOrganisation, value);
                SetCreationOrganisationsAvailability();
                WorkTypeFilter();
                LoadPerformers(_selectedOrganisation);
                SetPerformersAvailability();
                if (AvailablePerformers.Count == 1)
                {
                    SelectedPerformer = AvailablePerformers.FirstOrDefault();
                    this.RaisePropertyChanged(nameof(SelectedPerformer));
                }
            }
        }

        public PerformerM SelectedPerformer
        {
            get => _selectedPerformer;

            set => this.OnPropertyChanged(ref _selectedPerformer, value);
        }

        public bool TitleRequired
        {
            get => _titleRequired;

            set => this.OnPropertyChanged(ref _titleRequired, value);
        }

        public bool PriorityRequired
        {
            get => _priorityRequired;

            set => this.OnPropertyChanged(ref _priorityRequired, value);
        }

        public bool WorkTypeRequired
        {
            get => _workTypeRequired;

            set => this.OnPropertyChanged(ref _workTypeRequired, value);
        }

        public bool TextExistMapping
        {
            get => _textExistMapping;

            set => this.OnPropertyChanged(ref _textExistMapping, value);
        }

        public IProgressBarService ProgressBarService => _progressBarService;

        public ObservableCollection<Contract> Contracts => _contracts;

        public Contract SelectedContract
        {
            get => _selectedContract;

            set => this.OnPropertyChanged(ref _selectedContract, value);
        }

        public ObservableCollection<CustomFieldValueM> CustomFields { get; }

        public string CanCreateText
        {
            get => _canCreateText;

            set => this.OnPropertyChanged(ref _canCreateText, value);
        }

        #endregion public properity

        #region commands

        public ReactiveCommand<Window, Unit> CreateCmd
        {
            get
            {
                // Built lazily on first access. WhenAny re-runs CanCreate whenever one of the nine
                // listed properties changes, and its result enables or disables the command.
                // Custom field edits are not among them, so Create calls CanCreate again before it
                // does anything.
                return _createCmd = _createCmd ?? ReactiveCommand.CreateFromTask<Window>(Create, this.WhenAny(w => w.PriorityRequired, w => w.SelectedPriority, w => w.WorkTypeRequired, w => w.SelectedWorkType, 
                    w => w.TitleRequired, w => w.Title,
                    w => w.IsGlobalUser, w => w.SelectedCreatorOrganisation, w => w.SelectedContract, (_, _, _, _, _, _, _, _, _) => CanCreate()));
            }
        }

        /// <summary>
        /// Checks the rules in a fixed order and stops at the first one that fails, so
        /// CanCreateText only ever names one problem; it is set to an empty string when every rule
        /// passes.
        /// </summary>
        private bool CanCreate()
        {
            if (PriorityRequired && SelectedPriority == null)
            {
                CanCreateText = _ls["TaskPriorityRequired"];
                return false;
            }

            if (WorkTypeRequired && SelectedWorkType == null)
            {
                CanCreateText = _ls["TaskWorkTypeRequired"];
                return false;
            }
            if (TitleRequired && string.IsNullOrWhiteSpace(Title))
            {
                CanCreateText = _ls["TaskTitleIsRequired"];
                return false;
            }

            if (IsGlobalUser && SelectedCreatorOrganisation == null)
            {
                CanCreateText = _ls["TaskCreatorOrgRequired"];
                return false;
            }

            if (!IsValidContract())
            {
                CanCreateText = _ls["TaskTypeOrObjectIncorrecByContract"];
                return false;
            }
            if (!IsValidCustomFields())
            {
                CanCreateText = _ls["TaskCreatorCustomFieldRequired"];
                return false;
            }
            CanCreateText = "";
            return true;
        }
        /// <summary>
        /// A contract with no groups, or no contract at all, accepts any work type. Otherwise one
        /// group has to accept it: a group with no types, no selected work type, or a group listing
        /// the selected type's id all count. For example, groups with types {3,5} accept work type
        /// 5 and reject work type 7.
        /// </summary>
        private bool IsValidContract()
        {
            if (WorkTypeRequired &&  SelectedWorkType == null)
            {
                return false;
            }
            if (SelectedContract == null)
            {
                return true;
            }

            if (SelectedContract.Groups == null || !SelectedContract.Groups.Any())
            {
                return true;
            }

            foreach (Group group in SelectedContract.Groups)
            {
                if (!group.Types.Any() || SelectedWorkType == null || group.Types.Any(w => w.Id == SelectedWorkType.Id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Objects are handled one after another, and each AddTask is awaited before the next
        /// starts. One shared progress entry counts through them. The UserTask is disposed when the
        /// using block ends, after the successful ids have been removed.
        /// </summary>
        private async Task Create(Window window)
        {
            if (!CanCreate())
            {
                return;
            }

            StringBuilder errors = new();
            using (UserTask userTask = new(_progressBarService, _ls["CreateTasksBySerivceObjectsLayerTitle"]))
            {
                _progressBarService.AddUserTask(userTask);

                int count = 0;
                List<int> succsedIds = new();
                foreach (int objId in _objIds)
                {
                    _logger.LogInformation($"Create task with objId:{objId}");
                    count++;
                    try
                    {
                        // With 10 ids, the third pass shows ":3/10" and sets progress to 0.3.
                        userTask.Caption = $"{_ls["CreateTasksBySerivceObjectsLayerTitle"]}:{count}/{_objIds.Count()}";
                        userTask.Progress = (double)count / _objIds.Count();

                        // A blank text becomes null when the layer mapping supplies Description,
                        // and "-" otherwise. A blank title becomes null. Both dates are sent as
                        // Unix time. The custom field dictionary is rebuilt for every object.
                        TaskCreate x = new TaskCreate
                        {
                            Text = string.IsNullOrWhiteSpace(Text) ? TextExistMapping ? null : "-" : Text,
                            Title = string.IsNullOrWhiteSpace(Title) ? null : Title,
                            TaskDate = IssueDate.GetUnixTime(),
                            Deadline = Deadline?.GetUnixTime(),
                            PriorityId = SelectedPriority?.Id,
                            WorkTypeId = SelectedWorkType?.Id,
                            ServiceObjectId = objId,
                            ServiceObjectLayerId = _layer.Id,
                            ContractId = SelectedContract?.Id,
                            Fields = GetCustomFields()
                        };
                        // CanCreate has already required a creator organisation for global users,
                        // so this dereference relies on that check.
                        if (IsGlobalUser)
                        {
                            x.OrganizationId = SelectedCreatorOrganisation.Id;
                        }
                        // The status id and the assignee ids are set only when an assignee
                        // organisation is chosen; a performer is added only on top of that.
                        if (SelectedOrganisation != null)
                        {
                            x.StatusId = 2;
                            x.AssignedOrganizationId = SelectedOrganisation.Id;

                            if (SelectedPerformer != null)
                            {
                                x.AssignedUserId = SelectedPerformer.Id;
                            }
                        }

                        await _taskService.AddTask(x);
                        succsedIds.Add(objId);
                    }
                    catch (WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        // A 502 or 504 response stops the whole loop. The progress entry is
                        // removed and the message is shown, and any ids not yet attempted stay in
                        // _objIds.
                        _progressBarService.RemoveUserTask(userTask);

                        await _dialogOpenService.Show(ex.Message, _ls.Loc("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and recorded against its object id, and the
                        // loop moves on to the next object.
                        _logger.LogError(ex, $"Error in Create method. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                        errors.AppendLine($"ID #{objId}:{Environment.NewLine}\t{ex.Message}");
                    }
                }
                // Removing the ids after the loop, and not during it, keeps the foreach over
                // _objIds valid.
                succsedIds.ForEach(w => _objIds.Remove(w));

                this.RaisePropertyChanged(nameof(ObjectCount));
            }

            // The full per-object error list is shown first. After that, the user is asked whether
            // to close the dialog.
            if (errors.Length > 0)
            {
                await ShowErrorLogWindow(errors.ToString(), window);
            }

            // With no recorded errors the window closes with true. Answering Yes closes it with
            // false. Answering No leaves it open, and only the failed ids remain for another
            // attempt.
            if (errors.Length == 0)
            {
                window.Close(true);
            }
            else if (await _dialogOpenService.Show(_ls["CreateTasksBySerivceObjectsLayerErrorText"], _ls["CreateTasksBySerivceObjectsLayerErrorTitle"],
                    EMessageBoxButton.YesNo, EMessageBoxImage.Question, window) == EMessageBoxResult.Yes)
            {
                window.Close(false);
            }
        }

        /// <summary>
        /// Built lazily, like CreateCmd; it closes the window with false and creates nothing.
        /// </summary>
        public ReactiveCommand<Window, Unit> CancelCmd => _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create<Window>(Cancel));

        private void Cancel(Window win) => win.Close(false);

        #endregion commands

        #region constructor

        public CreateTasksVM(IServiceProvider serviceProvider, Layer layer, IEnumerable<int> ids)
        {
            _layer = layer;
            // The ids are copied into a new list so that removing successful ids later does not
            // change the caller's sequence.
            _objIds = new List<int>(ids);

            _logger = serviceProvider.GetService<ILogger<CreateTasksVM>>();

            _modelDictionariesProvider = serviceProvider.GetService<IAppDictionariesService>();
            _configurationProvider = serviceProvider.GetService<ICerebellumConfigurationProvider>();
            _performersManager = serviceProvider.GetService<IPerformersManager>();
            _organizationsManager = serviceProvider.GetService<IOrganizationsManager>();

            _timeService = serviceProvider.GetService<ITimeService>();
            _dialogOpenService = serviceProvider.GetService<IDialogOpenService>();
            _ls = serviceProvider.GetService<ILocalizationService>();
            _capabilityService = serviceProvider.GetService<ICapabilitiesHelper>();
            _currentUserProvider = serviceProvider.GetService<ICurrentUserProvider>();
            _taskService = serviceProvider.GetService<ITasksServiceV2>();
            _customFieldValueModelFabric = serviceProvider.GetService<ICustomFieldValueModelFabric>();
            // Each instance gets its own progress bar service from the factory, and the view binds
            // to it through ProgressBarService.
            _progressBarService = serviceProvider.GetService<IProgressBarServiceFabric>().CreateProgressBarService();
            _publicOrgUseServices = serviceProvider.GetService<IPublicOrgUseServices>();

            // Rights are computed once from a new, empty TaskUnit and later passed to every custom
            // field model.
            _rights = new CapabilityRights(_capabilityService.TaskUnitCapability(new TaskUnit()));
            _workTypes = new List<WorkTypeM>();

            AvailableOrganisations = new ObservableCollection<OrgM>();
            CreateOrganisations = new ObservableCollection<OrgM>();
            AvailablePerformers = new ObservableCollection<PerformerM>();
            _contracts = new ObservableCollection<Contract>();
            CustomFields = new ObservableCollection<CustomFieldValueM>();


            // SelectedWorkType is still null here, so the manager starts with no work type; the
            // SelectedWorkType setter updates it afterwards.
            _taskFieldsManager = new TaskFieldsVisibleManager(_modelDictionariesProvider.GetFieldsAll(), (int)_currentUserProvider.GetCurrentUser().Role);
            _taskFieldsManager.SetWorkType(SelectedWorkType?.Id);
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// The order matters. LoadOrgs fills _createdOrganizations and CreateOrganisations, which
        /// LoadWorkTypes and LoadContracts read. Priorities must be loaded before the default
        /// priority can be found. Custom fields are built only after the layer mapping is known,
        /// because their initial values depend on it.
        /// </summary>
        public async Task Load()
        {
            _logger.LogDebug("Load");


            IssueDate = _timeService.Now;

            _configuration = await _configurationProvider.GetCerebellumConfig();
            LoadOrgs(_configuration);
            LoadWorkTypes(_configuration);
            LoadContracts();
            LoadCollections();
            LoadContracts();

            DefaultValues defaultValues = _configuration.DesktopTasks.DefaultValues;
            User user = _currentUserProvider.GetCurrentUser();

            // The configured creator organisation is applied only for Admin and Client users; an
            // id that is not in the list gives null.
            if (defaultValues.CreaterOrgId.HasValue)
            {
                if (user.Role == UserRole.Admin || user.Role == UserRole.Client)
                {
                    SelectedCreatorOrganisation = CreateOrganisations.Cast<OrgM>().FirstOrDefault(w => w.Id == defaultValues.CreaterOrgId.Value);
                }
            }

            if (defaultValues.PriorityId.HasValue)
            {
                SelectedPriority = Priorites.FirstOrDefault(w => w.Id == defaultValues.PriorityId.Value);
            }

            // Setting the default work type runs the full cascade in its setter. At this point
            // CustomFields is still empty, which is why SetVisible runs again at the end of Load.
            if (defaultValues.WorkTypeId.HasValue)
            {
                SelectedWorkType = WorkTypes.Cast<WorkTypeM>().FirstOrDefault(w => w.Id == defaultValues.WorkTypeId.Value);
            }

            if (!string.IsNullOrWhiteSpace(defaultValues.Title))
            {
                Title = defaultValues.Title;
            }
            if (!string.IsNullOrWhiteSpace(defaultValues.Text))
            {
                Text = defaultValues.Text;
            }

            // When several mappings share this layer id, the first one is used. Without a match,
            // every required flag keeps its previous value and no custom field gets an initial
            // value.
            IEnumerable<ServiceObjects> serviceObjectsMappings = await _configurationProvider.GetServiceObjectsConfiguration();

            if (serviceObjectsMappings != null && serviceObjectsMappings.Any(w => w.Layer.Id == _layer.Id))
            {
                _serviceObjectsMapping = serviceObjectsMappings.FirstOrDefault(w => w.Layer.Id == _layer.Id);
                // A field becomes required when the layer mapping does not supply it. A mapping
                // with Title and Type entries but no Priority entry makes only the priority
                // required.
                TitleRequired = !_serviceObjectsMapping.FieldsMapping.Any(w => w.Type == "Title");
                PriorityRequired = !_serviceObjectsMapping.FieldsMapping.Any(w => w.Type == "Priority");
                WorkTypeRequired =
                    !_serviceObjectsMapping.FieldsMapping.Any(w => w.Type == "Type");
                TextExistMapping =_serviceObjectsMapping.FieldsMapping.Any(w => w.Type == "Description");
                _customFieldsMapping = _serviceObjectsMapping.FieldsMapping.Where(w => w.Type == "CustomField");
            }
            if (SelectedWorkType != null && !TaskFieldsManager.IsVisibleWorkType && WorkTypeRequired)
            {
                IsVisibleWorkType = false;
            }
            else
            {
                IsVisibleWorkType = true;
            }

            // The custom field models are rebuilt first, and only then is visibility applied for
            // the user's role and the selected work type.
            await ReloadCustomFields();
            SetVisible((int)_currentUserProvider.GetCurrentUser().Role, SelectedWorkType?.Id);
        }

        /// <summary>
        /// Lists contracts that are not deleted, have already started and have not yet finished
        /// (either date may be absent), and sorts them by title.
        /// </summary>
        private void LoadContracts()
        {
            _contracts.Clear();
            var contracts = _modelDictionariesProvider.GetContracts();
            var user = _currentUserProvider.GetCurrentUser();
            // Contractor roles only see contracts that allow task creation and are assigned to the
            // creator organisation matching the user's department.
            bool needGrant = user.Role == UserRole.ContractorExecutor || user.Role == UserRole.ContractorOrganization;
            OrgM org = null;
            if (needGrant)
            {
                org = CreateOrganisations.Cast<OrgM>().FirstOrDefault(w => w.Id == user.DepartamentId);
            }
            // Both dates are converted to local time before they are compared with the current
            // local time.
            foreach (Contract contract in contracts.Where(w => !w.Deleted && (!w.FinishDate.HasValue || w.FinishDate.Value.ToLocalTime() > DateTime.Now) && (!w.StartDate.HasValue || w.StartDate.Value.ToLocalTime() < DateTime.Now) && (!needGrant || (w.GrantTaskCreation && w.AssignedOrganization.Id == org.Id))).OrderBy(w => w.Title))
            {
                _contracts.Add(contract);
            }
        }

        #endregion public methods

        #region private methods
        
        private async Task ShowErrorLogWindow(string log, Window window)
        {
            await _dialogOpenService.ShowErrors(window, log, _ls["CreateTasksBySerivceObjectsLayerErrors"], _ls["CreateTasksBySerivceObjectsLayerErrorsListText"]);
        }

        /// <summary>
        /// Загрузка значений из справочников
        /// </summary>
        private void LoadCollections()
        {
            _logger.LogDebug("Load dictionaries");

            // Priorities are kept as a deferred query ordered by name; it is evaluated each time
            // the list is enumerated.
            Priorites = _modelDictionariesProvider.GetPriorities().OrderBy(x => x.Name);
        }

        /// <summary>
        /// The loop runs over a snapshot of the list because it removes entries during iteration. A
        /// removed performer that was selected is deselected first. Performers that stay are passed
        /// to AddSortItem with a comparison on FIO.
        /// </summary>
        private void SetPerformersAvailability()
        {
            foreach (PerformerM performer in AvailablePerformers.ToList())
            {
                if (!_performersManager.SetPerformersAvailability(SelectedWorkType, performer))
                {
                    if (SelectedPerformer?.Id == performer.Id)
                    {
                        SelectedPerformer = null;
                        this.RaisePropertyChanged(nameof(SelectedPerformer));
                    }
                    AvailablePerformers.Remove(performer);
                }
                else
                {
                    AvailablePerformers.AddSortItem(performer, (w, x) => string.Compare(w.FIO, x.FIO) > 0);
                }
            }
            this.RaisePropertyChanged(nameof(AvailablePerformers));
        }

        /// <summary>
        /// Clears and refills the performer list for the given organisation. The current selection
        /// is saved beforehand and restored by id afterwards.
        /// </summary>
        private void LoadPerformers(OrgM org)
        {
            try
            {
                _logger.LogDebug($"Load performers. Org = '{org?.Id}'");
                PerformerM selectedPerformer = SelectedPerformer;

                AvailablePerformers.Clear();

                // Users are loaded only if the organisation is the user's department, the user is
                // Admin or Client, or one of the user's workgroups is the organisation's
                // workgroup; otherwise the list stays empty.
                if (org != null && ((org.Id == _currentUserProvider.GetCurrentUser().DepartamentId) ||
                     _currentUserProvider.GetCurrentUser().Role == UserRole.Admin ||
                     _currentUserProvider.GetCurrentUser().Role == UserRole.Client ||
                     _currentUserProvider.GetCurrentUser().WorkgroupIds.Any(w => w == org.Organization.WorkgroupId)))
                {
                    IEnumerable<DepUser> users = _modelDictionariesProvider.GetDepUsers(org.Id);
                    foreach (DepUser user in users)
                    {
                        AvailablePerformers.Add(new PerformerM(user));
                    }

                    // If the old performer is not among the new users, FirstOrDefault clears the
                    // selection.
                    if (AvailablePerformers.Count > 0 && selectedPerformer != null)
                    {
                        SelectedPerformer = AvailablePerformers.FirstOrDefault(x => x.Id == selectedPerformer.Id);
                        this.RaisePropertyChanged(nameof(SelectedPerformer));
                    }
                }

                this.RaisePropertyChanged(nameof(AvailablePerformers));
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the performer list can be left partly filled.
                _logger.LogError(ex, $"Error in LoadPerformer");
            }
        }

        /// <summary>
        /// Загрузка дополнительных полей
        /// </summary>
        private async Task ReloadCustomFields()
        {
            // A group header model is inserted each time a field's non-blank group name differs
            // from the last header. Groups A, A, B give headers A and B. A field with a blank
            // group name does not reset the tracker, so A, blank, A gives a single header.
            string @group = string.Empty;
            CustomFields.Clear();
            foreach (CustomFieldM item in _modelDictionariesProvider.GetCustomFields()
                .Where(x => x.IsVisible))
            {
                if (@group != item.GroupName && !string.IsNullOrWhiteSpace(item.GroupName))
                {
                    CustomFields.Add(new GroupCustomFieldValueM(item.GroupName));
                    @group = item.GroupName;
                }

                // A field whose factory result is null is skipped.
                CustomFieldValueM data = _customFieldValueModelFabric.CreateCustomFieldValueModel(item);
                if (data != null)
                {
                    // A composite field with no visible subfields is skipped as well, even if a
                    // header for its group was already added.
                    if (item.Format == "composite")
                    {
                        if (!item.Subfields.Any(w => w.IsVisible))
                        {
                            continue;
                        }
                    }

                    // A default value is applied only when the layer mapping has a CustomField
                    // entry with this field's id.
                    if (_customFieldsMapping?.Any(w => w.CustomFieldId == item.Id) == true)
                    {
                        await data.SetInitValue(data.ConvertValue(item.DefaultValue), null);
                    }
                    data.SetCapabilityRights(_rights);
                    CustomFields.Add(data);
                }
            }

            this.RaisePropertyChanged(nameof(CustomFields));
        }

        /// <summary>
        /// Установка видимости заявки по ролям
        /// </summary>
        /// <param name="roleId">Id роли пользователя</param>
        private void SetVisible(int roleId, int? forWorkTypeId = null)
        {
            // Group headers and geometry models are left out, so only ordinary fields get
            // visibility from their definition's IsVisibleCalc.
            List<CustomFieldValueM> filteredList = CustomFields
                .Where(w => w is not GroupCustomFieldValueM && w is not GeometryCustomFieldValueM).ToList();

            foreach (CustomFieldValueM fieldVisible in filteredList)
            {
                fieldVisible.IsVisible = fieldVisible.CustomField.IsVisibleCalc(forWorkTypeId, roleId);
            }

            // A group header is visible only when at least one visible field belongs to its group
            // name.
            foreach (GroupCustomFieldValueM groupCustomFieldValueM in CustomFields.OfType<GroupCustomFieldValueM>())
            {
                groupCustomFieldValueM.IsVisible = filteredList.Where(x => x.IsVisible).Any(x => x.CustomField.GroupName == groupCustomFieldValueM.NameGroup);
            }
        }

        /// <summary>
        /// Returns null when no field is visible, so the task is sent without a field dictionary.
        /// </summary>
        private Dictionary<string, CustomFieldValue> GetCustomFields()
        {
            try
            {
                List<CustomFieldValueM> customFieldValueMs = CustomFields.Where(w => w.IsVisible &&w is not GroupCustomFieldValueM).ToList();
                if (!customFieldValueMs.Any())
                {
                    return null;
                }
                // Entries whose value is null are dropped. Each key that occurs only once goes
                // straight into the result.
                Dictionary<string, CustomFieldValue> result = customFieldValueMs.Select(x => x.CustomEntry).Where(x => x.Value?.Value != null)
                    .GroupBy(w => w.Key).Where(w => w.Count() == 1).Select(w => w.FirstOrDefault()).ToDictionary(w => w.Key, w => w.Value);

                // For a key shared by several visible models, the first model in list order is
                // used. Two visible entries under key "k" therefore give only the first one's
                // value.
                foreach (var g in customFieldValueMs.Where(x => x.CustomEntry.Value?.Value != null)
                    .GroupBy(w => w.CustomEntry.Key).Where(w => w.Count() > 1).ToList())
                {
                    foreach (var customFieldValueM in g)
                    {
                        if (customFieldValueM.IsVisible)
                        {
                            result.Add(g.Key, customFieldValueM.CustomEntry.Value);
                            break;
                        }
                    }
                }

                // Each entry is copied into a new CustomFieldValue built from its field id and
                // value.
                return result
                    .ToDictionary(k => k.Key, v => new CustomFieldValue(v.Value.FieldId, v.Value.Value));
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads each model's "Value" indexer and returns false at the first visible model whose
        /// string is not empty. Otherwise it returns true, including when the list is empty.
        /// </summary>
        private bool IsValidCustomFields()
        {
            foreach (CustomFieldValueM customFieldValueM in CustomFields)
            {
                string value = customFieldValueM["Value"];
                if (customFieldValueM.IsVisible && !string.IsNullOrEmpty(value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Availability for the current work type comes from the organisations manager, and only
        /// that result deselects the creator organisation. When an assignee organisation is chosen,
        /// creator organisations from another ClusterId are also removed from the list. Remaining
        /// entries are passed to AddSortItem ordered by OrgName.
        /// </summary>
        private void SetCreationOrganisationsAvailability()
        {
            foreach (OrgM org in _createdOrganizations)
            {
                bool isVisible = _organizationsManager.SetOrganisationAvailability(SelectedWorkType, org);

                if (SelectedCreatorOrganisation?.Id == org.Id && !isVisible)
                {
                    // Clearing the selection runs the SelectedCreatorOrganisation setter, which
                    // re-filters the assignee organisations and the work types.
                    SelectedCreatorOrganisation = null;
                    this.RaisePropertyChanged(nameof(SelectedCreatorOrganisation));
                }

                if (SelectedOrganisation != null)
                {
                    if (SelectedOrganisation?.Organization?.ClusterId != org.Organization.ClusterId)
                    {
                        isVisible = false;
                    }
                }
                if (isVisible)
                {
                    CreateOrganisations.AddSortItem(org, (w, x) => string.Compare(w.OrgName, x.OrgName) > 0);
                }
                else
                {
                    CreateOrganisations.Remove(org);
                }
            }
            this.RaisePropertyChanged(nameof(CreateOrganisations));
        }

        /// <summary>
        /// Mirrors SetCreationOrganisationsAvailability for the assignee list. It filters by work
        /// type availability and, when a creator organisation is chosen, by that organisation's
        /// ClusterId.
        /// </summary>
        private void SetOrganisationsAvailability()
        {
            foreach (OrgM org in _organizations)
            {
                bool isVisible = _organizationsManager.SetOrganisationAvailability(SelectedWorkType, org);

                if (SelectedOrganisation?.Id == org.Id && !isVisible)
                {
                    // Clearing the selection runs the SelectedOrganisation setter, which reloads
                    // the performers for null and so empties them.
                    SelectedOrganisation = null;
                    this.RaisePropertyChanged(nameof(SelectedOrganisation));
                }

                if (SelectedCreatorOrganisation != null)
                {
                    if (SelectedCreatorOrganisation?.Organization?.ClusterId != org.Organization.ClusterId)
                    {
                        isVisible = false;
                    }
                }
                if (isVisible)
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

        private void LoadWorkTypes(Configuration configuration)
        {
            // With UseCustomWorkTypesSort, types are ordered by OrderKey. Otherwise the first key
            // is a constant 0, so the order comes from TypeName alone.
            WorkTypeM[] types = _modelDictionariesProvider.GetWorkTypes().OrderBy
                 (x => configuration.DesktopTasks.UseCustomWorkTypesSort ? x.OrderKey : 0)
                 .ThenBy(x => configuration.DesktopTasks.UseCustomWorkTypesSort ? string.Empty : x.TypeName).ToArray();
            // A new collection instance replaces the old one, so the change notification at the
            // end of the method is needed for the view to rebind.
            WorkTypes = new ObservableCollection<WorkTypeM>();
            foreach (WorkTypeM type in types)
            {
                if (type.ForAll)
                {
                    _workTypes.Add(type);
                    WorkTypes.Add(type);
                }
                else
                {
                    // A type not marked ForAll is kept only when at least one of its allowed
                    // organisations is among the creatable organisations.
                    if (type.AvailableOrganisationIds.Any(w => _createdOrganizations.Any(q => q.Id == w)))
                    {
                        _workTypes.Add(type);
                        WorkTypes.Add(type);
                    }
                }
            }
            // A single remaining work type is selected at once, which runs the whole setter
            // cascade during Load.
            if (_workTypes.Count() == 1)
            {
                SelectedWorkType = _workTypes.FirstOrDefault();
            }
            this.RaisePropertyChanged(nameof(WorkTypes));
        }

        /// <summary>
        /// ForAll types always stay in the list. Any other type has to allow the selected creator
        /// organisation and the selected assignee organisation, each checked only when it is set.
        /// For example, a type allowing {1,2} with creator 1 and assignee 3 is removed.
        /// </summary>
        private void WorkTypeFilter()
        {
            foreach (var workType in _workTypes)
            {
                if (workType.ForAll)
                {
                    WorkTypes.AddSortItem(workType, (w, x) => w.TypeName.CompareTo(x.TypeName) > 0);
                    continue;
                }

                bool isVisible = true;
                if (SelectedCreatorOrganisation != null)
                {
                    isVisible = workType.AvailableOrganisationIds.Contains(SelectedCreatorOrganisation.Id);
                }
                if (SelectedOrganisation != null & isVisible)
                {
                    isVisible = workType.AvailableOrganisationIds.Contains(SelectedOrganisation.Id);
                }
                if (isVisible)
                {
                    WorkTypes.AddSortItem(workType, (w, x) => string.Compare(w.TypeName, x.TypeName) > 0);
                }
                else
                {
                    WorkTypes.Remove(workType);
                }
            }
            this.RaisePropertyChanged(nameof(WorkTypes));
        }

        private void LoadOrgs(Configuration configuration)
        {
            // Public organisations appear as assignees only when this setting allows it; the
            // creator list ignores it.
            bool useClientOrgs = _publicOrgUseServices.GetOrgAllowAssignTasks();
            
            User user = _currentUserProvider.GetCurrentUser();
            // Executor and Organization users are limited, in both lists, to organisations whose
            // id is in their WorkgroupIds. Other roles get every organisation.
            if (user.Role == UserRole.Executor || user.Role == UserRole.Organization)
            {
                _organizations = _modelDictionariesProvider.GetOrganisationModels()
                    .Where(w => (useClientOrgs || !w.IsPublic) && user.WorkgroupIds.Contains(w.Id)).ToList();
                _createdOrganizations = _modelDictionariesProvider.GetOrganisationModels()
                    .Where(w => user.WorkgroupIds.Contains(w.Id)).ToList();
            }
            else
            {
                _organizations = _modelDictionariesProvider.GetOrganisationModels()
                    .Where(w => useClientOrgs || !w.IsPublic).ToList();
                _createdOrganizations = _modelDictionariesProvider.GetOrganisationModels().ToList();
            }

            foreach (OrgM org in _organizations)
            {
                AvailableOrganisations.Add(org);
            }

            foreach (OrgM org in _createdOrganizations)
            {
                CreateOrganisations.Add(org);
            }

            // A single assignee organisation is selected automatically if the manager reports it
            // available. No work type is chosen at this point, so the manager is given null.
            if (_organizations.Count() == 1 &&
                _organizationsManager.SetOrganisationAvailability(SelectedWorkType, _organizations.FirstOrDefault()))
            {
                SelectedOrganisation = _organizations.FirstOrDefault();
                LoadPerformers(SelectedOrganisation);
            }

            // For Admin and Client users, the creator organisation is filled in automatically only
            // with the CanAssignOrganisation right. It is the only creatable organisation, or else
            // the user's department when one is set.
            if (SelectedCreatorOrganisation == null && IsGlobalUser)
            {
                if (_createdOrganizations.Count() == 1 &&
                    Rights.CanAssignOrganisation)
                {
                    SelectedCreatorOrganisation = _createdOrganizations.FirstOrDefault();
                }
                else if (user.DepartamentId != null && Rights.CanAssignOrganisation)
                {
                    SelectedCreatorOrganisation = _createdOrganizations.FirstOrDefault(w => w.Id == user.DepartamentId.Value);
                }
            }

            this.RaisePropertyChanged(nameof(CreateOrganisations));
            this.RaisePropertyChanged(nameof(AvailableOrganisations));
        }

        #endregion private methods
    }
}
