/*
 * Describes one custom-field filter operator: its enum value, a display label, whether it takes an
 * operand, and the token used in a filter query. Labels come from a static dictionary that is
 * built once, when the type is first used. Word operators get localized text from
 * LocalizationService.Current, and comparisons get fixed symbols. Each instance looks up its label
 * in that dictionary when it is constructed. OperationTypeToString maps the same enum to query
 * tokens separately from the labels.
 */
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Services.LocalizationService;
using System;
using System.Collections.Generic;

namespace DesktopCoreLib.Domain.CustomFields.Models
{
    /// <summary>
    /// Представление оператора дополнительного поля в UI
    /// </summary>
    public class CustomFieldFilterTypeOperationM : VMBase
    {
        private readonly string _name;
        private readonly bool _need_value;
        private readonly CustomFieldFilterTypeOperationE _operation_type;

        /// <summary>
        /// Shared by all instances and filled once, so labels stay in the language
        /// LocalizationService.Current had at first use; later language switches do not reach
        /// existing or new instances.
        /// </summary>
        private static Dictionary<CustomFieldFilterTypeOperationE, string> _operation_name_dic;

        /// <summary>
        /// Runs once, before the first instance or static member is used. The field is private and
        /// is assigned only by LoadOperationNameDic, so the null check always passes here.
        /// </summary>
        static CustomFieldFilterTypeOperationM()
        {
            if (_operation_name_dic == null)
            {
                LoadOperationNameDic();
            }
        }
        
        public CustomFieldFilterTypeOperationM(
            CustomFieldFilterTypeOperationE operation_type,
            bool need_value)
        {
            _operation_type = operation_type;
            // The indexer throws KeyNotFoundException for an operation with no entry. All thirteen
            // defined values have entries, and aliases such as Like share the number of Contains,
            // so they resolve too. An arbitrary integer cast to the enum throws here.
            _name = _operation_name_dic[operation_type];
            // Taken from the caller as given; it is not derived from the operation type.
            _need_value = need_value;
        }

        /// <summary>
        /// Загрузка словаря с операторами фильтра
        /// </summary>
        private static void LoadOperationNameDic()
        {
            // Word operators use localized labels looked up by resource key. Comparison operators
            // use mathematical symbols that need no translation.
            _operation_name_dic = new Dictionary<CustomFieldFilterTypeOperationE, string>()
            {
                { CustomFieldFilterTypeOperationE.Contains, LocalizationService.Current["OperationContain"]},
                { CustomFieldFilterTypeOperationE.StartWith, LocalizationService.Current["OperationStartWith"] },
                { CustomFieldFilterTypeOperationE.EndsWith, LocalizationService.Current["OperationEndWith"]},
                { CustomFieldFilterTypeOperationE.EqualString, LocalizationService.Current["OperationEqual"]},
                { CustomFieldFilterTypeOperationE.Equal, "=" },
                { CustomFieldFilterTypeOperationE.NotEqual, "≠" },
                { CustomFieldFilterTypeOperationE.Less, "<" },
                { CustomFieldFilterTypeOperationE.More, ">" },
                { CustomFieldFilterTypeOperationE.LessOrEqual, "≤" },
                { CustomFieldFilterTypeOperationE.MoreOrEqual, "≥" },
                { CustomFieldFilterTypeOperationE.Empty, LocalizationService.Current["OperationEmpty"]},
                { CustomFieldFilterTypeOperationE.NotEmpty, LocalizationService.Current["OperationNotEmpty"]},
                { CustomFieldFilterTypeOperationE.NotLike, LocalizationService.Current["OperationNotContain"]},
            };
        }

        /// <summary>
        /// Название оператора
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Требует ли значения
        /// </summary>
        public bool NeedValue => _need_value;

        /// <summary>
        /// Тип операции
        /// </summary>
        public CustomFieldFilterTypeOperationE OperationType => _operation_type;
        
        /// <summary>
        /// Приведение к строковому типа операции оператора
        /// </summary>
        public string OperationTypeToString()
        {
            // Produces the token written into the filter string. Unlike Name, it does not depend
            // on localization.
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
                // Equal and EqualString both yield EQ, so the token alone cannot tell text
                // equality from numeric equality.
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
                case CustomFieldFilterTypeOperationE.NotLike:
                    return "NOT CONTAINS";
                case CustomFieldFilterTypeOperationE.StartWith:
                    return "BEGINS";
                // Only values outside the thirteen defined numbers, such as a cast 0, reach this
                // point. The constructor would already have thrown for them.
                default:
                    throw new NotSupportedException(OperationType.ToString());
            }
        }
    }
}
