/*
 * Describes one comparison operation offered when filtering by a custom field: its display name,
 * whether it needs a value, and the token sent for it. Display names come from a static table
 * filled once in the static constructor, which reads the current localization at that moment.
 * Because the table is filled only once, later language changes do not alter the names. The
 * constructor looks the operation up in that table.
 */
using System;
using System.Collections.Generic;
using Localization;
using IxleZo.ViewModels;

namespace IxleZo.Models.TaskModels.Filter;

internal class CustomFieldFilterTypeOperationM : ViewModelBase
{
    private string _name;
    private bool _need_value;
    private CustomFieldFilterTypeOperationE _operation_type;
    static Dictionary<CustomFieldFilterTypeOperationE, string> _operation_name_dic;

    static CustomFieldFilterTypeOperationM()
    {
        if (_operation_name_dic == null)
            LoadOperationNameDic();
    }

    public CustomFieldFilterTypeOperationM(CustomFieldFilterTypeOperationE operation_type, bool need_value)
    {
        _operation_type = operation_type;
        // Throws KeyNotFoundException for an operation missing from the table; all twelve
        // operations handled in OperationTypeToString have entries.
        _name = _operation_name_dic[operation_type];
        _need_value = need_value;
    }

    private static void LoadOperationNameDic()
    {
        _operation_name_dic = new();
        // Text operations and the emptiness checks use localized names, while numeric comparisons
        // use fixed mathematical symbols.
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.Contains, LocalizationService.Current["OperationContain"]);
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.StartWith, LocalizationService.Current["OperationStartWith"]);
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.EndsWith, LocalizationService.Current["OperationEndWith"]);
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.EqualString, LocalizationService.Current["OperationEqual"]);
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.Equal, "=");
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.NotEqual, "≠");
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.Less, "<");
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.More, ">");
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.LessOrEqual, "≤");
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.MoreOrEqual, "≥");
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.Empty, LocalizationService.Current["OperationEmpty"]);
        _operation_name_dic.Add(CustomFieldFilterTypeOperationE.NotEmpty, LocalizationService.Current["OperationNotEmpty"]);
    }

    public string Name => _name;

    public bool NeedValue => _need_value;

    public CustomFieldFilterTypeOperationE OperationType => _operation_type;


    /// <summary>
    /// Maps the operation to its query token. Equal and EqualString both map to EQ, and any value
    /// outside the twelve listed ones throws NotSupportedException.
    /// </summary>
    public string OperationTypeToString()
    {
        switch (OperationType)
        {
            case CustomFieldFilterTypeOperationE.Contains:
                return "CONTAINS";
            case CustomFieldFilterTypeOperationE.Empty:
                return "EMPTY";
            case CustomFieldFilterTypeOperationE.EndsWith:
                return "ENDS";
            case CustomFieldFilterTypeOperationE.Equal:
                return "EQ";
            case CustomFieldFilterTypeOperationE.EqualString:
                return "EQ";
            case CustomFieldFilterTypeOperationE.Less:
                return "LT";
            case CustomFieldFilterTypeOperationE.LessOrEqual:
                return "LE";
            case CustomFieldFilterTypeOperationE.More:
                return "GT";
            case CustomFieldFilterTypeOperationE.MoreOrEqual:
                return "GE";
            case CustomFieldFilterTypeOperationE.NotEmpty:
                return "NOT EMPTY";
            case CustomFieldFilterTypeOperationE.NotEqual:
                return "NE";
            case CustomFieldFilterTypeOperationE.StartWith:
                return "BEGINS";
            default:
                throw new NotSupportedException(OperationType.ToString());
        }
    }
}
