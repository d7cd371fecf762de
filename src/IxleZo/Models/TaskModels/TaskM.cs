/*
 * Wraps one task record and exposes its fields for display and editing. Most properties read and
 * write straight through to the held TaskUnit, while icons, the stage brush and the parent summary
 * are computed from the app dictionaries in the constructor. Custom field value models are built
 * by SetCustomFields and then queried for changed values and files when saving. UpdateModel swaps
 * the record and raises change notifications for every property, and the preview photo is loaded
 * on demand and released with ClearPreviewImage.
 */
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.AppEvents;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.FileService.Models;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace IxleZo.Models.TaskModels;

/// <summary>
/// Implements IDataErrorInfo so bindings can validate the title. All services are resolved from the
/// passed provider, so constructing it requires every one of them to be registered.
/// </summary>
public class TaskM : ViewModelBase, IDataErrorInfo, ITaskM
{
    #region Поля

    private readonly IAppDictionariesService _modelDictionariesProvider;

    private readonly ILogger<TaskM> _logger;

    private readonly ILocalizationService _ls;

    private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;

    private readonly IServiceProvider _servicesProvider;

    private readonly IAppEvents _appEvents;

    private readonly ITaskFileCacheService _fileCacheService;

    private readonly ICurrentUserProvider _currentUserProvider;

    /// <summary>
    /// Callback handed to each custom field model as it is created in SetCustomFields. It must be
    /// set through SetChangeNotificationAction before that call, because models already built keep
    /// whatever value was current.
    /// </summary>
    private Action<bool>? _changeNotification;

    /// <summary>
    /// Backing record for almost every property; replaced wholesale by UpdateModel.
    /// </summary>
    private TaskUnit _taskUnit;

    /// <summary>
    /// Set only through SetCapsRights; never derived here.
    /// </summary>
    private CapabilityRights? _capsRights;

    private ParentTask? _parentTask;

    private bool _isChecked;

    /// <summary>
    /// Non-null means a preview is already loaded; LoadPreviewImage skips loading while it is set.
    /// </summary>
    private Bitmap _previewImage;

    private int _unreadCommentsCount;

    private bool _previewVisible;

    /// <summary>
    /// Read once from configuration in the constructor and stays null if any link in the config
    /// chain is missing.
    /// </summary>
    private double? _sampleMatchingValue;
        
    #endregion
    #region Конструкторы

    public TaskM(TaskUnit taskUnit, IServiceProvider servicesProvider)
    {
        _servicesProvider = servicesProvider;
        _taskUnit = taskUnit;
        _modelDictionariesProvider = _servicesProvider.GetRequiredService<IAppDictionariesService>();
        _logger = servicesProvider.GetRequiredService<ILogger<TaskM>>();
        _appEvents = servicesProvider.GetRequiredService<IAppEvents>();
        _customFieldValueModelFabric = _servicesProvider.GetRequiredService<ICustomFieldValueModelFabric>();
        _fileCacheService = _servicesProvider.GetRequiredService<ITaskFileCacheService>();
        _currentUserProvider = _servicesProvider.GetRequiredService<ICurrentUserProvider>();
        _ls = _servicesProvider.GetRequiredService<ILocalizationService>();
        var cerebellumConfigurationProvider = _servicesProvider.GetRequiredService<ICerebellumConfigurationProvider>();
        // Configuration is read synchronously, so constructing an instance blocks until it is
        // available.
        var config = cerebellumConfigurationProvider.GetCerebellumConfigSynchronously();
        _sampleMatchingValue = config?.MobileAppConfig?.PhotoComparison?.AllowablePercentage;

        CustomFields = new();

        // A priority id not found in the dictionary, or a priority without an image, leaves
        // PriorityImage null.
        var priorityImageM = _modelDictionariesProvider.GetPriorities().FirstOrDefault(w => w.Id == _taskUnit.PriorityId)?.PriorityImage;
        PriorityImage = priorityImageM != null ? new Bitmap(priorityImageM.ResetPosition()) : null;
        WorkTypeImage = SetWorkTypeImage();
        var stage = _modelDictionariesProvider.GetStages().FirstOrDefault(x => x.Id == IdStage);
        // An unknown stage id falls back to red, so the brush is never null.
        var color = stage == null ? Colors.Red : stage.Color.ToMediaColor();
        Brush = new SolidColorBrush(color, 1);
        _parentTask = GetParentTask();
        // A missing unread count from the server is shown as zero.
        UnreadCommentsCount = _taskUnit.UnreadMessageCount ?? 0;
    }
    #endregion
    #region Свойства

    public int Id => _taskUnit.Id;

    /// <summary>
    ///     Номер заявки
    /// </summary>
    public long TaskNomer => _taskUnit.Nomer;

    public CapabilityRights? CapsRights => _capsRights;

    /// <summary>
    ///     Название контракта
    /// </summary>
    public string? ContractFullTitle
        => _taskUnit.ContractId == null ? null : $"#{_taskUnit.ContractId} {_taskUnit.ContractTitle}";

    /// <summary>
    ///     Дата создания заявки
    /// </summary>
    public DateTime CreateDate
    {
        // Stored as Unix time in the record and converted to local time on every read; the setter
        // converts back.
        get => _taskUnit.TaskDate.ToLocalTime();
        set
        {
            _taskUnit.TaskDate = value.GetUnixTime();
            this.RaisePropertyChanged(nameof(CreateDate));
        }
    }

    public DateTime? AssignedChangeDate => _taskUnit.AssignedChangeDate?.ToLocalTime();

    public DateTime UpdateDate => _taskUnit.UpdateDate.ToLocalTime();

    /// <summary>
    ///     Срок выполнения
    /// </summary>
    public DateTime? DeadLine
    {
        // Same Unix-time round trip as CreateDate, but a null deadline stays null in both
        // directions.
        get => _taskUnit.Deadline?.ToLocalTime();
        set
        {
            _taskUnit.Deadline = value.GetUnixTime();
            this.RaisePropertyChanged(nameof(DeadLine));
        }
    }

    /// <summary>
    ///     Заголовок
    /// </summary>
    public string Title
    {
        get => _taskUnit.Title;
        set
        {
            _taskUnit.Title = value;
            this.RaisePropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    ///     Текст заявки
    /// </summary>
    public string? Text
    {
        get => _taskUnit.Text;
        set
        {
            _taskUnit.Text = value;
            this.RaisePropertyChanged(nameof(Text));
        }
    }

    public long? ServiceObjectId
    {
        get => _taskUnit.ServiceObjectId;
        set
        {
            _taskUnit.ServiceObjectId = value;
            this.RaisePropertyChanged(nameof(ServiceObjectId));
        }
    }

    public long? ServiceObjectLayerId
    {
        get => _taskUnit.ServiceObjectLayerId;
        set
        {
            _taskUnit.ServiceObjectLayerId = value;
            this.RaisePropertyChanged(nameof(ServiceObjectLayerId));
        }
    }

    /// <summary>
    ///     Это шаблон?
    /// </summary>
    public bool IsTemplate => _taskUnit.IsTemplate;

    /// <summary>
    ///     Id организации, создавшей заявку
    /// </summary>
    public int IdOrg => _taskUnit.OrganizationId;

    public string? CreaterOrgName => _taskUnit.OrganizationTitle;

    /// <summary>
    ///     Id организации для исполнения заявки
    /// </summary>
    public int? IdAssignedOrg => _taskUnit.AssignedTo;

    /// <summary>
    ///     Id пользователя для исполнения заявки
    /// </summary>
    public int? IdAssignedUser => _taskUnit.AssignedToUser;

    public string? StageName => _taskUnit.StatusName;

    public string? AssignedOrgName => _taskUnit.AssignedOrganizationName;

    public string? AssignedUserFio => _taskUnit.AssignedUserFio;

    public string PriorityName => _taskUnit.PriorityName;

    public string WorkTypeName => _taskUnit.WorkTypeName;

    /// <summary>
    ///     Id типа работ заявки
    /// </summary>
    public int IdWorkType
    {
        get => _taskUnit.WorkTypeId;
        set
        {
            _taskUnit.WorkTypeId = value;
            this.RaisePropertyChanged(nameof(IdWorkType));
        }
    }

    /// <summary>
    ///     Id стадии заявки
    /// </summary>
    public int IdStage => _taskUnit.StatusId;

    /// <summary>
    ///     Кисть для цвета стадии
    /// </summary>
    public SolidColorBrush Brush { get; private set; }

    /// <summary>
    ///     Id приоритета заявки
    /// </summary>
    public int IdPriority
    {
        get => _taskUnit.PriorityId;
        set
        {
            _taskUnit.PriorityId = value;
            this.RaisePropertyChanged(nameof(IdPriority));
        }
    }

    /// <summary>
    ///     Иконка приоритета
    /// </summary>
    public Bitmap? PriorityImage { get; }

    /// <summary>
    ///     Иконка типа работ
    /// </summary>
    public Bitmap? WorkTypeImage { get; }


    public string UserFio => _taskUnit.UserFio;

    /// <summary>
    /// Converts the ConfirmedType enum to its integer, which StadiumName then looks up in the
    /// stadium dictionary.
    /// </summary>
    public int IdStadium => (int)_taskUnit.ConfirmedType;
            
    /// <summary>
    ///     Значения полей заявки
    /// </summary>
    public ObservableCollection<CustomFieldValueM> CustomFields { get; }

    public int IdCreateUser => _taskUnit.UserId;

    /// <summary>
    /// True only when both coordinates are present; a longitude without a latitude counts as no
    /// location.
    /// </summary>
    public bool HasGeolocation => _taskUnit.Longitude.HasValue && _taskUnit.Latitude.HasValue;

    public string? SystemData => _taskUnit.SystemData;

    public int? MainPhotoIndex => _taskUnit.NumMainPhoto;

    public double? Longitude => _taskUnit.Longitude;

    public double? Latitude => _taskUnit.Latitude;

    public IEnumerable<FileEntry>? Attachments => _taskUnit.Attachments;
    
    public ParentTask? ParentTask
    {
        get => _parentTask;
        set => this.RaiseAndSetIfChanged(ref _parentTask, value);
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Checking first means the "CheckedTask" app event fires only on a real change, not on
            // every assignment.
            if (_isChecked != value)
            {
                this.RaiseAndSetIfChanged(ref _isChecked, value);
                _appEvents.CreateEvent("CheckedTask", 100);
            }
        }
    }

    public string StageFullName
    {
        get
        {
            // Any other stage id appends the assigned organisation and, in brackets, the user,
            // skipping empty parts. For example, stage "S", organisation "O" and user "U" give "S
            // O (U)", and with no user just "S O".
            if (IdStage != 1) // Не новая
                return
                    $"{StageName}{(!string.IsNullOrEmpty(AssignedOrgName) ? " " + AssignedOrgName : "")}{(!string.IsNullOrEmpty(AssignedUserFio) ? " (" + AssignedUserFio + ")" : "")}";
            return StageName;
        }
    }

    public bool PreviewVisible
    {
        get => _previewVisible;
        // Uses the base class OnPropertyChanged helper rather than RaiseAndSetIfChanged.
        set => this.OnPropertyChanged(ref  _previewVisible, value, () => PreviewVisible);
    }
            

    public Bitmap? PreviewImage
    {
        get => _previewImage;
        private set => this.RaiseAndSetIfChanged(ref _previewImage, value);
    }


    /// <summary>
    /// Counts the record's attachments on every read, including non-image files.
    /// </summary>
    public int FilesCount => _taskUnit.Attachments.Count();
            
    /// <summary>
    ///     Статус заявки
    /// </summary>
    public string? StadiumName => _modelDictionariesProvider.GetStadiums().FirstOrDefault(w => w.Id == IdStadium)?.Name;
    public int UnreadCommentsCount
    {
        get => _unreadCommentsCount;
        set => this.RaiseAndSetIfChanged(ref _unreadCommentsCount, value);
    }
            
    public string? ServiceObjectTitle => _taskUnit.ServiceObjectTitle;

    /// <summary>
    /// Two lines: layer title, then object. When the object title is blank or whitespace, the
    /// object id is shown instead.
    /// </summary>
    public string ServiceObjectToolTip => $"{_ls["Layer"]}: {_taskUnit.ServiceObjectLayerTitle}{Environment.NewLine}" +
                                          $"{_ls["Object"]}:" + (string.IsNullOrWhiteSpace(_taskUnit.ServiceObjectTitle) ? $" {_taskUnit.ServiceObjectId}" : " " + _taskUnit.ServiceObjectTitle);

    public string? ServiceObjectLayerTitle => _taskUnit.ServiceObjectLayerTitle;
    
    public bool? IsFavorite => _taskUnit.IsFavorite;

    /// <summary>
    /// Casts to int before widening back to double, so the fraction is dropped: 87.9 becomes 87.
    /// </summary>
    public double? SampleMatching => _taskUnit.SampleMatching == null ? null : (int)_taskUnit.SampleMatching;

    public double? SampleMatchingValue => _sampleMatchingValue;

    public int? NumMainPhoto => _taskUnit.NumMainPhoto;

    #endregion
    #region IDataErrorInfo

    /// <summary>
    /// No object-level error is ever reported; validation happens per property in the indexer.
    /// </summary>
    public string? Error => null;

    /// <summary>
    ///     Индексатор для поля Title
    /// </summary>
    public string? this[string columnName]
    {
        get
        {
            // Only Title is validated; every other property name returns null and so passes.
            switch (columnName)
            {
                case nameof(Title):
                {
                    // A title that is empty or only whitespace returns a fixed error message
                    // instead of null.
                    if (!String.IsNullOrWhiteSpace(Title))
                        return null;
                    else
                        return "Заголовок не может быть пустым";
                }

                default:
                    return null;
            }
        }
    }
    #endregion
    #region public  и  internal методы

    public Dictionary<string, CustomFieldValue>? GetUpdateFields()
    {
        _logger.LogDebug("GetUpdateFields");

        try
        {
            var result = new Dictionary<string, CustomFieldValue>();

            // Group headers carry no value and are excluded. A field counts as changed if either
            // its value or its geometry changed.
            var changedFields = CustomFields.Where(w => w is not GroupCustomFieldValueM && (w.HasChange || w.HasGeomChange)).ToList();

            // Returns null rather than an empty dictionary when nothing changed, so callers can
            // tell "no update" apart from an empty one.
            if (changedFields == null || changedFields.Count == 0)
                return null;

            // When two changed fields share a key, the first in collection order wins and later
            // ones are ignored.
            foreach (var changedField in changedFields)
                if (!result.ContainsKey(changedField.CustomEntry.Key))
                    result.Add(changedField.CustomEntry.Key, new CustomFieldValue(changedField.CustomEntry.Value.FieldId, changedField.CustomEntry.Value.Value));

            return result;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    public(IEnumerable<LocalCustomFieldFileM> LocalnCustomFieldFiles, IEnumerable<FileM> ChangedCustomFieldFiles)  GetChangedCustomFieldFiles()
    {
        _logger.LogDebug("GetLocalCustomFieldFiles");

        List<LocalCustomFieldFileM> files = new();
        List<FileM> changedFiles = new();

        // Only top-level changed fields are considered. Subfields inside a changed composite are
        // walked without checking their own change flags.
        var changedFields = CustomFields.Where(w => w is not GroupCustomFieldValueM && (w.HasChange || w.HasGeomChange)).ToList();

        if (changedFields == null || changedFields.Count == 0)
            return new(files, changedFiles);

        foreach (var changedField in changedFields)
        {
            if (changedField is FileCustomFieldValueM file)
            {
                // Collects the field's local (not yet uploaded) files and, separately, the files
                // the field reports as changed.
                files.AddRange(file.FieldFiles.Where(w => w is LocalCustomFieldFileM).Select(w => w as LocalCustomFieldFileM));
                changedFiles.AddRange(file.GetChangedFiles());
            }
            else if (changedField is CompositeCustomFieldValueM compositeField)
                GetCompositeCustomFieldLocal(compositeField, ref files, ref changedFiles);
        }

        return new(files, changedFiles);

        // Recurses through every subfield group, so file fields nested at any depth inside
        // composites are gathered into the same two lists.
        static void GetCompositeCustomFieldLocal(CompositeCustomFieldValueM field, ref List<LocalCustomFieldFileM> list, ref List<FileM> changedList)
        {
            foreach (var subfieldsGroup in field.GroupSubfieldValues)
                foreach (var subfield in subfieldsGroup.SubfieldsValues)
                {
                    if (subfield is FileCustomFieldValueM subFile)
                    {
                        list.AddRange(subFile.FieldFiles.Where(w => w is LocalCustomFieldFileM).Select(w => w as LocalCustomFieldFileM));
                        changedList.AddRange(subFile.GetChangedFiles());
                    }
                    else if (subfield is CompositeCustomFieldValueM subComposite)
                        GetCompositeCustomFieldLocal(subComposite, ref list, ref changedList);
                }
        }
    }

    public string? GetCustomFieldsExcapedString()
    {
        try
        {
            // Returns null only when there are no non-group fields at all; fields that exist but
            // all hold null values yield "{}".
            List<CustomFieldValueM> fields = CustomFields.Where(w => w is not GroupCustomFieldValueM).ToList();

            if (!fields.Any())
                return null;

            // Keys that occur once and have a non-null value go straight into the result; keys
            // shared by several fields are resolved below.
            Dictionary<string, CustomFieldValue> res = fields
                                                       .Select(x => x.CustomEntry)
                                                       .Where(x => x.Value?.Value != null)
                                                       .GroupBy(w => w.Key).Where(w => w.Count() == 1)
                                                       .ToDictionary(w => w.Key, w => w.FirstOrDefault().Value);
            // For each duplicated key, the first visible field with a non-null value supplies the
            // entry. If none of them is visible, the key is left out. For example, key b held by a
            // hidden field and then a visible one takes the visible one's value.
            foreach (var customFieldsGroup in fields
                                              .Where(x => x.CustomEntry.Value?.Value != null).GroupBy(w => w.CustomEntry.Key)
                                              .Where(w => w.Count() > 1)
                                              .ToList())
                        foreach (var customField in customFieldsGroup)
                            if (customField.IsVisible)
                            {
                                res.Add(customFieldsGroup.Key, customField.CustomEntry.Value);

                                break;
                            }

            // Serialises the dictionary with Newtonsoft.Json and trims any leading or trailing
            // double-quote characters from the resulting text.
            return JsonConvert.SerializeObject(res).Trim('"');
        }
        catch (Exception e)
        {
            throw;
        }
    }
    public async Task SetCustomFields(bool applyDefaultsIfNoValues, CapabilityRights caps, int? forWorkTypeId)
    {
        // Role of the current user, used below with the work type to decide which fields receive
        // initial values.
        var roleId = (int)_currentUserProvider.GetCurrentUser().Role;
        
        var group = string.Empty;
        // Rebuilds the collection from scratch, so models and edits from an earlier call are
        // discarded.
        CustomFields.Clear();

        //Оставляем только видимые поля
        var visibleFields = _modelDictionariesProvider.GetCustomFields().Where(x => x.IsVisible); 
        
        foreach (var customFieldM in visibleFields)
        {
            // A group header is inserted whenever the group name differs from the previous
            // field's. Fields must arrive grouped: names A, A, B, A produce headers A, B, A. A
            // first field whose group name is empty gets no header, since it matches the starting
            // value.
            if (group != customFieldM.GroupName)
            {
                var groupCustomFieldValueM = new GroupCustomFieldValueM(customFieldM.GroupName);
                groupCustomFieldValueM.SetCapabilityRights(caps);
                CustomFields.Add(groupCustomFieldValueM);

                group = customFieldM.GroupName;
            }

            var data = _customFieldValueModelFabric.CreateCustomFieldValueModel(customFieldM);

            if (data != null)
            {
                // Composite fields with no visible subfields are skipped, though a header for
                // their group may already have been added.
                if (customFieldM.Format == "composite")
                    if (!customFieldM.Subfields.Any(w => w.IsVisible))
                        continue;
                data.SetChangeNotificationAction(_changeNotification);
                // Fields not visible for this work type and role are still added, but without an
                // initial value.
                if (customFieldM.IsVisibleCalc(forWorkTypeId, roleId))
                    await data.SetInitValue((data.ConvertValue(GetDataField(customFieldM, applyDefaultsIfNoValues))),this);
                data.SetCapabilityRights(caps);

                CustomFields.Add(data);
            }
        }
    }

    public void SetChangeNotificationAction(Action<bool> changeNotification)
    {
        _changeNotification = changeNotification;
    }

    public void SetVisibleCustomFields(int? forWorkTypeId, CapabilityRights caps)
    {
        // Geometry fields are left out, so their rights and visibility are never changed here.
        var fields = CustomFields.Where(w => w is not GroupCustomFieldValueM && w is not GeometryCustomFieldValueM).ToList();

        // Сначала сбрасываем права
        fields.ForEach(w => w.SetCapabilityRights(caps));

        // Далее проверяем видимость
        foreach (var customFieldValueM in fields)
            if (forWorkTypeId != null)
                customFieldValueM.IsVisible = customFieldValueM.CustomField.IsForAll ||
                                              customFieldValueM.CustomField.NewsTypeIds.Contains((int)forWorkTypeId);
            else
                customFieldValueM.IsVisible = customFieldValueM.CustomField.IsForAll;
        
        // А теперь задаем видимость для групп, если одно из полей станет видимым

        foreach (var groupCustomFieldValueM in CustomFields.OfType<GroupCustomFieldValueM>())
            groupCustomFieldValueM.IsVisible = fields.Where(x => x.IsVisible).Any(x => x.CustomField.GroupName == groupCustomFieldValueM.NameGroup);
    }

    public void UpdateModel(TaskUnit updatedModel)
    {
        // Replaces the record, so every pass-through property now reads the new data.
        _taskUnit = updatedModel;

        // The stage may have changed, so the brush is rebuilt with the same red fallback as the
        // constructor. PriorityImage, WorkTypeImage and ParentTask keep the values computed in the
        // constructor.
        var stage = _modelDictionariesProvider.GetStages().FirstOrDefault(x => x.Id == IdStage);
        var color = stage == null ? Colors.Red : stage.Color.ToMediaColor();
        Brush = new SolidColorBrush(color, 1);

        // Raises a change notification for every public property by reflection, since most of them
        // derive from the replaced record.
        foreach (var property in GetType().GetProperties().Select(x => x.Name))
            this.RaisePropertyChanged(property);
    }

    public void SetCapsRights(CapabilityRights capsRights)
    {
        _capsRights = capsRights;
    }


    public TaskUnit GetModel()
    {
        return _taskUnit;
    }

    public async Task LoadPreviewImage()
    {
        try
        {
            // Loads only when a main photo number above zero is set and no preview is already
            // held; call ClearPreviewImage first to force a reload.
            if (_taskUnit.NumMainPhoto != null && _taskUnit.NumMainPhoto.Value > 0 && PreviewImage == null)
            {
                // The main photo is matched by attachment number among image attachments only.
                var mainPhoto =
                    Attachments.FirstOrDefault(w => w.FileType == FileType.Image && w.Num == _taskUnit.NumMainPhoto.Value);

                if (mainPhoto != null)
                {
                    using var res = await _fileCacheService.GetTaskFileStream(new TaskFileInfoM
                    {
                        Id = mainPhoto.Id,
                        SystemName = mainPhoto.FileName,
                        FileType = FileType.Image
                    }, null, null);

                    // Decoded scaled to a height of 154 pixels (160 − 6) with medium-quality
                    // interpolation.
                    PreviewImage = Bitmap.DecodeToHeight(res, 160 - 6, BitmapInterpolationMode.MediumQuality);
                    PreviewVisible = true;
                }
                else
                    PreviewVisible = false;
            }
            else
                PreviewVisible = false;

            // Raised explicitly in addition to the setter's own notification.
            this.RaisePropertyChanged(nameof(PreviewVisible));
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, so callers never see an exception and the preview
            // state stays as it was before the failure.
            _logger.LogError(e, "Error in LoadPreviewImage");
        }
    }

    public void ClearPreviewImage()
    {
        // Releases the bitmap before dropping the reference, which also lets LoadPreviewImage load
        // again.
        PreviewImage?.Dispose();
        PreviewImage = null;
    }

    /// <summary>
    ///     Поле как файл. Если полей файла несколько, вернет массив файлов
    /// </summary>
    public IEnumerable<FileM> GetCustomFieldFiles()
    {
        _logger.LogDebug("GetLocalCustomFieldFiles");
        List<FileM> files = new();

        // Unlike GetChangedCustomFieldFiles, every non-group field is included whether or not it
        // changed.
        var changedFields = CustomFields.Where(w => w is not GroupCustomFieldValueM).ToList();

        if (changedFields == null || changedFields.Count == 0)
            return files;

        foreach (var changedField in changedFields)
        {
            // Keeps only FileM entries from the field's files, recursing into composites at any
            // depth.
            if (changedField is FileCustomFieldValueM file)
                files.AddRange(file.FieldFiles.Where(w => w is FileM).Select(w => w as FileM));
            else if (changedField is CompositeCustomFieldValueM compositeField)
                GetCompositeCustomFieldFiles(compositeField, ref files);
        }

        return files;

        static void GetCompositeCustomFieldFiles(CompositeCustomFieldValueM field, ref List<FileM> fieldFiles)
        {
            foreach (var subfieldsGroup in field.GroupSubfieldValues)
                foreach (var subfield in subfieldsGroup.SubfieldsValues)
                {
                    if (subfield is FileCustomFieldValueM subFile)
                        fieldFiles.AddRange(subFile.FieldFiles.Where(w => w is FileM).Select(w => w as FileM));
                    else if (subfield is CompositeCustomFieldValueM subComposite)
                        GetCompositeCustomFieldFiles(subComposite, ref fieldFiles);
                }
        }
    }

    public Uri GetHttpTaskUri()
    {
        // Joins the current user's base address, "tasks/" and the task id. For example, a base
        // ending in "/" and id 42 give ".../tasks/42".
        return new Uri(Path.Combine(_currentUserProvider.GetCurrentUser().Uri.ToString(), "tasks/", Id.ToString()));
    }
    #endregion
    #region private методы

    private Bitmap? SetWorkTypeImage()
    {
        var workTypeM = _modelDictionariesProvider.GetWorkTypes().FirstOrDefault(w => w.Id == IdWorkType);
        var stage = _modelDictionariesProvider.GetStages().FirstOrDefault(w => w.Id == IdStage);
        
        if (workTypeM == null)
            return null;
        
        // A closed stage selects the work type's "done" image; an unknown stage or any open stage
        // selects the normal one.
        var image = stage?.IsClosed == true ? workTypeM.WorkTypeImageIsDone : workTypeM.WorkTypeImage;
        
        return image == null ? null : new Bitmap(image.ResetPosition());
    }
    private object? GetDataField(CustomFieldM field, bool applyDefaultsIfNoValues)
    {
        try
        {
            // Values are looked up by the field's NameTranslit key in the record's custom field
            // dictionary; a missing dictionary counts as no value.
            if (_taskUnit.CustomFieldDictionary?.TryGetValue(field.NameTranslit, out var fieldData) ?? false)
                return fieldData.Value;
            else
            {
                // The default is used only when asked for; otherwise a missing value stays null.
                if (applyDefaultsIfNoValues)
                    return field.DefaultValue;

                return null;
            }
        }
        catch (Exception e)
        {
            // Errors are logged and treated as no value, so one bad field does not stop
            // SetCustomFields.
            _logger.LogError(e, "GetDataField");

            return null;
        }
    }

    private ParentTask? GetParentTask()
    {
        if (_taskUnit.Parent == null)
            return null;

        // Copies the parent's summary fields into a new ParentTask, computed once at construction.
        return new ParentTask
        {
            Id = _taskUnit.Parent.Id,
            Title = _taskUnit.Parent.Title,
            Nomer = _taskUnit.Parent.Nomer,
            AssignedOrganizationName = _taskUnit.Parent.AssignedOrganizationName,
            AssignedTo = _taskUnit.Parent.AssignedTo,
            AssignedToUser = _taskUnit.Parent.AssignedToUser,
            AssignedUserFio = _taskUnit.Parent.AssignedUserFio,
            ConfirmedType = _taskUnit.Parent.ConfirmedType,
            OrganizationLogo = _taskUnit.Parent.OrganizationLogo,
            TaskDate = _taskUnit.Parent.TaskDate,
            StatusId = _taskUnit.Parent.StatusId,
            OrganizationId = _taskUnit.Parent.OrganizationId,
            OrganizationTitle = _taskUnit.Parent.OrganizationTitle,
            PriorityId = _taskUnit.Parent.PriorityId,
            PriorityName = _taskUnit.Parent.PriorityName,
            StatusName = _taskUnit.Parent.StatusName,
            WorkTypeId = _taskUnit.Parent.WorkTypeId,
            WorkTypeName = _taskUnit.Parent.WorkTypeName
        };
    }
    #endregion
}
