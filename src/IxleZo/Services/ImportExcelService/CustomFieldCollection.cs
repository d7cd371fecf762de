/*
 * Builds the observable list of value models for the visible custom fields, putting a group header
 * model before each run of fields that share a group name. The constructor only stores its inputs,
 * so CustomFields stays empty until FillCustomFields runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Models.TaskModels.CustomFields;
using DesktopCoreLib.Models.TaskModels;

namespace IxleZo.Services.ImportExcelService;

internal class CustomFieldCollection
{
    private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;
    private readonly IEnumerable<CustomFieldM> _initCustomFields;
    public ObservableCollection<CustomFieldValueM> CustomFields { get; } = [];

    public CustomFieldCollection(IEnumerable<CustomFieldM> customFields, 
        ICustomFieldValueModelFabric customFieldValueModelFabric)
    {
        _customFieldValueModelFabric = customFieldValueModelFabric;
        _initCustomFields = customFields;
    }

    public async Task FillCustomFields()
    {
        // Because this starts empty, a first field whose group name is empty gets no header.
        var group = string.Empty;
        CustomFields.Clear();

        foreach (var c in _initCustomFields.Where(x => x.IsVisible))
        {
            // Headers follow input order, so a group split by another group gets a second header.
            if (group != c.GroupName)
            {
                CustomFields.Add(new GroupCustomFieldValueM(c.GroupName));
                group = c.GroupName;
            }

            var data = _customFieldValueModelFabric.CreateCustomFieldValueModel(c);

            // A skipped field still leaves the header added above it.
            if (data == null) continue;

            // A composite field with no visible subfield is left out.
            if (c.Format == "composite" && c.Subfields.Any(w => w.IsVisible) != true)
                continue;

            data.IsVisible = true;
            // The stored default is converted before it becomes the initial value.
            await data.SetInitValue(data.ConvertValue(GetDefaultValue(c)), null);
            CustomFields.Add(data);
        }
    }

    private string GetDefaultValue(CustomFieldM field)
    {
        return field.DefaultValue;
    }
}
