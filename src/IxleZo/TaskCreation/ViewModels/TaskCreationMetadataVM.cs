/*
 * Backs the metadata part of a task-creation form. It loads organisations, work types, contracts
 * and priorities from dictionary services, applies configured defaults, validates the input and
 * fills fields from a chosen map-layer object. Load must run first, because it stores the
 * callbacks, window owner and field-visibility manager that later setters and handlers use, and it
 * calls the loaders in a fixed order. Selection setters cascade: choosing a creator organisation,
 * an assigned organisation or a work type re-filters the other lists through shared availability
 * methods, and may clear selections that are no longer allowed. Picking a layer object, from the
 * dialog or the search control, maps its attribute values into title, text, priority,
 * organisation, performer, work type and custom fields.
 */
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.LayerObjectSearch.Models;
using IxleZo.Controls.LayerObjectSearch.ViewModels;
using IxleZo.Controls.RelatedTasks.Services;
using IxleZo.Exceptions;
using IxleZo.Extensions;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.OrganizationsManager;
using DesktopCoreLib.Services.PerformersManager;
using ActiveMapLayersRestAPI.Models.Rest;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ActiveMapLayersRestAPI.Services.Abstract;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Services.PublicOrgUseServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ActiveMapLayersRestAPI.Models;
using UserRole = CerebellumRestLib.Models.Enums.UserRole;

namespace IxleZo.TaskCreation.ViewModels;
partial class TaskCreationMetadataVM : ViewModelBase
{
    readonly ILogger<TaskCreationMetadataVM> _logger;
    readonly IAppDictionariesService _dictionariesService;
    readonly ICurrentUserProvider _currentUserProvider;
    readonly ILocalizationService _ls;
    readonly ICerebellumConfigurationProvider _cerebellumConfigurationProvider;
    readonly IPerformersManager _performersManager;
    readonly IOrganizationsManager _organizationsManager;
    readonly IMapSurferLayersProvider _mapSurferLayersProvider;
    readonly ILayersService _layersService;
    readonly IDialogOpenService _dialogOpenService;
    readonly IPublicOrgUseServices _publicOrgUseServices;
    readonly LayerObjectSearchVM _layerObjectSearchVM;
    /// <summary>
    /// Contracts open to the current user. LoadContracts rebuilds this collection in place, so the
    /// bound instance never changes.
    /// </summary>
    readonly ObservableCollection<Contract> _contracts;
    readonly CapabilityRights _caps;
    /// <summary>
    /// Every work type that passed the LoadWorkTypes filter. WorkTypes is the displayed subset that
    /// WorkTypeFilter adds to and removes from, based on this list.
    /// </summary>
    List<WorkTypeM> _workTypes;
    /// <summary>
    /// Set by Load. When present, it takes priority over FilterVM in ParentTaskId.
    /// </summary>
    TaskUnit _parentTask;
    int? _createdOrgId;
    DateTime? _deadline;
    DateTime _issueDate;
    string _text;
    string _title;
    OrgM _selectedCreatorOrganisation;
    OrgM _selectedOrganisation;
    PriorityM _selectedPriority;
    WorkTypeM _selectedWorkType;
    PerformerM _selectedPerformer;
    Contract _selectedContract;
    LayerObjectSearchM _layerObjectM;
    /// <summary>
    /// _createdOrganizations and _organizations are the full candidate pools chosen by role in
    /// LoadOrgs. CreateOrganisations and AvailableOrganisations are the bound subsets that the
    /// availability methods trim and refill from them.
    /// </summary>
    IEnumerable<OrgM> _createdOrganizations;
    IEnumerable<OrgM> _organizations;
    IEnumerable<PerformerM> _performers;
    IEnumerable<Layer> _layers;
    /// <summary>
    /// Service-object configurations, each tied to a layer. A layer with an entry gets its values
    /// mapped field by field; a layer without one only sets the title.
    /// </summary>
    IEnumerable<ServiceObjects> _serviceObjectsConfigs;
    bool _existsServiceObjects;
    /// <summary>
    /// Callbacks supplied by Load. One writes a custom field value by id; the other receives the
    /// first two numbers of a point's coordinates.
    /// </summary>
    Func<int, string, string> _setCustomFieldValue;
    Action<double, double> _setPoint;
    IWindowOwner _windowOwner;
    ParentFilterVM _parentFilterVM;
    TaskFieldsVisibleManager _taskFieldsManager;
    ICommand _clearServiceObjectCmd;
    ICommand _selectServiceObjectCmd;
    public TaskCreationMetadataVM(
        ILogger<TaskCreationMetadataVM> logger,
        IAppDictionariesService dictionariesService,
        ICurrentUserProvider currentUserProvider,
        ILocalizationService ls,
        ICerebellumConfigurationProvider cerebellumConfigurationProvider,
        IPerformersManager performersManager,
        IOrganizationsManager organizationsManager,
        IMapSurferLayersProvider mapSurferLayersProvider,
        ILayersService layersService,
        IDialogOpenService dialogOpenService,
        LayerObjectSearchVM layerObjectSearchVM,
        ITasksServiceV2 tasksService,
        ITaskModelFabric taskModelFabric,
        ITimerServiceFabric timerServiceFabric,
        ICapabilitiesHelper capabilitiesHelper,
        IPublicOrgUseServices publicOrgUseServices)
    {
        _logger = logger;
        _dictionariesService = dictionariesService;
        _currentUserProvider = currentUserProvider;
        _ls = ls;
        _cerebellumConfigurationProvider = cerebellumConfigurationProvider;
        _performersManager = performersManager;
        _organizationsManager = organizationsManager;
        _layerObjectSearchVM = layerObjectSearchVM;
        _mapSurferLayersProvider = mapSurferLayersProvider;
        _layersService = layersService;
        _dialogOpenService = dialogOpenService;
        _publicOrgUseServices = publicOrgUseServices;
        // The collections are created here so that setters and loaders can add to them before Load
        // fills anything. WorkTypes itself is only created in LoadWorkTypes.
        _workTypes = [];
        AvailableOrganisations = [];
        CreateOrganisations = [];
        AvailablePerformers = [];
        _contracts = [];
        _caps = new(capabilitiesHelper.TaskUnitCapability(new()));
        if (_parentTask == null)
        {
            // The parent filter is built at construction so that ParentTaskId can fall back to its
            // selected task when Load receives no parent task.
            FilterVM = new(tasksService, taskModelFabric, timerServiceFabric.GetTimerService(), _caps, false);
        }
    }

    #region [ PROPERTY ]

    #region [ PUBLIC PROPERTIES ]

    public TaskFieldsVisibleManager TaskFieldsManager
    {
        get => _taskFieldsManager;
    }

    #region [ Update properties ]

    /// <summary>
    /// Set by Load and announced there by hand, because this auto-property raises no change
    /// notification itself.
    /// </summary>
    public bool IsVisibleWorkType { get; private set; }

    #endregion

    #endregion

    #region [ VIEW MODEL properties ]
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }
    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }
    public DateTime IssueDate
    {
        get => _issueDate;
        set => this.RaiseAndSetIfChanged(ref _issueDate, value);
    }
    public DateTime? Deadline
    {
        get => _deadline;
        set => this.RaiseAndSetIfChanged(ref _deadline, value);
    }
    public PriorityM[] Priorites { get; private set; }
    public ObservableCollection<WorkTypeM> WorkTypes { get; private set; }
    public ObservableCollection<OrgM> CreateOrganisations { get; private set; }
    public ObservableCollection<OrgM> AvailableOrganisations { get; private set; }
    public ObservableCollection<PerformerM> AvailablePerformers { get; private set; }
    /// <summary>
    /// Changing the creator re-filters the assigned organisations to the creator's cluster. It then
    /// re-filters work types to those available to both chosen organisations.
    /// </summary>
    public OrgM SelectedCreatorOrganisation
    {
        get => _selectedCreatorOrganisation;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedCreatorOrganisation, value);
            SetOrganisationsAvailability();
            WorkTypeFilter();
        }
    }
    /// <summary>
    /// Order matters here. The new value is stored before the creator list is re-filtered by its
    /// cluster and before performers are reloaded for it. The performer list is trimmed by work
    /// type before a single remaining performer is auto-selected. For example, if the organisation
    /// has three users and the work type allows only one, that one becomes SelectedPerformer.
    /// </summary>
    public OrgM SelectedOrganisation
    {
        get => _selectedOrganisation;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedOrganisation, value);
            SetCreationOrganisationsAvailability();
            LoadPerformers(_selectedOrganisation);
            SetPerformersAvailability();

            if (AvailablePerformers.Count() == 1)
            {
                SelectedPerformer = AvailablePerformers.FirstOrDefault();
                this.RaisePropertyChanged(nameof(SelectedPerformer));
            }

            WorkTypeFilter();
        }
    }

    public PerformerM SelectedPerformer
    {
        get => _selectedPerformer;
        set => this.RaiseAndSetIfChanged(ref _selectedPerformer, value);
    }
    public PriorityM SelectedPriority
    {
        get => _selectedPriority;
        set => this.RaiseAndSetIfChanged(ref _selectedPriority, value);
    }
    /// <summary>
    /// Every other selection depends on the work type, so a change reruns the whole chain: field
    /// visibility, contract enablement, both organisation lists, the performer list and
    /// auto-selection. These calls can clear SelectedOrganisation, SelectedCreatorOrganisation or
    /// SelectedPerformer when the new type no longer allows them. _taskFieldsManager must already
    /// be set; Load sets it before any loader runs.
    /// </summary>
    public WorkTypeM SelectedWorkType
    {
        get => _selectedWorkType;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedWorkType, value);
            _taskFieldsManager.SetWorkType(_selectedWorkType?.Id);
            this.RaisePropertyChanged(nameof(IsEnabledContract));
            SetOrganisationsAvailability();
            SetCreationOrganisationsAvailability();
            LoadPerformers(_selectedOrganisation);
            SetPerformersAvailability();
            if (AvailablePerformers.Count() == 1)
            {
                SelectedPerformer = AvailablePerformers.FirstOrDefault();
                this.RaisePropertyChanged(nameof(SelectedPerformer));
            }

            // _layers stays null until InitServiceObject runs. A work type set earlier in Load
            // therefore leaves ExistsServiceObjects for InitServiceObject to compute.
            if (_layers is not null)
            {
                ExistsServiceObjects = TaskFieldsManager.IsVisibleServiceObject && _layers.Any(q => q.Access.Read);
            }
        }
    }

    public ObservableCollection<Contract> Contracts
    {
        get => _contracts;
    }

    public Contract SelectedContract
    {
        get => _selectedContract;
        set => this.RaiseAndSetIfChanged(ref _selectedContract, value);
    }

    public LayerObjectSearchVM LayerObjectSearchVM => _layerObjectSearchVM;

    public LayerObjectSearchM LayerObjectM
    {
        get => _layerObjectM;
        set => this.RaiseAndSetIfChanged(ref _layerObjectM, value);
    }

    public bool ExistsServiceObjects
    {
        get => _existsServiceObjects;
        set => this.RaiseAndSetIfChanged(ref _existsServiceObjects, value);
    }

    /// <summary>
    /// An explicit parent task from Load wins. Otherwise the task selected in the parent filter is
    /// used. With neither, the new task has no parent.
    /// </summary>
    public int? ParentTaskId
    {
        get
        {
            if (_parentTask is not null)
            {
                return _parentTask.Id;
            }

            if (FilterVM is not null)
            {
                if (FilterVM?.SelectedTask is not null)
                {
                    return FilterVM.SelectedTask.Id;
                }
            }

            return null;
        }
    }

    public ParentFilterVM FilterVM
    {
        get => _parentFilterVM;
        set => this.RaiseAndSetIfChanged(ref _parentFilterVM, value);
    }

    public CapabilityRights Caps => _caps;

    #endregion

    #region [ COMMANDS ]

    /// <summary>
    /// The command is enabled only while a layer object is set, which WhenAny tracks on
    /// LayerObjectM.
    /// </summary>
    public ICommand ClearServiceObjectCmd => _clearServiceObjectCmd ??= ReactiveCommand.Create(ClearServiceObject,
        this.WhenAny(x => x.LayerObjectM, layerObjectM => layerObjectM.Value != null));

    void ClearServiceObject()
    {
        LayerObjectM = null;
    }

    public ICommand SelectServiceObjectCmd => _selectServiceObjectCmd ??= ReactiveCommand.CreateFromTask(SelectServiceObject);

    /// <summary>
    /// Any exception from the dialog, the layer lookup or the mapping is logged. It is then shown
    /// in an error box owned by the form's window instead of reaching the command.
    /// </summary>
    async Task SelectServiceObject()
    {
        try
        {
            var result = await _dialogOpenService.GetSelectLayerObject();
            // The dialog result pairs an optional layer id with the object's values. If either
            // part is missing, the user picked nothing, and nothing changes.
            if (!result.Item1.HasValue || result.Item2 == null)
            {
                return;
            }

            var layer = _mapSurferLayersProvider.GetLayers().FirstOrDefault(w => w.Id == result.Item1);
            SetServiceObjectValues(layer, result.Item2);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SelectServiceObject");
            await _dialogOpenService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK,
                EMessageBoxImage.Error, _windowOwner.GetWindow());
        }
    }

    /// <summary>
    /// Must be called before the form is used. The callbacks and the fields manager are stored
    /// first because setters fired by the loaders use them. The loaders run in dependency order.
    /// Organisations come before work types, which filter on _createdOrganizations, and before
    /// contracts, which read CreateOrganisations. Priorities come before the defaults, which look
    /// them up.
    /// </summary>
    public async Task Load(
        Func<int, string, string> setCustomFieldValue,
        Action<double,double>  setPoint,
        IWindowOwner windowOwner,
        TaskFieldsVisibleManager taskFieldsManager,
        int? createdOrgId = null,
        TaskUnit parentTask = default)
    {
        _windowOwner = windowOwner;
        _setCustomFieldValue = setCustomFieldValue;
        _setPoint = setPoint;
        _parentTask = parentTask;
        _createdOrgId = createdOrgId;
        _taskFieldsManager = taskFieldsManager;

        var configuration = await _cerebellumConfigurationProvider.GetCerebellumConfig();

        LoadOrgs(createdOrgId);
        LoadWorkTypes(configuration);
        LoadContracts();
        LoadPrioprities();
        SetDefaulValues(configuration);

        // Service-object availability needs both the layers and TaskFieldsManager. It runs after
        // the defaults, so the work type is already fixed.
        await InitServiceObject(_mapSurferLayersProvider.GetLayers());

        _taskFieldsManager.SetWorkType(SelectedWorkType?.Id);
        
        // The work-type selector is hidden only when a work type is already chosen and the fields
        // manager hides it for that type. With no type selected, it stays visible so the user can
        // choose one.
        if (SelectedWorkType is not null && !TaskFieldsManager.IsVisibleWorkType)
        {
            IsVisibleWorkType = false;
        }
        else
        {
            IsVisibleWorkType = true;
        }
        this.RaisePropertyChanged(nameof(IsVisibleWorkType));

        _layerObjectSearchVM.LoadAllLayers();
        // Each Load call attaches the search handler, so a pick in the search control is mapped
        // into this form.
        _layerObjectSearchVM.SelectedLayerObjectSearch += LayerObjectSearchVMSelectedLayerObjectSearch;

        this.RaisePropertyChanged(nameof(AvailableOrganisations));
        this.RaisePropertyChanged(nameof(ParentTaskId));
    }

    /// <summary>
    /// Returns the first failing rule as a localized message, or null when the input is complete.
    /// The checks run in a fixed order, so a missing title is reported before a missing priority. A
    /// deadline equal to IssueDate passes; only an earlier one fails.
    /// </summary>
    public string IsValid()
    {
        if (string.IsNullOrWhiteSpace(Title))
        {
            return _ls["TaskTitleIsRequired"];
        }

        if (SelectedPriority == null)
        {
            return _ls["TaskPriorityRequired"];
        }

        if (SelectedWorkType == null)
        {
            return _ls["TaskWorkTypeRequired"];
        }

        if (Deadline.HasValue)
        {
            if (Deadline.Value < IssueDate)
            {
                return _ls["TaskDeadlineInFuture"];
            }
        }

        // A creator organisation is required only when IsGlobalUser holds.
        if (IsGlobalUser && SelectedCreatorOrganisation is null)
        {
            return _ls["TaskCreatorOrgRequired"];
        }

        var validContractText = IsValidContract();
        if (!string.IsNullOrWhiteSpace(validContractText))
        {
            return validContractText;
        }

        return null;
    }

    /// <summary>
    /// Builds the displayed layer object from raw attribute values. The title is the primary key as
    /// text unless the layer defines TitleFields. For example, Format "{0} / {1}" with field texts
    /// "Pump" and "12" gives "Pump / 12". The id is the primary key converted to int, so a
    /// non-numeric key throws. Unlike the search handler, this path does not set the task point.
    /// </summary>
    public void SetServiceObjectValues(Layer layer, Dictionary<string, object> values)
    {
        var title = values[layer.PkField].ToString();
        if (layer.TitleFields != null)
        {
            title = string.Format(layer.TitleFields.Format,
                layer.TitleFields.Fields.Select(w => LayerObjectHelper.GetLayerObjectText(values, w, layer)).ToArray());
        }

        LayerObjectM = new LayerObjectSearchM
        {
            Id = Convert.ToInt32(values[layer.PkField]),
            LayerId = layer.Id,
            LayerName = layer.Title,
            Title = title
        };

        // A configured service object maps many task fields. Without a configuration, only the
        // title is copied.
        var serviceObjectConfig = _serviceObjectsConfigs.FirstOrDefault(w => w?.Layer?.Id == layer.Id);
        if (serviceObjectConfig is not null)
        {
            MappingServiceObjectFields(serviceObjectConfig, values, layer);
        }
        else
        {
            MappingLayerObjectFields(layer, values);
        }
    }

    #endregion

    #endregion

    async Task InitServiceObject(IEnumerable<Layer> layers)
    {
        _layers = layers;
       _serviceObjectsConfigs = await _cerebellumConfigurationProvider.GetServiceObjectsConfiguration();
       ExistsServiceObjects = TaskFieldsManager.IsVisibleServiceObject && layers.Any(w => w.Access.Read);
    }

    /// <summary>
    /// Handles a pick from the search control. It stores the pick, clears the search, loads the
    /// full object by layer id and object id, and maps it. A pick without a layer id stops right
    /// after it is stored.
    /// </summary>
    async void LayerObjectSearchVMSelectedLayerObjectSearch(object sender, LayerObjectSearchM e)
    {
        _logger.LogDebug($"LayerObjectSearchVMSelectedLayerObjectSearch: {e.LayerId}-{e.LayerName}[{e.Id}-{e.Title}]");
        LayerObjectM = e;
        LayerObjectSearchVM.ClearAll();
        if (LayerObjectM is null) return;
        if (LayerObjectM.LayerId is null) return;
        var obj = await _layersService.GetLayerObject(LayerObjectM.LayerId.Value, LayerObjectM.Id);
        // The await lets the user pick again. If LayerObjectM was replaced in the meantime, this
        // older result is dropped so it cannot overwrite fields from the newer pick.
        if (!ReferenceEquals(LayerObjectM, e)) return;
        var values = LayerObjectHelper.GetSelectedObject(obj);
        var serviceObjectConfig =
            _serviceObjectsConfigs.FirstOrDefault(w => w?.Layer?.Id == LayerObjectM.LayerId.Value);
        try
        {
            if (serviceObjectConfig is not null)
            {
                var layer = _layers.FirstOrDefault(w => w.Id == LayerObjectM.LayerId);
                MappingServiceObjectFields(serviceObjectConfig, values, layer);
                // With a configuration, the point is set only when the configuration names a
                // GeoJSON field. Without a configuration, the point is always attempted.
                if (!string.IsNullOrWhiteSpace(serviceObjectConfig.GeoJsonField))
                {
                    SetTaskCoordinate(values);
                }
            }
            else
            {
                var layer = _layers.FirstOrDefault(w => w.Id == LayerObjectM.LayerId.Value);
                MappingLayerObjectFields(layer, values);
                SetTaskCoordinate(values);
            }
        }
        catch (WellknownKeyNotFoundException ex)
        {
            await _dialogOpenService.Show(_ls.Localize("FieldNotFound", ex.Key), _ls["Error"], EMessageBoxButton.OK,
                EMessageBoxImage.Error, _windowOwner.GetWindow());
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Reads the sys_geom_center value as JSON text and passes the first two numbers of its
    /// coordinates to the point callback. The point is left unchanged when the value is missing or
    /// null, or when its text does not contain "Point".
    /// </summary>
    void SetTaskCoordinate(Dictionary<string, object> values)
    {
        if (values.TryGetValue("sys_geom_center", out var centerCoord))
        {
            if (centerCoord is null)
            {
                return;
            }
            var geo = centerCoord.ToString();
            if (geo.Contains("Point"))
            {
                // MultiPoint is tested first because its text also contains "Point". For a
                // multipoint, only the first point is used.
                if (geo.Contains("MultiPoint"))
                {
                    var geom = JsonConvert.DeserializeObject<MultiPointFeatureGeom>(geo);
                    if (geom is not null && geom.Coordinates is not null && geom.Coordinates.Any())
                    {
                        var coord = geom.Coordinates.FirstOrDefault();
                        _setPoint.Invoke(coord[0], coord[1]);
                    }
                }
                else
                {
                    var geom = JsonConvert.DeserializeObject<PointFeatureGeom>(geo);
                    if (geom is not null && geom.Coordinates is not null && geom.Coordinates.Any())
                    {
                        _setPoint.Invoke(geom.Coordinates[0], geom.Coordinates[1]);
                    }
                }
            }
        }
    }

    #region [ Mapping fields ]

    /// <summary>
    /// Without a service-object configuration, only the task title comes from the object. It uses
    /// the same title rule as SetServiceObjectValues.
    /// </summary>
    void MappingLayerObjectFields(Layer layer, Dictionary<string, object> values)
    {
        if (layer.TitleFields != null)
        {
            Title = string.Format(layer.TitleFields.Format,
                layer.TitleFields.Fields.Select(w => LayerObjectHelper
                                .GetLayerObjectText(values, w, layer))
                    .ToArray());
        }
        else
        {
            Title = values[layer.PkField].ToString();
        }
    }

    /// <summary>
    /// Applies each mapping in configuration order, keyed by its Type string; unknown types are
    /// ignored. Description, Title and CustomField format the listed fields into one string.
    /// Priority, AssignedOrganization, AssignedUser and Type need exactly one field whose value
    /// parses as an integer id. They are skipped otherwise, or when the id is not found. Later
    /// mappings overwrite earlier ones. A Type mapping sets SelectedWorkType, whose setter can
    /// clear an organisation or performer mapped before it.
    /// </summary>
    void MappingServiceObjectFields(ServiceObjects serviceObjectsConfig, Dictionary<string, object> values, Layer layer)
    {
        foreach (var item in serviceObjectsConfig.FieldsMapping)
        {
            if (item.Type == "Description")
            {
                Text = string.Format(item.Format, item.Fields.Select(w =>
                    LayerObjectHelper.GetLayerObjectText(values, w, layer)).ToArray());
            }
            else if (item.Type == "Title")
            {
                Title = string.Format(item.Format, item.Fields.Select(w =>
                    LayerObjectHelper.GetLayerObjectText(values, w, layer)).ToArray());
            }
            else if (item.Type == "Priority")
            {
                if (item.Fields.Length != 1)
                {
                    continue;
                }

                var obj = LayerObjectHelper.GetLayerObjectRefValue(values, item.Fields[0], layer)?.ToString() ?? "";
                if (int.TryParse(obj, out var priorityId))
                {
                    var priority = Priorites.FirstOrDefault(w => w.Id == priorityId);
                    if (priority is not null)
                    {
                        SelectedPriority = priority;
                    }
                }
            }
            else if (item.Type == "AssignedOrganization")
            {
                if (item.Fields.Length != 1)
                {
                    continue;
                }

                var obj = LayerObjectHelper.GetLayerObjectRefValue(values, item.Fields[0], layer)?.ToString() ?? "";
                if (int.TryParse(obj, out var assignedOrgId))
                {
                    // Only an organisation still in AvailableOrganisations can be chosen, and only
                    // when the caps allow assigning an organisation.
                    var org = AvailableOrganisations.Cast<OrgM>().FirstOrDefault(w => w.Id == assignedOrgId);
                    if (org is not null && Caps.CanAssignOrganisation)
                    {
                        SelectedOrganisation = org;
                    }
                }
            }
            else if (item.Type == "AssignedUser")
            {
                if (item.Fields.Length != 1)
                {
                    continue;
                }

                var obj = LayerObjectHelper.GetLayerObjectRefValue(values, item.Fields[0], layer)?.ToString() ?? "";
                if (int.TryParse(obj, out var assignedUserId))
                {
                    var assignedUser = _dictionariesService.GetDepUsers()
                        .FirstOrDefault(w => w.Id == assignedUserId);

                    // The user's department decides the organisation. If it differs from the
                    // current selection, the organisation is switched first, which reloads
                    // AvailablePerformers through the setter, and the user is then looked up in
                    // that list. Example: user 42 in department 7 while organisation 5 is
                    // selected. Organisation 7 is selected, its users are loaded, and performer 42
                    // is chosen; if 42 is absent, SelectedPerformer becomes null.
                    if (assignedUser is not null && assignedUser.DepartmentId.HasValue)
                    {
                        if (SelectedOrganisation is null || SelectedOrganisation.Id != assignedUser.DepartmentId)
                        {
                            var org = AvailableOrganisations.Cast<OrgM>()
                                .FirstOrDefault(w => w.Id == assignedUser.DepartmentId);
                            if (org is not null)
                            {
                                if (Caps.CanAssignOrganisation)
                                {
                                    SelectedOrganisation = org;
                                }

                                if (Caps.CanAssignUser)
                                {
                                    SelectedPerformer = AvailablePerformers.FirstOrDefault(w => w.Id == assignedUserId);
                                }
                            }
                        }
                        else
                        {
                            if (Caps.CanAssignUser)
                            {
                                SelectedPerformer = AvailablePerformers.FirstOrDefault(w => w.Id == assignedUserId);
                            }
                        }
                    }
                }
            }
            else if (item.Type == "Type")
            {
                if (item.Fields.Length != 1)
                {
                    continue;
                }

                var obj = LayerObjectHelper.GetLayerObjectRefValue(values, item.Fields[0], layer)?.ToString() ?? "";
                if (int.TryParse(obj, out var typrId))
                {
                    var workType = WorkTypes.Cast<WorkTypeM>().FirstOrDefault(w => w.Id == typrId);
                    if (workType is not null)
                    {
                        SelectedWorkType = workType;
                    }
                }
            }
            else if (item.Type == "CustomField")
            {
                // A custom field whose id is unknown to the dictionary is skipped. A known one
                // receives the formatted text through the callback from Load.
                var cf = _dictionariesService.GetCustomFields().FirstOrDefault(w => w.Id == item.CustomFieldId);
                if (cf is not null)
                {
                    var val = string.Format(item.Format, item.Fields.Select(w =>
                        LayerObjectHelper.GetLayerObjectText(values, w, layer)).ToArray());
                    _setCustomFieldValue.Invoke(cf.Id, val);
                }
            }
        }
    }

    #endregion

    #region [ Load ]

    /// <summary>
    /// With UseCustomWorkTypesSort, the list is ordered by OrderKey and the second key is constant.
    /// Without it, the first key is constant and the list is ordered by TypeName. A type is kept
    /// when ForAll is set or when any of its AvailableOrganisationIds is a creatable organisation,
    /// so LoadOrgs must run first. If exactly one type is kept, it is selected at once.
    /// </summary>
    void LoadWorkTypes(Configuration configuration)
    {
        var workTypes = _dictionariesService.GetWorkTypes()
            .OrderBy(x => configuration.DesktopTasks.UseCustomWorkTypesSort ? x.OrderKey : default)
            .ThenBy(x => configuration.DesktopTasks.UseCustomWorkTypesSort ? "" : x.TypeName)
            .ToArray();
        // WorkTypes is replaced with a new collection, so the change is announced at the end.
        WorkTypes = [];

        foreach (var t in workTypes)
        {
            if (t.ForAll)
            {
                _workTypes.Add(t);
                WorkTypes.Add(t);
                continue;
            }

            if (!t.AvailableOrganisationIds.Any(w => _createdOrganizations.Any(q => q.Id == w))) continue;
            _workTypes.Add(t);
            WorkTypes.Add(t);
        }

        if (_workTypes.Count == 1)
        {
            SelectedWorkType = _workTypes.FirstOrDefault();
        }

        this.RaisePropertyChanged(nameof(WorkTypes));
    }

    /// <summary>
    /// Rebuilds the visible WorkTypes from _workTypes against the current selections. ForAll types
    /// are always offered. Any other type must list the creator organisation if one is chosen, and
    /// the assigned organisation if one is chosen. For example, a type available to organisations 3
    /// and 5 stays with creator 3 and assignee 5, but is removed when the assignee is 7. During
    /// LoadOrgs, _workTypes is still empty, so the not-yet-created WorkTypes is never touched.
    /// </summary>
    void WorkTypeFilter()
    {
        foreach (var workType in _workTypes)
        {
            if (workType.ForAll)
            {
                WorkTypes.AddSortItem(workType,
                    (w, x) => w.TypeName.CompareTo(x.TypeName) > 0);
                continue;
            }

            var availability = true;
            if (SelectedCreatorOrganisation != null)
            {
                availability = workType.AvailableOrganisationIds.Contains(SelectedCreatorOrganisation.Id);
            }

            if (SelectedOrganisation != null & availability)
            {
                availability = workType.AvailableOrganisationIds.Contains(SelectedOrganisation.Id);
            }

            if (availability)
            {
                WorkTypes.AddSortItem(workType,
                    (w, x) => string.Compare(w.TypeName, x.TypeName) > 0);
            }
            else WorkTypes.Remove(workType);
        }

        this.RaisePropertyChanged(nameof(WorkTypes));
    }
    
    /// <summary>
    /// Admin and Executor users are limited to organisations in their workgroups; other roles see
    /// all of them. Public organisations can be assigned only when GetOrgAllowAssignTasks allows
    /// it. Any organisation in the pool can still be a creator.
    /// </summary>
    void LoadOrgs(int? createdOrgId = null)
    {
        var useClientOrgs = _publicOrgUseServices.GetOrgAllowAssignTasks();
        var user = _currentUserProvider.GetCurrentUser();
        if (user.Role is UserRole.Admin or UserRole.Executor)
        {
            _organizations = _dictionariesService.GetOrganisationModels()
                .Where(w => (useClientOrgs || !w.IsPublic) && user.WorkgroupIds.Contains(w.Id)).ToList();
            _createdOrganizations = _dictionariesService.GetOrganisationModels()
                .Where(w => user.WorkgroupIds.Contains(w.Id)).ToList();
        }
        else
        {
            _organizations = _dictionariesService.GetOrganisationModels().Where(w => useClientOrgs || !w.IsPublic).ToList();
            _createdOrganizations = _dictionariesService.GetOrganisationModels().ToList();
        }

        foreach (var o in _organizations)
        {
            AvailableOrganisations.Add(o);
        }

        foreach (var o in _createdOrganizations)
        {
            CreateOrganisations.Add(o);
        }

        // The selections below go through setters that trim the lists by cluster. Once a creator
        // is chosen from createdOrgId, the default assigned organisation is found only if it
        // survived that trimming.
        if (createdOrgId.HasValue)
        {
            var org = _createdOrganizations.FirstOrDefault(w => w.Id == createdOrgId.Value);
            if (org != null)
            {
                SelectedCreatorOrganisation = org;
            }
        }

        var currUserInfo = _dictionariesService.GetCurrentUserInfo();

        if (currUserInfo.DefaultAssignedOrganizationId != null)
        {
            var org = AvailableOrganisations.FirstOrDefault(w => w.Id == currUserInfo.DefaultAssignedOrganizationId.Value);
            if (org != null)
            {
                SelectedOrganisation = org;
                LoadPerformers(SelectedOrganisation);
                SetPerformersAvailability();
                if (AvailablePerformers.Count == 1)
                {
                    SelectedPerformer = AvailablePerformers.FirstOrDefault();
                }
            }
        }


        // When no creator is set yet and IsGlobalUser holds, a sole creatable organisation is
        // picked. Otherwise the user's department is picked, if it is in the pool.
        if (SelectedCreatorOrganisation is null && IsGlobalUser)
        {
            if (_createdOrganizations.Count() == 1)
            {
                SelectedCreatorOrganisation = _createdOrganizations.FirstOrDefault();
            }
            else if (user.DepartamentId.HasValue)
            {
                SelectedCreatorOrganisation = _createdOrganizations.FirstOrDefault(w => w.Id == user.DepartamentId.Value);
            }
        }

        this.RaisePropertyChanged(nameof(CreateOrganisations));
        this.RaisePropertyChanged(nameof(AvailableOrganisations));
    }

    /// <summary>
    /// Trims CreateOrganisations to the organisations the manager allows for the current work type.
    /// Once an assigned organisation is chosen, it also limits them to that organisation's
    /// ClusterId. A selected creator that the manager rejects is cleared. A creator outside the
    /// cluster is only dropped from the list, because that check comes after the clearing.
    /// </summary>
    void SetCreationOrganisationsAvailability()
    {
        foreach (var organisation in _createdOrganizations)
        {
            var availability = _organizationsManager.SetOrganisationAvailability(SelectedWorkType, organisation);

            if (SelectedCreatorOrganisation?.Id == organisation.Id && !availability)
            {
                SelectedCreatorOrganisation = null;
                this.RaisePropertyChanged(nameof(SelectedCreatorOrganisation));
            }

            if (SelectedOrganisation != null && SelectedOrganisation?.Organization?.ClusterId != organisation.Organization.ClusterId)
            {
                availability = false;
            }

            if (availability)
            {
                CreateOrganisations.AddSortItem(organisation, (w, x) => string.Compare(w.OrgName, x.OrgName) > 0);
            }
            else CreateOrganisations.Remove(organisation);
        }

        this.RaisePropertyChanged(nameof(CreateOrganisations));
    }

    /// <summary>
    /// Mirrors SetCreationOrganisationsAvailability for assigned organisations, using the chosen
    /// creator's ClusterId as the limit and clearing a rejected SelectedOrganisation.
    /// </summary>
    void SetOrganisationsAvailability()
    {
        foreach (var organisation in _organizations)
        {
            var availability = _organizationsManager.SetOrganisationAvailability(SelectedWorkType, organisation);

            if (SelectedOrganisation?.Id == organisation.Id && !availability)
            {
                SelectedOrganisation = null;
                this.RaisePropertyChanged(nameof(SelectedOrganisation));
            }

            if (SelectedCreatorOrganisation != null && SelectedCreatorOrganisation?.Organization?.ClusterId != organisation.Organization.ClusterId)
            {
                availability = false;
            }

            if (availability)
            {
                AvailableOrganisations.AddSortItem(organisation, (w, x) => string.Compare(w.OrgName, x.OrgName) > 0);
            }
            else AvailableOrganisations.Remove(organisation);
        }

        this.RaisePropertyChanged(nameof(AvailableOrganisations));
    }

    /// <summary>
    /// Iterates over a copy because the loop removes items from AvailablePerformers. A selected
    /// performer that the manager rejects for the work type is cleared.
    /// </summary>
    void SetPerformersAvailability()
    {
        foreach (var performer in AvailablePerformers.ToList())
        {
            var availability = _performersManager.SetPerformersAvailability(SelectedWorkType, performer);

            if (SelectedPerformer?.Id == performer.Id && !availability)
            {
                SelectedPerformer = null;
                this.RaisePropertyChanged(nameof(SelectedPerformer));
            }

            if (availability)
            {
                AvailablePerformers.AddSortItem(performer, (w, x) => string.Compare(w.FIO, x.FIO) > 0);
            }
            else AvailablePerformers.Remove(performer);
        }

        this.RaisePropertyChanged(nameof(AvailablePerformers));
    }

    /// <summary>
    /// Refills AvailablePerformers with the organisation's users. This happens only when the
    /// organisation is the user's own department, the user's role is Administrator or Manager, or
    /// one of the user's workgroups is the organisation's workgroup; otherwise the list stays
    /// empty. Errors are logged and not rethrown.
    /// </summary>
    void LoadPerformers(OrgM org)
    {
        try
        {
            _logger.LogDebug($"Load performers. Org = '{org?.Id}'");
            var selectedPerformer = SelectedPerformer;
            AvailablePerformers.Clear();

            if (org is not null && (org.Id == _currentUserProvider.GetCurrentUser().DepartamentId ||
                                    _currentUserProvider.GetCurrentUser().Role is UserRole.Administrator or UserRole.Manager ||
                                    _currentUserProvider.GetCurrentUser().WorkgroupIds.Any(w => w == org.Organization.WorkgroupId)))
            {
                foreach (var p in _dictionariesService.GetDepUsers(org.Id))
                {
                    AvailablePerformers.Add(new PerformerM(p));
                }

                // The previous performer is restored by id; if they are not in the new list,
                // SelectedPerformer becomes null. With an empty list or no prior selection,
                // SelectedPerformer is left unchanged.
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
            _logger.LogError(ex, "Error in LoadPerformer");
        }
    }

    /// <summary>
    /// Keeps contracts that are not deleted and are active now, comparing start and finish in local
    /// time; a missing bound counts as open. Contractor roles see only contracts that grant task
    /// creation and are assigned to their department. The department is looked up in
    /// CreateOrganisations, so LoadOrgs must run first, and if it is not there those roles see no
    /// contracts. Results are ordered by title.
    /// </summary>
    void LoadContracts()
    {
        _contracts.Clear();
        var allContracts = _dictionariesService.GetContracts();
        var user = _currentUserProvider.GetCurrentUser();
        var needGrant = user.Role is UserRole.ContractorExecutor or UserRole.ContractorAdministrator;
        OrgM org = null;
        if (needGrant)
        {
            org = CreateOrganisations.FirstOrDefault(w => w.Id == user.DepartamentId);
        }
        foreach (var contract in allContracts.Where(w =>
                     !w.Deleted &&
                     (w.FinishDate is null || w.FinishDate.Value.ToLocalTime() > DateTime.Now)
                     && (w.StartDate is null || w.StartDate.Value.ToLocalTime() < DateTime.Now)
                     && (!needGrant
                         || (org != null
                             && w.GrantTaskCreation
                             && w.AssignedOrganization.Id == org.Id
                            ))
                 ).OrderBy(w => w.Title))
        {
            _contracts.Add(contract);
        }

        this.RaisePropertyChanged(nameof(Contracts));
    }

    /// <summary>
    /// Priorities are ordered by name for display. Priorites must be filled before SetDefaulValues
    /// or any Priority mapping looks ids up in it.
    /// </summary>
    void LoadPrioprities()
    {
        Priorites = _dictionariesService
            .GetPriorities()
            .OrderBy(x => x.Name)
            .ToArray();
        this.RaisePropertyChanged(nameof(Priorites));
    }

    /// <summary>
    /// A contract passes when any one of its groups matches both the work type and the object,
    /// where an empty list in a group matches anything. For example, a group with types [4] and no
    /// objects accepts work type 4 with or without a layer object. A group that lists objects needs
    /// the selected object's layer id and id among them. No work type, no contract or no groups
    /// means no restriction.
    /// </summary>
    string IsValidContract()
    {
        if (SelectedWorkType == null)
        {
            return null;
        }

        if (SelectedContract is null)
        {
            return null;
        }

        if (SelectedContract.Groups is null || !SelectedContract.Groups.Any())
        {
            return null;
        }

        foreach (var group in SelectedContract.Groups)
        {
            if ((!group.Types.Any() || group.Types.Any(w => w.Id == SelectedWorkType.Id))
                && (!group.Objects.Any() || LayerObjectM != null && group.Objects
                    .Any(w => w.LayerId == LayerObjectM.LayerId &&
                              w.ObjectId == LayerObjectM.Id)))
            {
                return null;
            }
        }

        return _ls["TaskTypeOrObjectIncorrecByContract"];
    }

    void SetDefaulValues(Configuration configuration)
    {
        _logger.LogDebug("Set deafault values");
        // IssueDate starts at the current time; IsValid rejects a deadline earlier than it.
        IssueDate = DateTime.Now;
        var user = _currentUserProvider.GetCurrentUser();
        var defaultValues = configuration.DesktopTasks.DefaultValues;
        // The configured creator organisation applies only to Administrator and Manager roles. It
        // is looked up in _createdOrganizations, and a creator passed to Load takes priority.
        if (defaultValues.CreaterOrgId.HasValue)
        {
            if (user.Role is UserRole.Administrator or UserRole.Manager
                && (_createdOrgId is null || SelectedCreatorOrganisation?.Id != _createdOrgId))
            {
                SelectedCreatorOrganisation = _createdOrganizations.FirstOrDefault(w => w.Id == defaultValues.CreaterOrgId.Value);
            }
        }
        if (defaultValues.PriorityId.HasValue)
        {
            SelectedPriority = Priorites.FirstOrDefault(w => w.Id == defaultValues.PriorityId.Value);
        }
        if (defaultValues.WorkTypeId.HasValue)
        {
            // The default work type is looked up in _workTypes. An id that is not there sets
            // SelectedWorkType to null, replacing a sole type chosen by LoadWorkTypes.
            SelectedWorkType = _workTypes.FirstOrDefault(w => w.Id == defaultValues.WorkTypeId.Value);
        }
        if(!string.IsNullOrWhiteSpace(defaultValues.Title))
        {
            Title = defaultValues.Title;
        }
        if(!string.IsNullOrWhiteSpace(defaultValues.Text))
        {
            Text = defaultValues.Text;
        }
        // Without a configured priority, the one with the lowest OrderImportant is chosen,
        // regardless of the name order of Priorites.
        if (SelectedPriority is null)
        {
            SelectedPriority = Priorites
                .OrderBy(w => w.GetModel().OrderImportant)
                .FirstOrDefault();
        }
    }

    #endregion
}
