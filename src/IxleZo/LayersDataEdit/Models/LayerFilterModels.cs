using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Models.Layers;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Services.DialogOpenService;

namespace DesktopCoreLib.Services.LayersDataServices.Models
{
    /// <summary>Restricts a child table to the rows that reference one parent object.</summary>
    internal class ChildFilterM
    {
        public int LayerId { get; set; }

        /// <summary>The child's field that holds the parent's real value.</summary>
        public int LayerRefRealValueFiledId { get; set; }

        /// <summary>The child's reference field.</summary>
        public int LayerRefFieldId { get; set; }

        public string RefValue { get; set; }
    }

    /// <summary>Opens a table filtered to one field value.</summary>
    internal class FilterParamM
    {
        public int LayerFieldId { get; set; }
        public object FieldNameValue { get; set; }
        public object FieldRefValue { get; set; }
    }

    /// <summary>
    /// One filter row of a layer table: field, operator and value, turned into a CQL condition.
    /// </summary>
    internal class ItemFilterM : ItemFilterBaseM
    {
        private static readonly LayerFieldType[] ListTypes =
        {
            LayerFieldType.LIST, LayerFieldType.dictionary, LayerFieldType.extendeddictionary,
            LayerFieldType.REFERENCE, LayerFieldType.REFERENCE_READ, LayerFieldType.REFERENCE_LIST, LayerFieldType.REFERENCE_LIST_ICON,
        };
        private static readonly LayerFieldType[] TextTypes = { LayerFieldType.String, LayerFieldType.Text };

        private readonly Layer _layer;
        private readonly ILocalizationService _ls;
        private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;
        private readonly Action _hasChange;
        private LayerField _selectedField;
        private FilterOperator _selectedOperator;
        private string _value;
        private ListItemValueM _selectedComboboxValue;

        public ItemFilterM(Layer layer, ILocalizationService ls, ILayersDictionaryesProvider layersDictionaryesProvider,
            IDialogOpenService dialogOpenService, ILayersService layersService, Action hasChange, int? hiddenFieldId = null) : base(ls)
        {
            _layer = layer;
            _ls = ls;
            _layersDictionaryesProvider = layersDictionaryesProvider;
            _hasChange = hasChange;
            Fields = new ObservableCollection<LayerField>(layer.Fields.Where(w => w.View && w.Id != hiddenFieldId));
            PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Condition)) _hasChange?.Invoke(); };
        }

        public ObservableCollection<LayerField> Fields { get; }

        public ObservableCollection<FilterOperator> Operators { get; } = new();

        public ObservableCollection<ListItemValueM> ComboboxValues { get; } = new();

        public LayerField SelectedField
        {
            get => _selectedField;
            set
            {
                OnPropertyChanged(ref _selectedField, value, () => SelectedField);
                FillOperators();
                FillComboboxValues();
                Changed();
            }
        }

        public FilterOperator SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                OnPropertyChanged(ref _selectedOperator, value, () => SelectedOperator);
                Changed();
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                OnPropertyChanged(ref _value, value, () => Value);
                Changed();
            }
        }

        /// <summary>The stored value of a list field, when it is filtered by value (not by its title).</summary>
        public string RefValue { get; set; }

        public ListItemValueM SelectedComboboxValue
        {
            get => _selectedComboboxValue;
            set
            {
                OnPropertyChanged(ref _selectedComboboxValue, value, () => SelectedComboboxValue);
                Changed();
            }
        }

        public bool IsList => _selectedField?.FieldType is LayerFieldType type && ListTypes.Contains(type);

        public bool IsComboboxVisible => IsList && _selectedOperator?.ListValue == true;

        public bool IsValueVisible => _selectedOperator?.NeedValue == true && !IsComboboxVisible;

        private void Changed()
        {
            OnPropertyChanged(nameof(IsComboboxVisible));
            OnPropertyChanged(nameof(IsValueVisible));
            _hasChange?.Invoke();
        }

        private void FillOperators()
        {
            Operators.Clear();
            bool isText = _selectedField?.FieldType is LayerFieldType type && TextTypes.Contains(type) || _selectedField?.FieldType == null;
            Operators.Add(new FilterOperator { OperatorSys = "=", OperatorName = _ls["OperationEqual"], NeedValue = true, ListValue = true });
            if (isText)
            {
                Operators.Add(new FilterOperator { OperatorSys = "ILIKE '%{0}%'", OperatorName = _ls["OperationContain"], NeedValue = true, NeedLowwer = true });
                Operators.Add(new FilterOperator { OperatorSys = "ILIKE '{0}%'", OperatorName = _ls["OperationStartWith"], NeedValue = true, NeedLowwer = true });
                Operators.Add(new FilterOperator { OperatorSys = "ILIKE '%{0}'", OperatorName = _ls["OperationEndWith"], NeedValue = true, NeedLowwer = true });
            }
            Operators.Add(new FilterOperator { OperatorSys = "IN", OperatorName = _ls["IncludedIn"], NeedValue = true });
            Operators.Add(new FilterOperator { OperatorSys = "IS NULL", OperatorName = _ls["OperationEmpty"] });
            Operators.Add(new FilterOperator { OperatorSys = "IS NOT NULL", OperatorName = _ls["OperationNotEmpty"] });
            if (_selectedOperator != null && !Operators.Contains(_selectedOperator))
                SelectedOperator = Operators.FirstOrDefault(w => w.OperatorName == _selectedOperator.OperatorName);
        }

        private async void FillComboboxValues()
        {
            ComboboxValues.Clear();
            if (!IsList || _layersDictionaryesProvider == null)
                return;
            var values = await _layersDictionaryesProvider.GetDictionaryValues(_layer.Id, _selectedField.NameDb);
            foreach (var value in values ?? Enumerable.Empty<LayerDictionaryValue>())
                ComboboxValues.Add(new ListItemValueM { Id = value.RefValue, Title = value.RefValueName });
        }

        public override string GetValue()
        {
            if (IsComboboxVisible)
                return _selectedComboboxValue?.Id?.ToString() ?? RefValue;
            return RefValue ?? _value;
        }

        public override bool IsValid()
        {
            if (_selectedField == null || _selectedOperator == null)
                return false;
            return !_selectedOperator.NeedValue || !string.IsNullOrWhiteSpace(GetValue());
        }

        public override string GetCqlFilter()
        {
            if (!IsValid())
                return string.Empty;
            string field = _selectedField.NameDb;
            string value = GetValue()?.Replace("'", "''");
            switch (_selectedOperator.OperatorSys)
            {
                case "=":
                    return $"{field} = '{value}'";
                case "IN":
                    return $"{field} IN ({string.Join(",", value.Split(',').Select(w => $"'{w.Trim()}'"))})";
                case "IS NULL":
                case "IS NOT NULL":
                    return $"{field} {_selectedOperator.OperatorSys}";
                default:
                    return $"{field} {string.Format(_selectedOperator.OperatorSys, value)}";
            }
        }
    }

    /// <summary>A condition inside a combined (bracketed) filter.</summary>
    internal class GrouppedItemFilterM : ItemFilterM
    {
        public GrouppedItemFilterM(Layer layer, ILocalizationService ls, ILayersDictionaryesProvider layersDictionaryesProvider,
            IDialogOpenService dialogOpenService, ILayersService layersService, Action hasChange, int? hiddenFieldId = null)
            : base(layer, ls, layersDictionaryesProvider, dialogOpenService, layersService, hasChange, hiddenFieldId)
        {
        }
    }

    /// <summary>A combined filter: its conditions joined by their AND/OR inside one bracket.</summary>
    internal class GroupItemFilterM : ItemFilterBaseM
    {
        private readonly Func<GrouppedItemFilterM> _createItem;
        private readonly Action _hasChange;

        public GroupItemFilterM(Layer layer, ILocalizationService ls, ILayersDictionaryesProvider layersDictionaryesProvider,
            IDialogOpenService dialogOpenService, ILayersService layersService, Action hasChange, int? hiddenFieldId = null) : base(ls)
        {
            _hasChange = hasChange;
            _createItem = () => new GrouppedItemFilterM(layer, ls, layersDictionaryesProvider, dialogOpenService, layersService, hasChange, hiddenFieldId);
        }

        public ObservableCollection<GrouppedItemFilterM> Filters { get; } = new();

        public void AddCombinedCondition()
        {
            Filters.Add(_createItem());
            _hasChange?.Invoke();
        }

        public void AddDefaultFilter(GrouppedItemFilterM filter) => Filters.Add(filter);

        public void RemoveFilterItem(GrouppedItemFilterM filter)
        {
            Filters.Remove(filter);
            _hasChange?.Invoke();
        }

        public override bool IsValid() => Filters.Any() && Filters.All(w => w.IsValid());

        public override string GetCqlFilter()
        {
            string result = null;
            foreach (var filter in Filters.Where(w => w.IsValid()))
                result = result == null ? $"({filter.GetCqlFilter()})" : $"{result} {filter.Condition?.FilterCondition} ({filter.GetCqlFilter()})";
            return result ?? string.Empty;
        }
    }
}
