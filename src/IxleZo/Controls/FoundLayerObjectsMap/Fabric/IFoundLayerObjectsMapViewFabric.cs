using Avalonia.Controls;

namespace IxleZo.Controls.FoundLayerObjectsMap.Fabric;

/// <summary>
/// Creates the window that shows the layer objects found at a map point.
/// </summary>
internal interface IFoundLayerObjectsMapViewFabric
{
    Window GetView();
}
