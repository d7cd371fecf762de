/*
 * Base for one layer filter item. It lists every FilterCondition with a localized caption and
 * keeps the chosen one in Condition. Subclasses supply the value, validation and CQL text by
 * overriding GetValue, IsValid and GetCqlFilter. The base versions return an empty string, true
 * and an empty string, so an item that overrides nothing counts as valid and adds no filter.
 */
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DesktopCoreLib.Services.LocalizationService;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DesktopCoreLib.Domain.Layers.Models
{
    public abstract class ItemFilterBaseM : VMBase
    {
        private FilterConditionValue _condition;
        private ObservableCollection<FilterConditionValue> _filterConditions;

        public ItemFilterBaseM(ILocalizationService localizationService)
        {
            // Builds one entry per value returned by Enum.GetValues. Each caption is looked up by
            // the member's name as the localization key.
            _filterConditions = new ObservableCollection<FilterConditionValue>(Enum
                .GetValues(typeof(FilterCondition))
                .Cast<FilterCondition>()
                .Select(w => new FilterConditionValue(w, localizationService.Loc(w.ToString()))));
            // Preselects the first entry in the list. It is null only if FilterCondition has no
            // members.
            Condition = _filterConditions.FirstOrDefault();
            OnPropertyChanged(() => Condition);
        }

        public FilterConditionValue Condition
        {
            get { return _condition; }
            set { OnPropertyChanged(ref _condition, value, () => Condition); }
        }

        public ObservableCollection<FilterConditionValue> FilterConditions
        {
            get { return _filterConditions; }
        }

        /// <summary>
        /// Получить значение фильтра
        /// </summary>
        /// <returns></returns>
        public virtual string GetValue()
        {
            return String.Empty;
        }

        /// <summary>
        /// Проверка заполенения полей фильтра
        /// </summary>
        /// <returns></returns>
        public virtual bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Получить строку CQL фильтра
        /// </summary>
        /// <returns></returns>
        public virtual string GetCqlFilter()
        {
            return String.Empty;
        }
    }
}
