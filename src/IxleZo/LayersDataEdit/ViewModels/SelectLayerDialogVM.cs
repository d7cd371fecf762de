/*
 * Builds a dialog view model that lists map layers grouped by name, leaves out MapCache layers and
 * empty groups, and lets the user narrow the list by a name filter and a service-layers flag. The
 * constructor copies the provider's groups into new LayerGroup instances once. A reactive pipeline
 * recomputes the visible groups whenever Filter or OnlyServiceLayers changes. Selection is held in
 * each RestLayer's IsSelected flag: the select command stores the first selected layer in
 * SelectedLayer and closes the window with true, while cancel closes it with false.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using IxleZo.ViewModels;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.MapSurfer.Models;

namespace IxleZo.LayersDataEdit.ViewModels
{
    /// <summary>VM диалога выбора слоя</summary>
    internal class SelectLayerDialogVM : ViewModelBase
    {
        /// <summary>Список слоев</summary>
        private readonly IEnumerable<LayerGroup> _layers;

        private readonly ObservableAsPropertyHelper<IEnumerable<LayerGroup>> _layersResults;

        /// <summary>Фильтр по наименованию слоя</summary>
        private string _filter;

        #region Комманды...

        /// <summary>Комманда очистки фильтра наименования слоя</summary>
        private ReactiveCommand<Unit, Unit> _filterClearCmd;

        /// <summary>Команда установки параметров слоя для карты</summary>
        private ReactiveCommand<Window, Unit> _selectLayerCmd;

        /// <summary>Команда отмены выбора слоя для карты</summary>
        private ReactiveCommand<Window, Unit> _cancelCmd;

        #endregion

        public SelectLayerDialogVM(IMapSurferLayersProvider mapSurferLayers)
        {
            List<LayerGroup> groups = new();
            foreach (LayerGroup grouppedLayer in mapSurferLayers.GetGrouppedLayers())
            {
                // A new group keeps the provider group's name but receives only the layers that
                // pass the MapCache check below.
                LayerGroup group = new(grouppedLayer.Name, null);
                foreach (RestLayer layer in grouppedLayer.Layers.Where(w =>
                    w.SystemCode != ActiveMapLayersRestAPI.Models.Rest.SystemCode.MapCache))
                {
                    // Selection is read back from this flag by CanSelectLayer and SelectLayer, so
                    // it is reset before the layer is added.
                    layer.IsSelected = false;
                    if (layer.Layer.Id == SelectedLayer?.ID)
                        layer.IsSelected = true;

                    group.Layers.Add(layer);
                }

                // Groups whose layers were all excluded are dropped.
                if (group.Layers.Any())
                    groups.Add(group);
            }


            _layers = new List<LayerGroup>(groups);

            // WhenAnyValue emits the current values at once, so the view has a result from the
            // start. The flag's value is ignored, but a change to it still triggers a new
            // filtering pass. The trimmed filter goes to LayersFilter, and results are delivered
            // on the UI thread.
            _layersResults = this
                .WhenAnyValue(x => x.Filter, x => x.OnlyServiceLayers, (filter, _) => filter?.Trim())
                .Select(LayersFilter)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, nameof(LayerByGroupsView));
        }

        public IEnumerable<LayerGroup> LayerByGroupsView => _layersResults.Value;

        /// <summary>Фильтр по наименованию слоя</summary>
        public string Filter
        {
            get => _filter;
            set
            {
                // Assigning the same text returns early, so it raises no notification and triggers
                // no refilter.
                if (_filter == value) return;
                _filter = value;

                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(LayerByGroupsView));
            }
        }

        /// <summary>Выбранный слой</summary>
        public RestLayer SelectedLayer { get; private set; }

        private bool _onlyServiceLayers = true;

        /// <summary>Включать в поиск только служебные объекты</summary>
        public bool OnlyServiceLayers
        {
            get => _onlyServiceLayers;
            set
            {
                OnPropertyChanged(ref _onlyServiceLayers, value, () => OnlyServiceLayers);
                this.RaisePropertyChanged(nameof(LayerByGroupsView));
            }
        }

        #region Комманды...

        /// <summary>Комманда очистки фильтра наименования слоя</summary>
        public ReactiveCommand<Unit, Unit> FilterClearCmd => _filterClearCmd ??= ReactiveCommand.Create(FilterClear);

        /// <summary>Очищает фильтр наименования слоя</summary>
        private void FilterClear() => Filter = string.Empty;

        /// <summary>Комманда установки параметров слоя для карты</summary>
        public ReactiveCommand<Window, Unit> SelectLayerCmd => _selectLayerCmd ??= ReactiveCommand.Create<Window>(SelectLayer);

        /// <summary>Выбран ли слой</summary>
        private bool CanSelectLayer() => _layers
            .SelectMany(w => w.Layers)
            .Any(w => w.IsSelected);

        /// <summary>Устанавливает параметры слоя для карты</summary>
        private void SelectLayer(Window window)
        {
            // With nothing selected the dialog stays open and SelectedLayer keeps its value.
            if (!CanSelectLayer()) return;

            SelectedLayer = _layers
                .SelectMany(w => w.Layers)
                .FirstOrDefault(w => w.IsSelected);

            // Passing true as the dialog result tells the caller that a layer was chosen.
            window.Close(true);
        }

        /// <summary>Комманда отмены выбора слоя для карты</summary>
        public ReactiveCommand<Window, Unit> CancelCmd => _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);

        /// <summary>Закрывает окно выбора слоя</summary>
        private void Cancel(Window window) => window.Close(false);

        #endregion

        /// <summary>Возвращает отфильтрованный список слоев</summary>
        private IEnumerable<LayerGroup> LayersFilter(string filter)
        {
            // Where is lazy, so each group's Filter and IsServiceObjects are set only when the
            // result is enumerated, using the OnlyServiceLayers value at that moment. A group is
            // kept only if its LayersView still has items after these settings are applied.
            return _layers.Where(w =>
            {
                w.Filter = filter;
                w.IsServiceObjects = OnlyServiceLayers;
                return w.LayersView.Any();
            });
        }
    }
}
