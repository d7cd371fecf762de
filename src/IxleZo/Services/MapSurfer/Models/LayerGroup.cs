/*
 * View-model for one group of layers, with a tri-state check box, a name filter and a
 * service-objects switch. The group subscribes to each added layer's change event and recomputes
 * its own state from its layers. Setting the group's state pushes that value down to the layers
 * currently shown by LayersView. Filter and IsServiceObjects change only what LayersView yields,
 * and they raise its change notification so the view reads it again.
 */
using IxleZo.ViewModels;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Linq.Expressions;

namespace IxleZo.Services.MapSurfer.Models
{
    internal class LayerGroup : ViewModelBase, IDisposable
    {
        private bool? _isChecked;
        private bool _isServiceObjects;
        private ObservableCollection<RestLayer> _layers = new();
        private string _filter = "";

        public LayerGroup(string groupName, bool? isChecked = default)
        {
            Name = groupName;
            IsChecked = isChecked;
        }
        public ObservableCollection<RestLayer> Layers
        {
            get => _layers;
            set => _layers = value;
        }
        public string Filter
        {
            get => _filter;
            set { OnPropertyChanged(ref _filter, value, () => Filter); this.RaisePropertyChanged(nameof(LayersView)); }
        }

        public string Name { get; set; }

        public IEnumerable<RestLayer> LayersView
        {
            get => GetRestLayers();
        }

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                this.OnPropertyChanged(ref _isChecked, value, () => IsChecked);
                // Null is the mixed state and is never pushed down. True or false reaches only the
                // layers that pass the current filter, so hidden layers keep their own state.
                if (value != null)
                {
                    foreach (var layer in LayersView)
                    {
                        // Each layer change calls back into ChildLayerCheckedStatusChangedHandler,
                        // which recomputes _isChecked from all layers, hidden ones included.
                        layer.IsChecked = value.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Отображать только сетевые объекты
        /// </summary>
        public bool IsServiceObjects
        {
            get => _isServiceObjects;
            set
            {
                OnPropertyChanged(ref _isServiceObjects, value, () => IsServiceObjects);
                this.RaisePropertyChanged(nameof(LayersView));
            }
        }

        public void AddLayer(RestLayer layer)
        {
            Layers.Add(layer);
            layer.OnLayerCheckedStatusChanged += ChildLayerCheckedStatusChangedHandler;
            // Recomputes the group state as soon as the layer joins, so adding a checked layer to
            // an unchecked group makes the group mixed or checked.
            ChildLayerCheckedStatusChangedHandler(null, null);
        }

        public void Dispose()
        {
            foreach (var layer in Layers)
            {
                layer.OnLayerCheckedStatusChanged -= ChildLayerCheckedStatusChangedHandler;
            }
        }

        /// <summary>
        ///     Выполняется после того, как один из дочерних элементов изменил статус - определяет статус группы и обновляет его.
        /// </summary>
        private void ChildLayerCheckedStatusChangedHandler(object sender, EventArgs e)
        {
            // Writes the backing field rather than the setter, so the recomputed state is not
            // pushed back to the layers. With three layers, one checked gives null, all three give
            // true and none gives false. With no layers, All is true, so the group reads as
            // checked.
            var anyLayerChecked = Layers.Any(w => w.IsChecked);
            if (Layers.All(w => w.IsChecked))
            {
                _isChecked = true;
            }
            else
            {
                if (anyLayerChecked)
                {
                    _isChecked = null;
                }
                else
                {
                    _isChecked = false;
                }
            }
            this.RaisePropertyChanged(nameof(IsChecked));
        }

        private IEnumerable<RestLayer> GetRestLayers()
        {
            // Drops null layers. A non-blank Filter keeps only layers whose name contains it,
            // ignoring case. When IsServiceObjects is true, only layers with IsServiceObjects set
            // are kept. When it is false, no layer is excluded on that ground.
            return Layers.Where(layer => layer is not null ?
                !string.IsNullOrWhiteSpace(Filter) ? !IsServiceObjects ? layer.Name.ToLower().Contains(_filter.ToLower()) : layer.Name.ToLower().Contains(_filter.ToLower()) && layer.IsServiceObjects == IsServiceObjects : !IsServiceObjects || layer.IsServiceObjects == IsServiceObjects
                : false);
        }
    }
}
