/*
 * Builds an observable list of custom field models from the dictionary service, with a group
 * header entry placed before each run of fields that share a group name. Load must run first,
 * because every other member works on that list. Afterwards, callers set visibility for a role and
 * work type, then validate, collect the visible non-empty values keyed by field, and gather the
 * local file attachments of changed fields, including those nested inside composite fields. Each
 * field model reports its edits back through a callback that updates HasChange.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities.V2;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using ReactiveUI;

namespace IxleZo.TaskCreation.ViewModels;

internal class TaskCreationCustomFieldsVM: ViewModelBase
{
    private readonly IAppDictionariesService _dictionariesService;
    private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;

    public TaskCreationCustomFieldsVM(IAppDictionariesService dictionariesService, ICustomFieldValueModelFabric customFieldValueModelFabric)
    {
        _dictionariesService = dictionariesService;
        _customFieldValueModelFabric = customFieldValueModelFabric;
        CustomFields = new ObservableCollection<CustomFieldValueM>();
    }

    public async Task Load()
    {
         await ReloadCustomFields();
    }

    /// <summary>
    /// Returns null when no visible non-header field exists. It returns an empty dictionary when
    /// such fields exist but none of them holds a value.
    /// </summary>
    public Dictionary<string, CustomFieldValue>? GetCustomFields()
    {
        try
        {
            var list = CustomFields.Where(w => w.IsVisible && w is not GroupCustomFieldValueM).ToList();
            if (!list.Any()) return null;

            // Only keys that occur exactly once among the valued entries are taken here. For
            // example, entries with keys A, B and B give A now, and B is handled by the loop
            // below.
            var result = list.Select(x=>x.CustomEntry).Where
                (x => x.Value?.Value != null)
                .GroupBy(w => w.Key)
                .Where(w => w.Count() == 1).Select(w => w.FirstOrDefault()).ToDictionary(a=>a.Key, a=>a.Value);

            // These are the keys that occur more than once among the valued entries. For each one,
            // only the first visible entry is added, so the Add call does not meet a key that is
            // already in result.
            var nullList = list.Where(x => x.CustomEntry.Value?.Value != null).GroupBy(w => w.CustomEntry.Key)
                .Where(w => w.Count() > 1).ToList();
            foreach (var groupCustomField in nullList)
            {
                foreach (var customFieldValueM in groupCustomField)
                {
                    if (customFieldValueM.IsVisible)
                    {
                        result.Add(groupCustomField.Key, customFieldValueM.CustomEntry.Value);
                        break;
                    }

                }
            }

            // Each stored value is rebuilt as a new CustomFieldValue from its FieldId and Value.
            return result.ToDictionary(k => k.Key, v => new CustomFieldValue(v.Value.FieldId, v.Value.Value));
        }
        catch (Exception)
        {
            throw;
        }
    }

    public IEnumerable<LocalCustomFieldFileM> GetLocalCustomFieldFiles()
    {
        List<LocalCustomFieldFileM> result = new List<LocalCustomFieldFileM>();
        // Only fields that report a value change or a geometry change are scanned; visibility is
        // not checked.
        var changes = CustomFields.Where(w=>w is not GroupCustomFieldValueM)
            .Where(w=>w.HasChange || w.HasGeomChange).ToList();
        if (changes==null||changes.Count == 0) 
        {
            return result;
        }
        foreach (var customFieldValueM in changes)
        {
            if (customFieldValueM is FileCustomFieldValueM file)
            {
                result.AddRange
                    (file.FieldFiles.Where(w=>w is LocalCustomFieldFileM).Select(w=>w as LocalCustomFieldFileM));
            }
            else if (customFieldValueM is CompositeCustomFieldValueM complexValue)
            {
                AddLocalFilesOfComposite(complexValue, ref result);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first non-empty error found under the "Value" key on a visible field, in list
    /// order, or null when there is none. Errors on hidden fields are ignored.
    /// </summary>
    public string IsValid()
    {
        foreach (var customFieldValueM in CustomFields)
        {
            var error = customFieldValueM["Value"];
            if (customFieldValueM.IsVisible && !string.IsNullOrEmpty(error)) return error;
        }
        return null;
    }

    public void SetVisible(int roleId, int? forWorkTypeId = null )
    {
        // Group headers and geometry fields are not recomputed, so a geometry field keeps whatever
        // visibility it already had.
        var list = CustomFields.Where(w => w  is not GroupCustomFieldValueM and not GeometryCustomFieldValueM)
            .ToList();

        foreach (var customFieldValueM in list)
        {
           customFieldValueM.IsVisible = customFieldValueM.CustomField.IsVisibleCalc(forWorkTypeId, roleId);
        }

        foreach (var groupCustomFieldValueM in CustomFields.OfType<GroupCustomFieldValueM>())
        {
            // A header is shown only if at least one recomputed field in its group is visible. For
            // example, if group G has fields that are hidden, hidden and visible, G stays shown;
            // if all are hidden, G is hidden.
            groupCustomFieldValueM.IsVisible = list.Where(x => x.IsVisible)
                .Any(x => x.CustomField.GroupName == groupCustomFieldValueM.NameGroup);
        }
    }
    public ObservableCollection<CustomFieldValueM> CustomFields { get; }

    private bool _hasChange;

    public bool HasChange
    {
        get => _hasChange; set { 
            this.RaiseAndSetIfChanged(ref _hasChange, value);
         } }

    private async Task ReloadCustomFields()
    {
        // A header is added whenever GroupName differs from the previous field's. The source must
        // therefore list fields grouped together to get one header per group. A first field with
        // an empty group name gets no header.
        string group = string.Empty;
        CustomFields.Clear();
        foreach (var customField in _dictionariesService.GetCustomFields().Where(x => x.IsVisible))
        {

            if (group != customField.GroupName)
            {
                // The header is added before the null and composite checks, so a group whose
                // fields are all skipped still gets its header.
                CustomFields.Add(new GroupCustomFieldValueM(customField.GroupName));
                group = customField.GroupName;
            }


            var data = _customFieldValueModelFabric.CreateCustomFieldValueModel(customField);
            if( data==null)
                continue;

            // A composite field with no visible subfield is left out of the list.
            if (customField.Format == "composite" && !customField.Subfields.Any(w => w.IsVisible))
                continue;

            // The initial value comes from the field's converted default value.
            await data.SetInitValue(data.ConvertValue(customField.DefaultValue)
                , null);
            data.SetCapabilityRights(null); 
            data.SetChangeNotificationAction(CustomFieldChangeValue);
            CustomFields.Add(data);
        }
    }

    private void CustomFieldChangeValue(bool changed)
    {
        // RaiseAndSetIfChanged notifies only when the value differs. Flipping first means a
        // notification fires even if changed equals the current value, and the second assignment
        // leaves the correct final value.
        HasChange = !HasChange;
        HasChange = changed;
    }


    /// <summary>
    /// Walks each subfield group of a composite field. It appends the local files of file subfields
    /// and recurses into nested composite subfields to any depth.
    /// </summary>
    internal static void AddLocalFilesOfComposite(CompositeCustomFieldValueM field, ref List<LocalCustomFieldFileM> list)
    {
        foreach (var groupSubfieldValue in field.GroupSubfieldValues)
        {
            foreach (var customFieldValueM in groupSubfieldValue.SubfieldsValues)
            {
                if (customFieldValueM is FileCustomFieldValueM file)
                {
                    list.AddRange
                        (file.FieldFiles.Where(w => w is LocalCustomFieldFileM)
                            .Select(w => w as LocalCustomFieldFileM));
                }
                else if (customFieldValueM is CompositeCustomFieldValueM complexValue)
                {
                    AddLocalFilesOfComposite(complexValue, ref list);
                }
            }
        }
    }
}
