/*
 * Builds one custom-field filter condition for a task filter and serializes it as a JSON fragment.
 * Incoming field definitions are wrapped into typed value objects, which are the choices the user
 * can pick from. Picking a field resets its value and rebuilds the operators allowed for its
 * format, then selects the first operator. GetJson reads the selected field, operator and value
 * from the shared CustomFieldFilterM and returns null when the condition is incomplete.
 */
using CerebellumRestLib.Helpers;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Models.TaskModels.Filter;
using DesktopCoreLib.Domain.CustomFields.Models;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Models.TaskModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IxleZo.ViewModels.Filter
{
    internal class CustomFieldFilterVM : ViewModelBase
    {
        /// <summary>
        /// Holds the chosen field, its value and the operator; both selection properties read and
        /// write through it rather than through their own fields.
        /// </summary>
        private readonly CustomFieldFilterM _customFieldFilter;

        public CustomFieldFilterVM(IEnumerable<CustomFieldM> customFields)
        {
            // CustomFields must be filled before the first field is chosen below. The filter model
            // must exist before that assignment, because the setter dereferences it.
            ConvertCustomField(customFields);
            _customFieldFilter = new CustomFieldFilterM();
            // With an empty list this assigns null, which equals the model's initial value, so no
            // operators are computed and OperationTypes stays empty.
            SelectedCustomField = CustomFields.FirstOrDefault();
        }
        public ObservableCollection<CustomFieldValueM> CustomFields { get; } = new();

        public ObservableCollection<CustomFieldFilterTypeOperationM> OperationTypes { get; } = new();

        public CustomFieldValueM SelectedCustomField
        {
            get => _customFieldFilter.CustomFieldValue;
            set
            {
                if (_customFieldFilter.CustomFieldValue != value)
                {
                    _customFieldFilter.CustomFieldValue = value;
                    // Clearing the selection to null skips the rebuild, so the previous operator
                    // list and selected operator stay in place.
                    if (_customFieldFilter.CustomFieldValue != null)
                    {
                        // Bool fields start at false rather than null, so a bool condition always
                        // has a value to send.
                        if (value is BoolCustomFieldValueM)
                            _customFieldFilter.CustomFieldValue.Value = false;
                        else
                            _customFieldFilter.CustomFieldValue.Value = null;
                        CalcOperationTypes();
                        SelectedOperationType = OperationTypes.FirstOrDefault();
                    }
                    this.RaisePropertyChanged(nameof(SelectedCustomField));
                }
            }

        }

        public CustomFieldFilterTypeOperationM SelectedOperationType
        {
            get => _customFieldFilter.OperationType;
            set
            {
                if (_customFieldFilter.OperationType != value)
                {
                    _customFieldFilter.OperationType = value;
                    this.RaisePropertyChanged(nameof(SelectedOperationType));
                }
            }
        }

        /// <summary>
        /// Requires a selected field, since its Format is dereferenced; the list is rebuilt from
        /// scratch on each call.
        /// </summary>
        public void CalcOperationTypes()
        {
            OperationTypes.Clear();
            switch (_customFieldFilter.CustomFieldValue.CustomField.Format)
            {
                case "string":
                case "text":
                case "telephone":
                case "bar-code":
                    {
                        // Text-like formats get the pattern operators. Each entry is created with
                        // the flag set to true, while the two entries appended after the switch
                        // use false.
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Like, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.NotLike, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Start, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.End, true));
                        break;
                    }
                case "int":
                case "float":
                case "date":
                case "date-only":
                    {
                        // For example, an "int" field ends with eight entries: these six
                        // comparisons plus the two added after the switch.
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Equal, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.NotEqual, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.More, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Less, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.MoreOrEqual, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.LessOrEqual, true));
                        break;
                    }
                case "bool":
                case "list":
                    {
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Equal, true));
                        OperationTypes.Add(new(CustomFieldFilterTypeOperationE.NotEqual, true));
                        break;
                    }
            }
            // Every format gets these two, including formats not matched by any case, which end up
            // with only these.
            OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Durability, false));
            OperationTypes.Add(new(CustomFieldFilterTypeOperationE.Empty, false));

            this.RaisePropertyChanged(nameof(OperationTypes));
        }

        /// <summary>
        /// Keeps only fields that are visible and either apply to all or list at least one type id.
        /// Each kept field is wrapped in the class matching its format and marked visible and
        /// in-filter. Formats outside the ten checked here are dropped.
        /// </summary>
        private void ConvertCustomField(IEnumerable<CustomFieldM> customFields)
        {
            CustomFields.Clear();
            foreach (var field in customFields)
            {
                if (field.IsVisible && (field.IsForAll || field.NewsTypeIds.Any()))
                {
                    if (field.Format == "string")
                        CustomFields.Add(new StringCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "int")
                        CustomFields.Add(new IntCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "text")
                        CustomFields.Add(new TextCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "float")
                        CustomFields.Add(new FloatCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true,
                        });
                    if (field.Format == "list")
                        CustomFields.Add(new ListCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true,
                        });
                    if (field.Format == "date")
                        CustomFields.Add(new DateCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "date-only")
                        CustomFields.Add(new DateOnlyCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "bool")
                        CustomFields.Add(new BoolCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "telephone")
                        CustomFields.Add(new TelephoneCustomFieldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                    if (field.Format == "bar-code")
                        CustomFields.Add(new BarcodeCustomFileldValueM(field)
                        {
                            IsVisible = true,
                            InFilter = true
                        });
                }
            }
        }

        /// <summary>
        /// Returns null when no field is chosen, or when the operator needs a value and none is
        /// set.
        /// </summary>
        public string GetJson()
        {
            if (SelectedCustomField == null)
                return null;
            string value = string.Empty;
            // Only "date" is converted to a Unix time via DateTime.Parse of the value's string
            // form. "date-only" and every other format use StringValue unchanged.
            if (SelectedCustomField.CustomField.Format == "date")
                value = SelectedCustomField.Value != null ? DateTime.Parse(SelectedCustomField.Value.ToString()).GetUnixTime().ToString() : null;
            else
                value = SelectedCustomField.StringValue;
            if (SelectedOperationType.NeedValue)
            {
                // Both the formatted value and the raw Value's string must be non-empty, so a
                // value that formats to an empty string is treated as absent.
                if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(SelectedCustomField.Value?.ToString()))
                    return null;
                // The value is inserted without added quotes or escaping, and the closing brace is
                // attached here so the final template can end with either form.
                value = $",\"value\":{value}" + "}";
            }
            else
                value = "}";
            // Name and operator are sanitized the same way: backslashes become slashes, quotes are
            // escaped and newlines become <br>. For a field "price", an operator string X and a
            // value 5, the result is {"name":"price","op":"X","value":5}. Without a value it is
            // {"name":"price","op":"X"}.
            return $"{{\"name\":\"{SelectedCustomField.CustomField.NameTranslit.Replace('\\', '/').Replace("\"", "\\\"").Replace(Environment.NewLine, "<br>")}\",\"op\":\"{SelectedOperationType.OperationTypeToString().Replace('\\', '/').Replace("\"", "\\\"").Replace(Environment.NewLine, "<br>")}\"{value}";
        }
    }
}
