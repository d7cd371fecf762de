using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;

namespace IxleZo.TaskEdit.Models
{
    /// <summary>
    /// A table of layer objects that refer to the task's service object through one field. Its rows
    /// are loaded the first time its tab is selected.
    /// </summary>
    public class RelatedTableDataM : ViewModelBase
    {
        private readonly Action<RelatedTableDataM> _loadTableData;
        private readonly Action _itemsChanged;
        private bool _isSelected;
        private bool _loaded;

        public RelatedTableDataM(Layer layer, LayerField layerField, long filterValue, string filterTitleValue,
            Action<RelatedTableDataM> loadTableData, Action itemsChanged)
        {
            Layer = layer;
            LayerField = layerField;
            FilterValue = filterValue;
            FilterTitleValue = filterTitleValue;
            _loadTableData = loadTableData;
            _itemsChanged = itemsChanged;
            TableItems = new ObservableCollection<TableItemM>();
            TableItems.CollectionChanged += (_, _) => _itemsChanged?.Invoke();
        }

        public Layer Layer { get; }

        public LayerField LayerField { get; }

        public long FilterValue { get; }

        public string FilterTitleValue { get; }

        public string WindowTitle => Layer.Title;

        public ObservableCollection<TableItemM> TableItems { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                this.RaiseAndSetIfChanged(ref _isSelected, value);

                if (_isSelected && !_loaded)
                {
                    _loaded = true;
                    _loadTableData?.Invoke(this);
                }
            }
        }
    }
}
