/*
 * Wraps a custom field entity read-only and passes its properties through. It also exposes the
 * possible values split into an array, and GetModel hands back the wrapped entity.
 */
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Models.TaskModels;

public class CustomFieldM
{
    private readonly CustomField _customField;

    public CustomFieldM(CustomField customField)
    {
        _customField = customField;
    }

    public int Id => _customField.Id;

    public string? NameRus => _customField.Name;

    public string? NameTranslit => _customField.Translit;

    public string? Format => _customField.Format;

    public string? DefaultValue => _customField.DefaultValue;

    public string? GroupName => _customField.GroupName;

    public bool IsForAll => _customField.IsForAll;

    public bool IsRequired => _customField.IsRequired;

    public int MaxLength => _customField.MaxLength;

    public int MinLength => _customField.MinLength;

    public int[] NewsTypeIds => _customField.NewsTypeIds;

    public int Order => _customField.Order;

    public string? PossibleValues => _customField.PossibleValues;

    public string? Regexp => _customField.Regexp;

    public bool IsVisible => _customField.Visible;

    public string[]? Values
    {
        get
        {
            // Possible values come as one newline-separated string. Fields whose format is exactly
            // "list" get them sorted, other fields keep the stored order, and a null string gives
            // null.
            var buff = _customField.PossibleValues?.Split('\n');
            if (Format != "list")
                return buff;

            return buff?.OrderBy(w => w).ToArray();
        }
    }

    public CustomField? GetModel() => _customField;
}
