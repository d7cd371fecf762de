/*
 * Wraps a CustomField entity and exposes its settings as read-only properties, mostly read
 * straight from the wrapped object. The constructor wraps the entity's subfields the same way, so
 * a nested field tree becomes a matching tree of wrappers. Values turns the newline-separated
 * PossibleValues text into an array. IsVisibleCalc combines the field's own visibility, its
 * per-work-type bindings and its news type ids to decide whether the field shows for a given work
 * type and role.
 */
using System.Linq;
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.TaskModels
{
  public class CustomFieldM
  {
    private readonly CustomField _customField;
    private readonly System.Collections.Generic.List<Models.TaskModels.CustomFieldM> _subfields;

    public CustomFieldM(CustomField customField)
    {
      this._customField = customField;
      this._subfields = new System.Collections.Generic.List<Models.TaskModels.CustomFieldM>();
      // Each subfield's constructor wraps its own subfields in turn. A null or empty source leaves
      // the list empty, so Subfields never returns null.
      var sourceSubfields = this._customField.Subfields;
      if (sourceSubfields != null && sourceSubfields.Any())
      {
        this._subfields.AddRange(sourceSubfields.Select(field => new Models.TaskModels.CustomFieldM(field)));
      }
    }

    public int Id => this._customField.Id;

    public string NameRus => ((CustomFieldEdit)this._customField).Name;

    public string NameTranslit => this._customField.Translit;

    public string Format => ((CustomFieldAdd)this._customField).Format;

    public string DefaultValue => ((CustomFieldEdit)this._customField).DefaultValue;

    public string GroupName => ((CustomFieldEdit)this._customField).GroupName;

    public bool IsForAll
    {
      get
      {
        var isForAll = ((CustomFieldEdit)this._customField).IsForAll;
        // A missing IsForAll value counts as false.
        return isForAll.GetValueOrDefault();
      }
    }

    public bool IsRequired => ((CustomFieldEdit)this._customField).IsRequired;

    public int MaxLength => ((CustomFieldEdit)this._customField).MaxLength;

    public int MinLength => ((CustomFieldEdit)this._customField).MinLength;

    public int[] NewsTypeIds => this._customField.NewsTypeIds;

    public int Order => this._customField.Order;

    public string PossibleValues => this._customField.PossibleValues;

    public string Regexp => ((CustomFieldEdit)this._customField).Regexp;

    public bool IsVisible => ((CustomFieldEdit)this._customField).Visible;

    public string[] Values
    {
      get
      {
        // The text is trimmed before splitting, so leading or trailing newlines add no empty
        // entries. For example, "a\nb\n" gives ["a", "b"]. A null PossibleValues gives null.
        var strArray = _customField.PossibleValues?.Trim().Split('\n');
        if (!(Format == "list"))
          return strArray;
        return strArray?.ToArray();
      }
    }

    public int? TableId => this._customField.TableId;

    public bool? Multiselect => this._customField.Multiselect;

    public bool? AllowAddNum => this._customField.AllowAddNum;

    public int MinCount => this._customField.MinCount;

    public int MaxCount => this._customField.MaxCount;

    public System.Collections.Generic.IEnumerable<Models.TaskModels.CustomFieldM> Subfields => this._subfields;

    public int? MinSize => this._customField.MinSize;

    public int? MaxSize => this._customField.MaxSize;

    public bool AutoApplySticker => this._customField.AutoApplySticker;

    public System.Collections.Generic.IEnumerable<string> FileTypes => this._customField.FileTypes;

    public System.Collections.Generic.IEnumerable<string> FileSemantics => this._customField.FileSemantics;

    public System.Collections.Generic.IEnumerable<int> StickerIds => this._customField.StickerIds;

    public System.Collections.Generic.IEnumerable<Binding> Bindings => this._customField.Bindings;

    public CustomField GetModel() => this._customField;

    public bool IsVisibleCalc(int? workTypeId, int roleId)
    {
      if (!this.IsVisible)
        return false;
      if (workTypeId.HasValue)
      {
        // A work-type binding applies only when it is switched on or the field is for all types.
        // Only the first rule of that binding decides the result. For example, with
        // VisibleByDefault true and inverted roles [3], role 3 gets false and role 4 gets true. A
        // binding with no rules falls through to the checks below.
        var bindings = this.Bindings;
        var binding = bindings != null ? bindings.FirstOrDefault(w => w.Type.Id == workTypeId.Value) : null;
        if (binding != null && (binding.On || this.IsForAll))
        {
          foreach (var rule in binding.Rules)
          {
            if (rule.VisibleByDefault)
              return !rule.VisibleInvertedForRoles.Contains(roleId);
            return rule.VisibleInvertedForRoles.Contains(roleId);
          }
        }
      }
      // Without a deciding binding rule, a field that is not for all types shows only when a work
      // type is given and it is listed in NewsTypeIds.
      if (!this.IsForAll)
        return workTypeId.HasValue && this.NewsTypeIds != null && this.NewsTypeIds.Contains(workTypeId.Value);
      return true;
    }
  }
}
