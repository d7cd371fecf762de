/*
 * Base for the editable value of one custom field. It keeps the value loaded by SetInitValue next
 * to the current value, and HasChange compares the two. Each setter of Value or HasGeomChange
 * passes HasChange to the callback given through SetChangeNotificationAction, so that callback
 * must be set before edits can be reported. Read-only state comes from the rights passed to
 * SetCapabilityRights. Subclasses supply validation through the IDataErrorInfo members and may
 * override ConvertValue, StringValue and CustomEntry.
 */
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities.V2;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.Models.TaskModels.CustomFields;

public abstract class CustomFieldValueM : ViewModelBase, ICustomFieldLabel, System.ComponentModel.IDataErrorInfo
{
    private bool _isVisible = true;

    protected CustomFieldValueM(CustomFieldM customField)
    {
        _customField = customField;
    }
    private readonly CustomFieldM _customField;
    private CapabilityRights _caps;
    private Action<bool> _changeNotification;
    private object _initValue;
    private object _value;
    private bool _inFilter;
    private bool _hasGeomChange = false;

    private TaskM _taskM;

    public CustomFieldM CustomField
    {
        get { return _customField; }
    }

    public virtual object Value
    {
        get => _value;
        set
        {
            this.RaiseAndSetIfChanged(ref _value, value);
            // Invoked after the value is stored, so the callback sees the new HasChange.
            _changeNotification?.Invoke(HasChange);
        }
    }

    public virtual bool InFilter
    {
        get => _inFilter;
        set => this.RaiseAndSetIfChanged(ref _inFilter, value);
    }

    public string SysName
    {
        get => CustomField.NameRus;
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            this.RaiseAndSetIfChanged(ref _isVisible, value);
            // SysName is raised as well, so bindings on the label re-read it when visibility
            // changes.
            this.RaisePropertyChanged(nameof(SysName));
        }
    }

    public bool IsReadOnly
    {
        // The field is editable until rights are set. It becomes read-only only when rights exist
        // and deny updating custom fields.
        get => _caps != null && !_caps.CanUpdateCustomFields;
    }

    /// <summary>
    /// Escapes the text for a quoted string: backslashes become forward slashes, quotes are escaped
    /// and newlines become &lt;br&gt;. The result is null when Value is null.
    /// </summary>
    public virtual string StringValue => Value?.ToString().Replace('\\', '/').Replace("\"", "\\\"").Replace(Environment.NewLine, @"<br>");

    public virtual KeyValuePair<string, CustomFieldValue> CustomEntry
    {
        get => new(CustomField.NameTranslit, new CustomFieldValue(CustomField.Id, Value));
    }

    public bool HasGeomChange
    {
        get => _hasGeomChange;
        set
        {
            this.RaiseAndSetIfChanged(ref _hasGeomChange, value);
            _changeNotification?.Invoke(HasChange);
        }
    }

    public virtual bool HasChange
    {
        get
        {
            // Null, empty and whitespace all count as empty and as equal, so a change from null to
            // "  " is no change. Other values are compared as text, so 5 and "5" are equal.
            var emptyValue = _value == null || string.IsNullOrWhiteSpace(_value.ToString());
            var emptyInitValue = _initValue == null || string.IsNullOrWhiteSpace(_initValue.ToString());
            if (emptyInitValue && emptyValue)
                return false;
            
            if(emptyInitValue != emptyValue)
                return true;
            
            return !Equals(_value?.ToString(), _initValue?.ToString());
        }
    }
    
    protected Action<bool> ChangeNotification => _changeNotification;
    

    public void SetChangeNotificationAction(Action<bool> changeNotification)
    {
        _changeNotification = changeNotification;
    }

    public virtual async Task SetInitValue(object initValue, TaskM taskM)
    {
        // Both fields get the same object, so HasChange is false right after loading. Setting the
        // fields directly raises no property change and does not call the callback.
        _initValue = initValue;
        _value = initValue;
        _taskM = taskM;
    }

    public virtual object ConvertValue(object value)
    {
        return value;
    }
    
    public virtual void SetCapabilityRights(CapabilityRights caps)
    {
        _caps = caps;
    }

    public abstract string Error { get; }

    public abstract string this[string columnName] { get; }

    public override string ToString()
    {
        return _customField.NameRus;
    }
}
