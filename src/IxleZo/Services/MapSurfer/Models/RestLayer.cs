/*
 * Wraps a server Layer as a view-model for the layer tree, copying display fields into settable
 * properties and exposing the check state with change notifications. IsChecked notifies bound
 * views and then raises OnLayerCheckedStatusChanged, which both the owning group and the layers
 * provider listen to.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.Linq.Expressions;

namespace IxleZo.Services.MapSurfer.Models
{
    internal class RestLayer : ViewModelBase
    {
        private readonly Layer _layer;

        private bool _isChecked;
        private bool _isSelected;

        public RestLayer(Layer layer) => _layer = layer;

        public event EventHandler OnLayerCheckedStatusChanged;

        public Layer Layer
        {
            get => _layer;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Setting the same value again does nothing, so no notification or event is raised
                // and listeners are not called again.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    this.RaisePropertyChanged(nameof(IsChecked));
                    // Raised after the property notification, so a listener that reads IsChecked
                    // sees the new value.
                    OnLayerCheckedStatusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set => OnPropertyChanged(ref _isSelected, value, () => _isSelected);
        }

        public string Name { get; set; }

        public string Style { get; set; }

        public int ID { get; set; }

        public string ServerLayerName { get; set; }

        public int TileSize { get; set; }

        public string LayerType { get; set; }

        public SystemCode SystemCode { get; set; }

        /// <summary>
        /// Read from the wrapped layer each time rather than copied, and used by LayerGroup's
        /// service-objects filter.
        /// </summary>
        public bool IsServiceObjects => Layer.Access.ServiceObjects;

    }
}
