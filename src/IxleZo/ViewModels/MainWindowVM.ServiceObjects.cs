using System.Collections.ObjectModel;
using System.Linq;
using ActiveMapLayersRestAPI.Models.Rest;
using ReactiveUI;

namespace IxleZo.ViewModels
{
    partial class MainWindowVM
    {
        /// <summary>
        /// The menu of service-object layers: the readable layers of the map-layer server that hold
        /// service objects, by title.
        /// </summary>
        private void SetServiceObjectLayerMenu()
        {
            _serviceObjectsLayers = new ObservableCollection<Layer>(_mapSurferLayersProvider.GetLayers()
                .Where(w => w.Access != null && w.Access.ServiceObjects && w.Access.Read)
                .OrderBy(w => w.Title));
            _showServiceObjectsLayer = _serviceObjectsLayers.Any();
            this.RaisePropertyChanged(nameof(ServiceObjectsLayers));
            this.RaisePropertyChanged(nameof(ShowServiceObjectsLayer));
        }
    }
}
