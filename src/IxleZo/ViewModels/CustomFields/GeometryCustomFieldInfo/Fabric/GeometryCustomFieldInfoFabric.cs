/*
 * Relies entirely on the interface's default method, so GetGeometryCustomFieldInfoView is
 * reachable only through an IGeometryCustomFieldInfoFabric reference.
 */
using Avalonia.Controls;
using IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Views;

namespace IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Fabric
{
    class GeometryCustomFieldInfoFabric : IGeometryCustomFieldInfoFabric
    {
    }
}
