/*
 * Supplies the geometry field info window; the default method builds a new
 * GeometryCustomFieldInfoV on every call.
 */
using Avalonia.Controls;
using IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Views;

namespace IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Fabric
{
    interface IGeometryCustomFieldInfoFabric    {
        Window GetGeometryCustomFieldInfoView() => new GeometryCustomFieldInfoV();
    }
}
