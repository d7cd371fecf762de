/*
 * Tracks which standard task-edit fields are shown for the current work type and role, and exposes
 * one bindable flag per field. The constructor indexes the supplied field definitions by
 * NameTranslit. SetWorkType then recomputes every flag: it looks up a fixed key for each field and
 * asks that definition whether it is visible for the given work type and the stored role id. All
 * flags stay false until SetWorkType is first called. The map and gallery setters also raise
 * change notices for the two combined properties derived from them.
 */
using System.Collections.Generic;
using System.Linq;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;

namespace IxleZo.TaskEdit.Models;

public class TaskFieldsVisibleManager : ViewModelBase
{
    /// <summary>
    /// Field definitions keyed by NameTranslit. Only CalcVisible reads them.
    /// </summary>
    private readonly Dictionary<string, CustomFieldM> _mainFields;
    /// <summary>
    /// Role id passed to every visibility check. It is fixed for the life of the instance, so a
    /// different role needs a new manager.
    /// </summary>
    private readonly int _roleId;
    
    public TaskFieldsVisibleManager(IEnumerable<CustomFieldM> mainFields, int roleId)
    {
        // ToDictionary throws if two definitions share a NameTranslit or if a key is null, so the
        // input must have unique, non-null names.
        _mainFields = mainFields.ToDictionary(k => k.NameTranslit, v => v);
        _roleId = roleId;
    }

    /// <summary>
    /// Each flag below has a private setter, so only SetWorkType changes it.
    /// </summary>
    private bool _isVisibleTitle;
    public bool IsVisibleTitle
    {
        get => _isVisibleTitle;
        private set => OnPropertyChanged(ref _isVisibleTitle, value, () => IsVisibleTitle);
    }

    private bool _isVisibleText;
    public bool IsVisibleText
    {
        get => _isVisibleText;
        private set => OnPropertyChanged(ref _isVisibleText, value, () => IsVisibleText);
    }

    private bool _isVisibleCreateDate;
    public bool IsVisibleCreateDate
    {
        get => _isVisibleCreateDate;
        private set => OnPropertyChanged(ref _isVisibleCreateDate, value, () => IsVisibleCreateDate);
    }

    private bool _isVisibleUpdateDate;
    public bool IsVisibleUpdateDate
    {
        get => _isVisibleUpdateDate;
        private set => OnPropertyChanged(ref _isVisibleUpdateDate, value, () => IsVisibleUpdateDate);
    }

    private bool _isVisibleCreateOrganization;
    public bool IsVisibleCreateOrganization
    {
        get => _isVisibleCreateOrganization;
        private set => OnPropertyChanged(ref _isVisibleCreateOrganization, value, () => IsVisibleCreateOrganization);
    }

    private bool _isVisibleCreateUser;
    public bool IsVisibleCreateUser
    {
        get => _isVisibleCreateUser;
        private set => OnPropertyChanged(ref _isVisibleCreateUser, value, () => IsVisibleCreateUser);
    }

    private bool _isVisibleServiceObject;
    public bool IsVisibleServiceObject
    {
        get => _isVisibleServiceObject;
        private set => OnPropertyChanged(ref _isVisibleServiceObject, value, () => IsVisibleServiceObject);
    }

    private bool _isVisibleDeadline;
    public bool IsVisibleDeadline
    {
        get => _isVisibleDeadline;
        private set => OnPropertyChanged(ref _isVisibleDeadline, value, () => IsVisibleDeadline);
    }

    private bool _isVisibleWorkType;
    public bool IsVisibleWorkType
    {
        get => _isVisibleWorkType;
        private set => OnPropertyChanged(ref _isVisibleWorkType, value, () => IsVisibleWorkType);
    }

    private bool _isVisibleContract;
    public bool IsVisibleContract
    {
        get => _isVisibleContract;
        private set => OnPropertyChanged(ref _isVisibleContract, value, () => IsVisibleContract);
    }

    private bool _isVisiblePriority;
    public bool IsVisiblePriority
    {
        get => _isVisiblePriority;
        private set => OnPropertyChanged(ref _isVisiblePriority, value, () => IsVisiblePriority);
    }

    private bool _isVisibleAssignedOrganization;
    public bool IsVisibleAssignedOrganization
    {
        get => _isVisibleAssignedOrganization;
        private set => OnPropertyChanged(ref _isVisibleAssignedOrganization, value, () => IsVisibleAssignedOrganization);
    }

    private bool _isVisibleAssignedUser;
    public bool IsVisibleAssignedUser
    {
        get => _isVisibleAssignedUser;
        private set => OnPropertyChanged(ref _isVisibleAssignedUser, value, () => IsVisibleAssignedUser);
    }

    private bool _isVisibleStage;
    public bool IsVisibleStage
    {
        get => _isVisibleStage;
        private set => OnPropertyChanged(ref _isVisibleStage, value, () => IsVisibleStage);
    }

    private bool _isVisibleStatus;
    public bool IsVisibleStatus
    {
        get => _isVisibleStatus;
        private set => OnPropertyChanged(ref _isVisibleStatus, value, () => IsVisibleStatus);
    }

    private bool _isVisibleGallery;
    public bool IsVisibleGallery
    {
        get => _isVisibleGallery;
        // The combined properties below are computed and have no setter of their own. This setter
        // notifies them, and without that, bindings to them would keep stale values.
        private set
        {
            OnPropertyChanged(ref _isVisibleGallery, value, () => IsVisibleGallery);
            OnPropertyChanged(() => IsVisibleMapAndGallery);
            OnPropertyChanged(() => IsVisibleMapOrGallery);
        }
    }

    private bool _isVisibleMap;
    public bool IsVisibleMap
    {
        get => _isVisibleMap;
        private set
        {
            OnPropertyChanged(ref _isVisibleMap, value, () => IsVisibleMap);
            OnPropertyChanged(() => IsVisibleMapAndGallery);
            OnPropertyChanged(() => IsVisibleMapOrGallery);
        }
    }

    /// <summary>
    /// Both combined values follow from the two flags. For example, map true and gallery false
    /// gives And false and Or true.
    /// </summary>
    public bool IsVisibleMapAndGallery => IsVisibleMap && IsVisibleGallery;
    public bool IsVisibleMapOrGallery => IsVisibleMap || IsVisibleGallery;

    /// <summary>
    /// Recomputes all flags on every call, including ones whose value did not change. A null
    /// workTypeId is passed unchanged to IsVisibleCalc, which decides what it means.
    /// </summary>
    public void SetWorkType(int? workTypeId)
    {
        // Each key must equal a NameTranslit exactly, using the dictionary's default
        // case-sensitive string comparison. A misspelled key does not fail; the field is simply
        // hidden.
        IsVisibleTitle = CalcVisible("title", workTypeId);
        IsVisibleText = CalcVisible("description", workTypeId);
        IsVisibleCreateDate = CalcVisible("datetime", workTypeId);
        IsVisibleUpdateDate = CalcVisible("update_date", workTypeId);
        IsVisibleCreateOrganization = CalcVisible("organization", workTypeId);
        IsVisibleCreateUser = CalcVisible("user", workTypeId);
        IsVisibleServiceObject = CalcVisible("service_object", workTypeId);
        IsVisibleDeadline = CalcVisible("deadline", workTypeId);
        IsVisibleWorkType = CalcVisible("type", workTypeId);
        IsVisibleContract = CalcVisible("contract", workTypeId);
        IsVisiblePriority = CalcVisible("priority", workTypeId);
        IsVisibleAssignedOrganization = CalcVisible("assigned_organization", workTypeId);
        IsVisibleAssignedUser = CalcVisible("assigned_user", workTypeId);
        IsVisibleStage = CalcVisible("stage", workTypeId);
        IsVisibleStatus = CalcVisible("status", workTypeId);
        // Map and gallery are set one after the other, so the combined properties are notified
        // twice. After the first setter they briefly reflect a new gallery value and the old map
        // value.
        IsVisibleGallery = CalcVisible("gallery", workTypeId);
        IsVisibleMap = CalcVisible("map", workTypeId);
    }
    
    
    /// <summary>
    /// Returns false when no definition has this key, so a field missing from the definitions is
    /// hidden instead of causing an error.
    /// </summary>
    private bool CalcVisible(string transliteName, int? workTypeId)
    {
        if (!_mainFields.TryGetValue(transliteName, out var field))
            return false;
        
        // Visibility for a known field depends only on the field definition, the work type and the
        // role id given to the constructor.
        return field.IsVisibleCalc(workTypeId, _roleId);
    }
}
