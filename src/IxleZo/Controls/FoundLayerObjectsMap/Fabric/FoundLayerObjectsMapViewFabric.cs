/*
 * Each GetView call creates and returns a new FoundObjectsOnMapV window, with no shared state.
 */
using Avalonia.Controls;
using IxleZo.Controls.FoundLayerObjectsMap.Views;

namespace IxleZo.Controls.FoundLayerObjectsMap.Fabric;

internal class FoundLayerObjectsMapViewFabric : IFoundLayerObjectsMapViewFabric
{
    public Window GetView()
    {
        return new FoundObjectsOnMapV();
    }

}
