/*
 * Models a repeatable custom field made of groups, where each group holds one value model per
 * visible subfield, created through the injected factory. SetInitValue either parses a JSON array
 * of stored groups or builds MinCount default groups. The add and delete commands keep the group
 * count between MinCount and MaxCount, and deletion asks the user to confirm through the dialog
 * service. Edits in any subfield reach this field's ChangeNotification. GetValue writes the groups
 * back as a list of dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Services.DialogOpenService;
using IxleZo.Tools;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using Newtonsoft.Json;
using CustomFieldValue = CerebellumRestLib.Models.JSON.Entities.V2.CustomFieldValue;

namespace IxleZo.Models.TaskModels.CustomFields;

internal class CompositeCustomFieldValueM : CustomFieldValueM {
  private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;

  private readonly IDialogOpenService _dialogOpenService;

  private readonly ILocalizationService _ls;
  /// <summary>
  /// Kept so that groups added later by AddCommand receive the same rights as the groups that
  /// already exist.
  /// </summary>
  private CapabilityRights _caps;

  private ICommand _addGroupCmd;

  private ICommand _deleteGroupCmd;

  /// <summary>
  /// Holds the guids of the groups loaded from stored data. HasChange compares its count with the
  /// current groups that have a guid, which is how a deleted stored group is detected.
  /// </summary>
  private readonly HashSet<string> _initGroupsGuid;

  private readonly ObservableCollection<CompositeCustomFieldGroup> _groupSubfieldValues;

  public CompositeCustomFieldValueM(CustomFieldM customField, ICustomFieldValueModelFabric customFieldValueModelFabric,
    IDialogOpenService dialogOpenService, ILocalizationService ls) : base(customField) {
    _customFieldValueModelFabric = customFieldValueModelFabric;
    _dialogOpenService = dialogOpenService;
    _ls = ls;
    _initGroupsGuid = new HashSet<string>();
    _groupSubfieldValues = new ObservableCollection<CompositeCustomFieldGroup>();
  }

  public ObservableCollection<CompositeCustomFieldGroup> GroupSubfieldValues => _groupSubfieldValues;

  /// <summary>
  /// columnName is ignored. The indexer returns the first non-blank Value error, checking groups in
  /// order and then the subfields within each group, or null when every subfield passes or there
  /// are no groups.
  /// </summary>
  public override string this[string columnName] {
    get {
      foreach (var compositeCustomFieldGroup in _groupSubfieldValues)
      foreach (var customFieldValue in compositeCustomFieldGroup.SubfieldsValues) {
        var error = customFieldValue[nameof(Value)];
        if (!string.IsNullOrWhiteSpace(error)) return error;
      }

      return null;
    }
  }

  public override string Error => this[nameof(Value)];

  public override async Task SetInitValue(object initValue, TaskM taskM) {
    // A non-blank value is read as a JSON array of groups. Each group carries a guid and an
    // optional dictionary keyed by subfield NameTranslit.
    if (!string.IsNullOrWhiteSpace(initValue?.ToString())) {
      GroupSubfieldValues.Clear();
      var customFields = JsonConvert
        .DeserializeObject<IEnumerable<CompositeCustomFieldValue>>(initValue?.ToString());
      foreach (var compositeCustomFieldValue in customFields) {
        _initGroupsGuid.Add(compositeCustomFieldValue.Guid);
        var subFields = new CompositeCustomFieldGroup {
          Guid = compositeCustomFieldValue.Guid,
          SubfieldsValues = new List<CustomFieldValueM>()
        };
        // Only visible subfields are used, sorted by Order. The default branch and AddCommand
        // filter the same way, so every group has the same layout.
        foreach (var customFieldM in CustomField.Subfields.Where(w => w.IsVisible).OrderBy(w => w.Order)) {
          var subFieldValueM = _customFieldValueModelFabric.CreateCustomFieldValueModel(customFieldM);
          if (subFieldValueM == null)
            continue;
          // A nested composite subfield with no visible subfields of its own is dropped after its
          // model has been created.
          if (customFieldM.Format == "composite") {
            if (!customFieldM.Subfields.Any(w => w.IsVisible))
              continue;
          }

          subFieldValueM.SetChangeNotificationAction(ChangeNotification);
          subFields.SubfieldsValues.Add(subFieldValueM);
          // A group without a dictionary gives every subfield its default value.
          if (compositeCustomFieldValue.CustomFieldDictionary == null) {
            await subFieldValueM.SetInitValue(subFieldValueM.ConvertValue(customFieldM.DefaultValue), taskM);
            continue;
          }

          // The stored entry is converted to FieldData, and its Value is converted by the subfield
          // model. A missing key falls through to the default value below.
          if (compositeCustomFieldValue.CustomFieldDictionary.ContainsKey(customFieldM.NameTranslit)) {
            var val = compositeCustomFieldValue.CustomFieldDictionary[customFieldM.NameTranslit]
              .ToObject<FieldData>();
            await subFieldValueM.SetInitValue(subFieldValueM.ConvertValue(val.Value), taskM);
            continue;
          }

          await subFieldValueM.SetInitValue(subFieldValueM.ConvertValue(customFieldM.DefaultValue), taskM);
        }

        GroupSubfieldValues.Add(subFields);
      }

      // The group count has changed, so bindings on CanRemove and CanAdd are refreshed.
      OnPropertyChanged(() => CanRemove);
      OnPropertyChanged(() => CanAdd);
      return;
    }

    // Empty or null input builds MinCount fresh groups. For example, MinCount 2 with three visible
    // subfields gives 2 groups of 3 values each, and MinCount 0 gives no groups.
    GroupSubfieldValues.Clear();
    for (var i = 0; i < CustomField.MinCount; i++) {
      // An empty Guid marks the group as new. HasChange and GetValue both rely on this marker.
      var subFields = new CompositeCustomFieldGroup { Guid = string.Empty };
      foreach (var customFieldM in CustomField.Subfields.Where(w => w.IsVisible).OrderBy(w => w.Order)) {
        var item = _customFieldValueModelFabric.CreateCustomFieldValueModel(customFieldM);
        if (item == null)
          continue;
        if (customFieldM.Format == "composite") {
          if (!customFieldM.Subfields.Any(w => w.IsVisible))
            continue;
        }

        item.SetChangeNotificationAction(ChangeNotification);
        await item.SetInitValue(item.ConvertValue(customFieldM.DefaultValue), taskM);
        subFields.SubfieldsValues.Add(item);
      }

      GroupSubfieldValues.Add(subFields);
    }

    OnPropertyChanged(() => CanRemove);
    OnPropertyChanged(() => CanAdd);
  }

  public override void SetCapabilityRights(CapabilityRights caps) {
    _caps = caps;
    base.SetCapabilityRights(_caps);
    foreach (var group in GroupSubfieldValues)
    foreach (var customFieldValueM in group.SubfieldsValues)
      customFieldValueM.SetCapabilityRights(_caps);
  }

  /// <summary>
  /// A hidden field never reports a change. A new group counts as changed only when one of its
  /// subfields has changed, so default groups that nobody touched do not count.
  /// </summary>
  public override bool HasChange {
    get {
      if (!IsVisible)
        return false;
      if (GroupSubfieldValues.Any(w => string.IsNullOrWhiteSpace(w.Guid) && w.SubfieldsValues.Any(q => q.HasChange)))
        return true;
      // Example: 3 groups are loaded with guids and the user deletes one, so 3 is compared with 2
      // and the result is true.
      if (_initGroupsGuid.Count != GroupSubfieldValues.Count(w => !string.IsNullOrWhiteSpace(w.Guid)))
        return true;
      foreach (var compositeCustomFieldGroup in GroupSubfieldValues)
      foreach (var customFieldValueM in compositeCustomFieldGroup.SubfieldsValues)
        if (customFieldValueM.HasChange)
          return true;

      return false;
    }
  }

  public override KeyValuePair<string, CustomFieldValue> CustomEntry => GetValue();

  /// <summary>
  /// False when the bounds are equal. For example, MinCount 1 and MaxCount 1 fixes the count at one
  /// group.
  /// </summary>
  public bool CanChangeCount => CustomField.MinCount < CustomField.MaxCount;

  /// <summary>
  /// Uses the same rule as CanDeleteGroupCmd. For example, MinCount 1 with 2 groups allows removal,
  /// but with 1 group it does not.
  /// </summary>
  public bool CanRemove => !IsReadOnly && CustomField.MinCount < GroupSubfieldValues.Count;

  public bool CanAdd => CanAddCommand(null);


  public ICommand AddCommandCmd =>
    _addGroupCmd ??= new AsyncCommand(AddCommand, CanAddCommand);

  /// <summary>
  /// Example: MaxCount 3 with 3 groups gives false.
  /// </summary>
  private bool CanAddCommand(object obj) => !IsReadOnly && CustomField.MaxCount > GroupSubfieldValues.Count;

  /// <summary>
  /// Builds a group with an empty guid using the same filtering as SetInitValue. It applies the
  /// stored rights and initializes each subfield with its default value and a null TaskM.
  /// </summary>
  private async Task AddCommand(object obj) {
    if (!CanAddCommand(obj))
      return;
    var item = new CompositeCustomFieldGroup { Guid = string.Empty };
    foreach (var customFieldM in CustomField.Subfields.Where(w => w.IsVisible).OrderBy(w => w.Order)) {
      var subFieldValueM = _customFieldValueModelFabric.CreateCustomFieldValueModel(customFieldM);
      if (subFieldValueM == null)
        continue;
      if (customFieldM.Format == "composite") {
        if (!customFieldM.Subfields.Any(w => w.IsVisible))
          continue;
      }

      subFieldValueM.SetChangeNotificationAction(ChangeNotification);
      subFieldValueM.SetCapabilityRights(_caps);
      await subFieldValueM.SetInitValue(subFieldValueM.ConvertValue(customFieldM.DefaultValue), null);
      item.SubfieldsValues.Add(subFieldValueM);
    }

    GroupSubfieldValues.Add(item);
    OnPropertyChanged(() => CanRemove);
    OnPropertyChanged(() => CanAdd);
    // Reports the recomputed HasChange to the owner. The delete command's CanExecute is then
    // re-evaluated, because the new count may now allow removal.
    ChangeNotification?.Invoke(HasChange);
    ((RaisableRelayCommand)DeleteGroupCmd).RaiseCanExecuteChanged();
  }

  public ICommand DeleteGroupCmd => _deleteGroupCmd ??= new RaisableRelayCommand(DeleteGroup, CanDeleteGroupCmd);

  private bool CanDeleteGroupCmd(object obj) => !IsReadOnly && CustomField.MinCount < GroupSubfieldValues.Count;

  /// <summary>
  /// The command parameter is expected to be the group to remove. The guard is checked again before
  /// the confirmation dialog is shown.
  /// </summary>
  private async void DeleteGroup(object obj) {
    if (!CanDeleteGroupCmd(obj))
      return;
    var parentWindow = _dialogOpenService.GetActiveWindow();
    // Only a No answer cancels, so any other result goes on to remove the group.
    if (await _dialogOpenService.Show(_ls["DeleteCompositeBlock"],
          _ls["TitleDelete"], EMessageBoxButton.YesNo,
          EMessageBoxImage.Question, parentWindow) == EMessageBoxResult.No)
      return;
    var group = obj as CompositeCustomFieldGroup;

    GroupSubfieldValues.Remove(group);
    OnPropertyChanged(() => CanRemove);
    OnPropertyChanged(() => CanAdd);
    // Removing a stored group lowers the count of groups with a guid, so HasChange becomes true
    // through the comparison with _initGroupsGuid.
    ChangeNotification?.Invoke(HasChange);
    ((RaisableRelayCommand)DeleteGroupCmd).RaiseCanExecuteChanged();
  }

  /// <summary>
  /// Produces one dictionary per group. "guid" is added only for stored groups, along with each
  /// subfield entry whose value is not null. For example, a stored group "g1" plus a new group
  /// gives [{guid:g1, …}, {…}], wrapped under the field's NameTranslit and Id.
  /// </summary>
  private KeyValuePair<string, CustomFieldValue> GetValue() {
    var list = new List<Dictionary<string, object>>();
    foreach (var fieldsValue in GroupSubfieldValues) {
      var dictionary = new Dictionary<string, object>();

      if (!string.IsNullOrWhiteSpace(fieldsValue.Guid))
        dictionary.Add("guid", fieldsValue.Guid);

      foreach (var customFieldValue in fieldsValue.SubfieldsValues) {
        var kv = customFieldValue.CustomEntry;
        if (kv.Value != null)
          dictionary.Add(kv.Key, kv.Value);
      }

      list.Add(dictionary);
    }

    return new KeyValuePair<string, CustomFieldValue>(CustomField.NameTranslit,
      new CustomFieldValue(CustomField.Id, list));
  }
}
