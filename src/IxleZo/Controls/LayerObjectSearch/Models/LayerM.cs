/*
 * Wraps a map service layer for the layer pickers, exposing the layer's title as a searchable name
 * and its id.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Controls.Combobox;

namespace IxleZo.Controls.LayerObjectSearch.Models;

internal class LayerM
{
    private readonly Layer _layer;
    public LayerM(Layer layer)
    {
        _layer = layer;
    }


    [SearchAttribure]
    public string Name => _layer.Title;
    public int Id => _layer.Id;
}
